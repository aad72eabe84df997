/*
 * Shows a dialog that restores downloads found by an earlier scan, under one identity check. The
 * first click creates a recovery session. If the service asks for a one-time code, the click shows
 * the code panel and stops; the next click verifies the code before restoring. Restoring feeds
 * progress into the bar and status text, stores Result and turns the primary button into a close
 * button, which sets DialogResult to true. On an exception only the message is shown, and
 * sessionId and awaitingOtp keep their values, so the next click retries the step that failed.
 */
using System;
using System.Linq;
using System.Windows;
using GarnoNor.Core.Interfaces;
using GarnoNor.Core.Models;
using GarnoNor.WPF.ViewModels;

namespace GarnoNor.WPF.Views;

public partial class OfflineRecoveryWindow : Window
{
    private readonly IOfflineRecoveryService recovery;
    private readonly OfflineRecoveryScanResult scan;
    private string? sessionId;
    private bool awaitingOtp;
    /// <summary>
    /// Set while a click is being handled, so a second click during an await returns at once
    /// instead of starting a parallel session or restore.
    /// </summary>
    private bool working;

    public OfflineRecoveryWindow(IOfflineRecoveryService recovery, OfflineRecoveryScanResult scan)
    {
        InitializeComponent();
        this.recovery = recovery;
        this.scan = scan;
        SummaryText.Text = $"{ToPersian(scan.RecoverableCount)} دانلود متعلق به نصب قبلی ویندوز پیدا شد. برای بازیابی همه آن‌ها یک‌بار هویت شما کنترل می‌شود.";
        StatusText.Text = "برای شروع، «تأیید و ادامه» را انتخاب کنید.";
    }

    public OfflineRecoveryResult? Result { get; private set; }

    private async void PrimaryClick(object sender, RoutedEventArgs e)
    {
        if (working) return;
        if (Result != null)
        {
            DialogResult = true;
            return;
        }
        working = true;
        SetBusy(true);
        try
        {
            // A null sessionId means no session was created yet; after that, retries reuse the
            // same session.
            if (sessionId == null)
            {
                StatusText.Text = "در حال ایجاد نشست امن بازیابی…";
                var start = await recovery.StartRecoverySessionAsync();
                sessionId = start.SessionId;
                if (start.OtpRequired)
                {
                    awaitingOtp = true;
                    OtpPanel.Visibility = Visibility.Visible;
                    PrimaryButton.Content = "تأیید کد و بازیابی";
                    StatusText.Text = start.Message;
                    OtpBox.Focus();
                    return;
                }
            }
            if (awaitingOtp)
            {
                var otp = NormalizeDigits(OtpBox.Password);
                // After normalizing, "۱۲۳۴۵۶" becomes "123456" and passes; five digits or any
                // letter fails and leaves the panel open for another try.
                if (otp.Length != 6 || !otp.All(char.IsDigit))
                {
                    StatusText.Text = "کد تأیید شش‌رقمی را وارد کنید.";
                    OtpBox.Focus();
                    return;
                }
                StatusText.Text = "در حال تأیید کد…";
                await recovery.VerifyRecoverySessionAsync(sessionId!, otp);
                awaitingOtp = false;
                OtpPanel.Visibility = Visibility.Collapsed;
            }
            ProgressBar.Visibility = Visibility.Visible;
            // Progress created here posts each report back to the UI thread, so the lambda can set
            // controls directly. Completed 3 of Total 12 gives 25; Total 0 gives 0 instead of
            // dividing by zero.
            var progress = new Progress<OfflineRecoveryProgress>(value =>
            {
                ProgressBar.Value = value.Total <= 0 ? 0 : value.Completed * 100.0 / value.Total;
                StatusText.Text = value.Message;
            });
            Result = await recovery.RestoreAsync(scan, sessionId!, progress);
            // Forced to 100 because the last report may not have reached Completed == Total.
            ProgressBar.Value = 100;
            PrimaryButton.Content = "بستن";
            CancelButton.Visibility = Visibility.Collapsed;
            StatusText.Text = Result.FailedCount == 0
                ? $"بازیابی {ToPersian(Result.RestoredCount)} دانلود با موفقیت انجام شد. اکنون می‌توانید آن‌ها را آفلاین پخش کنید."
                : $"{ToPersian(Result.RestoredCount)} دانلود بازیابی شد و {ToPersian(Result.FailedCount)} مورد نیازمند بررسی یا دانلود مجدد است. هیچ فایل ویدئویی حذف نشد.";
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
        }
        finally
        {
            working = false;
            SetBusy(false);
        }
    }

    private void SetBusy(bool busy)
    {
        PrimaryButton.IsEnabled = !busy;
        CancelButton.IsEnabled = !busy;
        // Only shows the bar; SetBusy(false) leaves it as it is.
        if (busy) ProgressBar.Visibility = Visibility.Visible;
    }

    private void CancelClick(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Maps Persian and Arabic-Indic digits to ASCII, leaves other characters unchanged, then trims
    /// whitespace, so " ۱٢3 " becomes "123".
    /// </summary>
    private static string NormalizeDigits(string value)
    {
        return new string(value.Select(c =>
        {
            var persian = "۰۱۲۳۴۵۶۷۸۹".IndexOf(c);
            if (persian >= 0) return (char)('0' + persian);
            var arabic = "٠١٢٣٤٥٦٧٨٩".IndexOf(c);
            return arabic < 0 ? c : (char)('0' + arabic);
        }).ToArray()).Trim();
    }

    /// <summary>
    /// Renders a count with Persian digits for the messages, so 25 becomes "۲۵"; a minus sign
    /// passes through unchanged.
    /// </summary>
    private static string ToPersian(int value) => value.ToString().Translate(c => c switch
    {
        '0' => '۰', '1' => '۱', '2' => '۲', '3' => '۳', '4' => '۴',
        '5' => '۵', '6' => '۶', '7' => '۷', '8' => '۸', '9' => '۹', _ => c
    });
}

internal static class OfflineRecoveryStringExtensions
{
    public static string Translate(this string value, Func<char, char> selector)
        => new string(value.Select(selector).ToArray());
}
