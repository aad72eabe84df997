/*
 * Keeps the unread badge and Windows toasts in step with the hub's messages while a user is signed
 * in. StartPolling runs a loop that fetches the first message page at once and then on every timer
 * tick, raising UnreadCountChanged and toasting unread messages not yet in the shown set;
 * StopPolling cancels it. Activating a toast parses the arguments written into it back into
 * NotificationActivated.
 */
using GarnoNor.Core.Configuration;
using GarnoNor.Core.Interfaces;
using GarnoNor.Core.Models;
using Microsoft.Toolkit.Uwp.Notifications;

namespace GarnoNor.WPF.Services;

/// <summary>
/// Polls the unread count and shows each new unread message once as a toast; activating a toast
/// raises NotificationActivated with the message, action and link it carries.
/// </summary>
public sealed class NotificationService : INotificationService
{
    private readonly IApiService api;
    private readonly AppSessionContext session;
    private readonly TimeSpan interval;
    /// <summary>
    /// Ids already toasted in this run; HashSet.Add returns false for a repeat, so each id toasts
    /// once.
    /// </summary>
    private readonly HashSet<long> shown = [];
    private CancellationTokenSource? polling;

    public NotificationService(IApiService api, AppSessionContext session, AppOptions options)
    {
        this.api = api;
        this.session = session;
        // PeriodicTimer rejects a period of zero or less, so this setting must be above zero.
        interval = TimeSpan.FromSeconds(options.NotificationPollingIntervalSeconds);
        ToastNotificationManagerCompat.OnActivated += OnToastActivated;
    }

    public event EventHandler<int>? UnreadCountChanged;

    public event EventHandler<NotificationActivatedEventArgs>? NotificationActivated;

    public void StartPolling()
    {
        if (polling is not null) return;
        polling = new CancellationTokenSource();
        _ = PollAsync(polling.Token);
    }

    public void StopPolling()
    {
        polling?.Cancel();
        // Clearing the source lets a later StartPolling start a fresh loop.
        polling = null;
    }

    public async Task ShowPendingNotificationsAsync(CancellationToken cancellationToken = default)
    {
        if (session.User is null) return;
        // Only the first page is read, so unread messages beyond it are neither toasted nor
        // recorded.
        var page = await api.GetAsync<MessagePage>("messages?page=1", cancellationToken);
        UnreadCountChanged?.Invoke(this, page.UnreadCount);
        // Add runs only for unread messages and records the id before the toast is shown.
        foreach (var message in page.Data.Where(message => !message.IsRead && shown.Add(message.Id)))
        {
            // Null action values and links go in as empty strings; Read turns them back into null
            // on activation.
            new ToastContentBuilder()
                .AddArgument("messageId", message.Id)
                .AddArgument("actionType", message.ActionType)
                .AddArgument("actionValue", message.ActionValue ?? string.Empty)
                .AddArgument("link", message.Link ?? string.Empty)
                .AddText(message.NotificationTitle ?? message.Title)
                .AddText(message.NotificationBody ?? message.Summary)
                .Show();
        }
    }

    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        if (session.User is null) return;
        var response = await api.GetAsync<UnreadCountResponse>("messages/unread-count", cancellationToken);
        UnreadCountChanged?.Invoke(this, response.UnreadCount);
    }

    private async Task PollAsync(CancellationToken cancellationToken)
    {
        using var timer = new PeriodicTimer(interval);
        try
        {
            do
            {
                try
                {
                    // The do-while polls once right away instead of waiting a full interval for
                    // the first tick.
                    await ShowPendingNotificationsAsync(cancellationToken);
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    // The next tick tries again; a missed poll only delays a toast.
                }
            }
            while (await timer.WaitForNextTickAsync(cancellationToken));
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void OnToastActivated(ToastNotificationActivatedEventArgsCompat e)
    {
        var arguments = ToastArguments.Parse(e.Argument);
        // A missing or empty argument reads as null: a toast with no link yields a null link, a
        // non-numeric messageId a null id, and no actionType becomes none.
        string? Read(string key) => arguments.TryGetValue(key, out var value) && !string.IsNullOrEmpty(value) ? value : null;
        NotificationActivated?.Invoke(this, new NotificationActivatedEventArgs(
            long.TryParse(Read("messageId"), out var id) ? id : null,
            Read("actionType") ?? "none",
            Read("actionValue"),
            Read("link")));
    }
}
