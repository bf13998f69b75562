/*
 * Shows update progress as a notification progress bar whose title, message and value are set
 * separately, with each setter re-reporting the full state to the bar. Create returns null,
 * meaning no bar, for silent runs or when an update path is already given, so callers must
 * null-check the result.
 */
using LiveryLink.Common;
using LiveryLink.Common.Config;
using Notification.Wpf;
using Notification.Wpf.Classes;

namespace LiveryLink;

public sealed class UpdateProgress : IDisposable, INotifierProgress
{
    private readonly NotifierProgress<(double? value, string? message, string? title, bool?)> _progress;
    private double _value;
    private string _title = string.Empty;
    private string _message = string.Empty;

    private UpdateProgress(NotifierProgress<(double? value, string? message, string? title, bool?)> notifierProgress)
    {
        _progress = notifierProgress;
    }

    public static INotifierProgress? Create(string? updatePath, bool isSilent, Notification.Wpf.Base.Interfaces.Base.IProgressManager progressManager)
    {
        if (isSilent)
            return null;

        if (!string.IsNullOrEmpty(updatePath))
            return null;

        var notifyProgress = progressManager.ShowProgressBar();
        notifyProgress.Report((0, "Checking for updates...", "Updating Livery Link", false));
        return new UpdateProgress(notifyProgress);
    }

    public string Title
    {
        private get => _title;
        set
        {
            _title = value;
            Refresh();
        }
    }

    public string Message
    {
        private get => _message;
        set
        {
            _message = value;
            // A new message restarts its step at zero, so setting Message after Value resets the
            // bar; UpdaterViewModel therefore sets Value after the final "Done!" message.
            Value = 0;
            Refresh();
        }
    }

    public double Value
    {
        get => _value;
        set
        {
            _value = value;
            Refresh();
        }
    }

    private void Refresh()
    {
        _progress.Report((Value, Message, Title, false));
    }

    /// <summary>
    /// Returns at once; one second later, on a pool thread, the bar is cancelled and disposed, so
    /// the last reported state stays on screen until then.
    /// </summary>
    public void Dispose()
    {
        Task.Delay(1000).ContinueWith(_ =>
        {
            _progress.CancelSource.Cancel();
            _progress.Dispose();
        });
    }
}
