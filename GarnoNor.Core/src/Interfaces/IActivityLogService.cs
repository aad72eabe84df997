/*
 * Contract for writing categorized messages with optional context values to a log file whose path
 * is exposed.
 */
namespace GarnoNor.Core.Interfaces;

public interface IActivityLogService
{
    string LogFilePath { get; }

    Task LogAsync(
        string category,
        string message,
        IReadOnlyDictionary<string, object?>? context = null,
        CancellationToken cancellationToken = default);

    Task EnsureFileAsync(CancellationToken cancellationToken = default);
}
