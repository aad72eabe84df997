/*
 * Contract for notifications: start and stop polling, show pending items, refresh, and events for
 * the unread count and an activated notification.
 */
namespace GarnoNor.Core.Interfaces;

public interface INotificationService
{
    event EventHandler<int>? UnreadCountChanged;

    event EventHandler<NotificationActivatedEventArgs>? NotificationActivated;

    void StartPolling();

    void StopPolling();

    Task ShowPendingNotificationsAsync(CancellationToken cancellationToken = default);

    Task RefreshAsync(CancellationToken cancellationToken = default);
}
