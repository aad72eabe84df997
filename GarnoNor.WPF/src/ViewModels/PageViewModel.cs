/*
 * Base for page view models: the toolkit turns the private fields into observable IsBusy and
 * ErrorMessage properties, and RunAsync runs page work so failures become a message.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using GarnoNor.Core.Utilities;

namespace GarnoNor.WPF.ViewModels;

public abstract partial class PageViewModel : ObservableObject, IDisposable
{
    [ObservableProperty]
    private bool isBusy;
    [ObservableProperty]
    private string errorMessage = string.Empty;

    public abstract string Title { get; }
    public virtual string Description => string.Empty;

    public virtual Task LoadAsync(object? parameter = null) => Task.CompletedTask;
    public virtual void Dispose()
    {
    }

    protected async Task RunAsync(Func<Task> action)
    {
        IsBusy = true;
        // Cleared before each run so an earlier failure's message does not linger.
        ErrorMessage = string.Empty;
        try
        {
            await action();
        }
        catch (Exception exception)
        {
            // The exception is caught here, so callers awaiting RunAsync never see it.
            ErrorMessage = NetworkFailureMessages.ToUserMessage(exception, "انجام عملیات ممکن نشد. لطفاً دوباره تلاش کنید؛ اگر مشکل ادامه داشت با پشتیبانی تماس بگیرید.");
        }
        finally
        {
            IsBusy = false;
        }
    }
}
