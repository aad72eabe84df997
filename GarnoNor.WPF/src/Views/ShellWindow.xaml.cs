/*
 * Hosts the application shell. Navigation events swap the current page into the window, and
 * service events update the unread badge and profile area and open activated toasts. Closing the
 * window is cancelled unless exiting is set; otherwise a prompt decides between hiding to the tray
 * and exiting. ExitApplication sets that flag before shutting down, so the tray menu and the
 * prompt both end through it.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using GarnoNor.Core.Configuration;
using GarnoNor.Core.Interfaces;
using GarnoNor.Core.Models;
using GarnoNor.Core.Utilities;
using GarnoNor.WPF.Services;
using GarnoNor.WPF.ViewModels;

namespace GarnoNor.WPF.Views;

/// <summary>
/// The outcome of the close prompt, which OnClosing acts on.
/// </summary>
public enum CloseDecision
{
    Cancel,
    MinimizeToTray,
    Exit
}

/// <summary>
/// The main window: the page menu, back, messages with the unread count, sign-in, recovery of
/// downloads from an earlier installation, and the current page.
/// </summary>
public partial class ShellWindow : Window
{
    private const string Failure = "انجام عملیات ممکن نشد. لطفاً دوباره تلاش کنید.";
    private readonly NavigationService navigation;
    private readonly AuthenticationService authentication;
    private readonly IOfflineRecoveryService recovery;
    private readonly AppOptions options;
    private readonly System.Windows.Forms.NotifyIcon tray;
    /// <summary>
    /// Set just before shutdown so OnClosing lets the close through without prompting again.
    /// </summary>
    private bool exiting;

    public ShellWindow(
        NavigationService navigation,
        INotificationService notifications,
        AccountSessionService account,
        AuthenticationService authentication,
        IOfflineRecoveryService recovery,
        AppOptions options)
    {
        InitializeComponent();
        this.navigation = navigation;
        this.authentication = authentication;
        this.recovery = recovery;
        this.options = options;
        // Replaces the header binding and the hosted page together, and enables Back only when
        // there is history.
        navigation.Navigated += (_, _) =>
        {
            PageHeader.DataContext = navigation.CurrentPage;
            PageHost.Content = navigation.CurrentPage;
            BackButton.IsEnabled = navigation.CanGoBack;
        };
        // Handlers are marshalled to the UI thread through the Dispatcher. A zero count clears the
        // badge text.
        notifications.UnreadCountChanged += (_, count) => Dispatcher.InvokeAsync(() => UnreadText.Text = count > 0 ? count.ToString() : string.Empty);
        notifications.NotificationActivated += (_, args) => Dispatcher.InvokeAsync(() => OpenNotificationAsync(args));
        account.ProfileChanged += (_, profile) => Dispatcher.InvokeAsync(() => ShowProfile(profile));
        // Stays hidden until the window is hidden to the tray, and is hidden again on restore.
        tray = new System.Windows.Forms.NotifyIcon { Icon = System.Drawing.SystemIcons.Application, Text = "GARNONOR" };
        tray.DoubleClick += (_, _) => RestoreFromTray();
        tray.ContextMenuStrip = new System.Windows.Forms.ContextMenuStrip();
        tray.ContextMenuStrip.Items.Add("نمایش GARNONOR", null, (_, _) => RestoreFromTray());
        tray.ContextMenuStrip.Items.Add("خروج", null, (_, _) => ExitApplication());
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        if (exiting) return;
        // Every close not started by ExitApplication is cancelled here. A Cancel answer leaves the
        // window open as it is.
        e.Cancel = true;
        switch (AskCloseDecision())
        {
            case CloseDecision.MinimizeToTray:
                Hide();
                tray.Visible = true;
                break;
            case CloseDecision.Exit:
                ExitApplication();
                break;
        }
    }

    private CloseDecision AskCloseDecision()
    {
        // The default button follows DefaultMinimizeToTray. Yes maps to the tray, No to exit, and
        // anything else, including dismissing the box, to Cancel.
        var answer = MessageBox.Show(
            "«بله»: GARNONOR در کنار ساعت ویندوز باز می‌ماند و دانلودها ادامه می‌یابند.\n«خیر»: خروج کامل از برنامه.",
            "بستن GARNONOR",
            MessageBoxButton.YesNoCancel,
            MessageBoxImage.Question,
            options.DefaultMinimizeToTray ? MessageBoxResult.Yes : MessageBoxResult.No);
        return answer switch
        {
            MessageBoxResult.Yes => CloseDecision.MinimizeToTray,
            MessageBoxResult.No => CloseDecision.Exit,
            _ => CloseDecision.Cancel
        };
    }

    private void ExitApplication()
    {
        exiting = true;
        // Disposing before shutdown removes the icon from the notification area.
        tray.Dispose();
        Application.Current.Shutdown();
    }

    private void RestoreFromTray()
    {
        tray.Visible = false;
        Show();
        // Show alone leaves a minimized window minimized, so its state is restored before
        // activating.
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    private void ShowProfile(UserProfile? profile)
    {
        UserNameText.Text = profile?.Name ?? string.Empty;
        // The sign-in button appears only while there is no profile.
        SignInButton.Visibility = profile is null ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Each menu item's Tag must hold a boxed PageKey for this cast.
    /// </summary>
    private async void MenuClick(object sender, RoutedEventArgs e) => await navigation.NavigateAsync((PageKey)((FrameworkElement)sender).Tag);

    private async void BackClick(object sender, RoutedEventArgs e) => await navigation.GoBackAsync();

    private async void MessagesClick(object sender, RoutedEventArgs e) => await navigation.NavigateAsync(PageKey.Messages);

    private async void SignInClick(object sender, RoutedEventArgs e)
    {
        try
        {
            if (await authentication.EnsureAuthenticatedAsync("برای استفاده از امکانات حساب کاربری وارد شوید."))
            {
                // After a successful sign-in, the current page is reloaded so it reflects the
                // account.
                await navigation.ReloadAsync();
            }
        }
        catch (Exception exception)
        {
            // The exception becomes a user-facing message, with Failure as the fallback text.
            MessageBox.Show(NetworkFailureMessages.ToUserMessage(exception, Failure), "GARNONOR");
        }
    }

    private async void RecoverClick(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = "پوشه دانلودهای نصب قبلی GARNONOR را انتخاب کنید" };
        // Cancelling the folder picker returns before any sign-in is requested.
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            if (!await authentication.EnsureAuthenticatedAsync("برای بازیابی دانلودها وارد حساب خود شوید.")) return;
            var scan = await recovery.ScanFolderAsync(dialog.FolderName);
            // With nothing recoverable, the message reports how many backups were examined.
            if (scan.RecoverableCount == 0)
            {
                MessageBox.Show($"در این پوشه دانلود قابل بازیابی پیدا نشد ({scan.FilesFound} پشتیبان بررسی شد).", "GARNONOR");
                return;
            }

            // Navigates to Downloads again only when recovery was confirmed and that page is
            // already showing, so it picks up the recovered items.
            if (new OfflineRecoveryWindow(recovery, scan) { Owner = this }.ShowDialog() == true && navigation.CurrentPage is DownloadsViewModel)
            {
                await navigation.NavigateAsync(PageKey.Downloads);
            }
        }
        catch (Exception exception)
        {
            MessageBox.Show(NetworkFailureMessages.ToUserMessage(exception, Failure), "GARNONOR");
        }
    }

    /// <summary>
    /// A toast opens the message it came from, or the course or article its action names.
    /// </summary>
    private async Task OpenNotificationAsync(NotificationActivatedEventArgs args)
    {
        // Restores the window first. Then a message id wins, then a numeric course or article id;
        // otherwise only an absolute http or https link is opened in the shell. A "course" action
        // with a non-numeric value therefore falls through to the link check.
        RestoreFromTray();
        if (args.MessageId is { } messageId) await navigation.NavigateAsync(PageKey.Messages, messageId, true);
        else if (args.ActionType == "course" && long.TryParse(args.ActionValue, out var courseId)) await navigation.NavigateAsync(PageKey.CourseDetail, courseId, true);
        else if (args.ActionType == "article" && long.TryParse(args.ActionValue, out var articleId)) await navigation.NavigateAsync(PageKey.ArticleDetail, articleId, true);
        else if (Uri.TryCreate(args.Link, UriKind.Absolute, out var link) && link.Scheme is "http" or "https") Process.Start(new ProcessStartInfo(link.AbsoluteUri) { UseShellExecute = true });
    }
}
