using System.Collections.Generic;
using LiveryLink.Core;
using static LiveryLink.Core.Event;

namespace LiveryLink.Services;

/// <summary>
/// Collects receipt events and emits one notification 5 seconds after the last one arrives. Every
/// new receipt restarts the wait.
/// </summary>
public class LiveriesReceivedNotificationConsolidator
{
    private readonly NotificationService _notificationService;
    private Timer _timer;

    private List<LiveryManifest> _manifestsBuffer = [];

    public LiveriesReceivedNotificationConsolidator(NotificationService notificationService)
    {
        _notificationService = notificationService;

        Event.Livery.OnReceived += Livery_OnReceived;
    }

    private void Livery_OnReceived(object? sender, LiveryManifest manifest)
    {
        // While the setting is off, receipts are neither buffered nor notified.
        if (!Settings.Instance.NotifyOnLiveryReceipt) return;

        // The buffer and timer are shared with the timer callback on a thread-pool thread.
        lock (_manifestsBuffer)
        {
            _manifestsBuffer.Add(manifest);

            _timer?.Dispose();
            // A one-shot timer: due after 5000 ms, with an infinite period so it never repeats.
            _timer = new(ShowNotification, default, 5000, Timeout.Infinite);
        }
    }

    private void ShowNotification(object? state)
    {
        // The setting is checked again when the timer fires, because it may have been turned off
        // during the wait. The buffer is then discarded either way.
        lock (_manifestsBuffer)
        {
            if (Settings.Instance.NotifyOnLiveryReceipt)
            {
                // A copy is passed because the buffer is cleared right after the call.
                _notificationService.NotifyLiveryReceived([.._manifestsBuffer]);
            }

            _manifestsBuffer.Clear();
            _timer?.Dispose();
        }
    }
}
