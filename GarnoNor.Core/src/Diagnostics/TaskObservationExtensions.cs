/*
 * Lets a caller start a task without awaiting it. A failure goes to the optional callback,
 * cancellations are ignored, and any exception thrown by the callback itself is swallowed.
 */
namespace GarnoNor.Core.Diagnostics;

public static class TaskObservationExtensions
{
    public static void Observe(this Task task, Action<Exception>? onException = null)
    {
        ArgumentNullException.ThrowIfNull(task);
        _ = ObserveCoreAsync(task, onException);
    }

    private static async Task ObserveCoreAsync(Task task, Action<Exception>? onException)
    {
        try
        {
            await task.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            try
            {
                onException?.Invoke(exception);
            }
            catch
            {
            }
        }
    }
}
