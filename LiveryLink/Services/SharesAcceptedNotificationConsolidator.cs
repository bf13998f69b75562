/*
 * Batches share-accepted events. Each recipient is added to a buffer and a five-second one-shot
 * timer is restarted, so one notification covers everyone who accepted within a quiet period. The
 * buffer is also the lock that the event handler and the timer callback share.
 */
using LiveryLink.Core;
using static LiveryLink.Core.Event;

namespace LiveryLink.Services;

public class SharesAcceptedNotificationConsolidator
{
    private readonly NotificationService _notificationService;

    private Timer? _timer;
    /// <summary>
    /// This list is the lock object, so replacing it with a new list would break the mutual
    /// exclusion.
    /// </summary>
    private List<string> _recipientsBuffer = [];

    public SharesAcceptedNotificationConsolidator(NotificationService notificationService)
    {
        _notificationService = notificationService;

        Notify.OnSharesAccepted += Notify_OnSharesAccepted;
    }

    private void Notify_OnSharesAccepted(object? sender, string recipient)
    {
        if (!Settings.Instance.NotifyOnLiveryAccepted)
            return;

        lock (_recipientsBuffer)
        {
            _recipientsBuffer.Add(recipient);

            // Replacing the timer pushes the notification back five seconds after each acceptance;
            // for example, acceptances at 0 s and 3 s produce one notification at about 8 s that
            // lists both recipients.
            _timer?.Dispose();
            _timer = new Timer(ShowNotification, null, (int)TimeSpan.FromSeconds(5).TotalMilliseconds, Timeout.Infinite);
        }
    }

    /// <summary>
    /// This runs on a thread-pool thread. The buffer and timer are shared with the event handler,
    /// so both take the buffer's lock.
    /// </summary>
    private void ShowNotification(object? state)
    {
        lock (_recipientsBuffer)
        {
            // The setting is checked again because it may have been turned off during the wait;
            // the buffer is cleared either way.
            if (Settings.Instance.NotifyOnLiveryAccepted)
                _notificationService.NotifyLiveryShareAccepted(_recipientsBuffer);

            _recipientsBuffer.Clear();
            _timer?.Dispose();
        }
    }
}
