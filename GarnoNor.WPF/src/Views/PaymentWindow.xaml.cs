/*
 * Shows a payment page in WebView2 and reports the result through Outcome and DialogResult. When
 * the browser loads, it gets the URI; if WebView2 fails to start, the page opens in the default
 * browser instead. Each navigation is checked for a payment=success or payment=failed query, which
 * ends the dialog. Closing any other way leaves "cancelled" or sets "cancelled_by_user".
 */
using System;
using System.Diagnostics;
using System.Windows;
using Microsoft.Web.WebView2.Core;

namespace GarnoNor.WPF.Views;

public partial class PaymentWindow : Window
{
    private readonly Uri paymentUri;

    public string Outcome { get; private set; } = "cancelled";

    public PaymentWindow(Uri paymentUri)
    {
        InitializeComponent();
        this.paymentUri = paymentUri;
        Loaded += OnLoaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            await PaymentBrowser.EnsureCoreWebView2Async();
            PaymentBrowser.CoreWebView2.Settings.AreDevToolsEnabled = false;
            PaymentBrowser.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            PaymentBrowser.Source = paymentUri;
        }
        catch
        {
            Outcome = "opened_external_browser";
            Process.Start(new ProcessStartInfo(paymentUri.ToString()) { UseShellExecute = true });
            MessageBox.Show("درگاه در مرورگر پیش‌فرض باز شد. پس از پرداخت، این صفحه را ببندید و وضعیت سفارش را تازه‌سازی کنید.", "GARNONOR", MessageBoxButton.OK, MessageBoxImage.Information);
            // Closes the dialog right away; the user finishes paying outside it.
            DialogResult = false;
        }
    }

    private void NavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
    {
        if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri)) return;
        // The success marker is tested first, so a query that holds both markers counts as
        // success. These are plain substring tests, so "payment=successful" also matches.
        var result = uri.Query.Contains("payment=success", StringComparison.OrdinalIgnoreCase)
            ? "success"
            : uri.Query.Contains("payment=failed", StringComparison.OrdinalIgnoreCase) ? "failed" : null;
        if (result is null) return;
        // Cancels the return navigation so the result page never loads, then closes with true only
        // on success.
        e.Cancel = true;
        Outcome = result;
        DialogResult = result == "success";
    }

    private void CloseClick(object sender, RoutedEventArgs e)
    {
        Outcome = "cancelled_by_user";
        DialogResult = false;
    }
}
