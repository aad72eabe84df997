using System.Windows;
using GarnoNor.WPF.Views;

namespace GarnoNor.WPF.Services;

public sealed class PaymentWindowService
{
    /// <summary>
    /// Shows the gateway as a dialog and returns its outcome (success, failed, cancelled, ...).
    /// </summary>
    public Task<string> OpenAsync(string url)
    {
        var window = new PaymentWindow(new Uri(url)) { Owner = Application.Current.MainWindow };
        window.ShowDialog();
        return Task.FromResult(window.Outcome);
    }
}
