using LiveryLink.Common;
using Notification.Wpf;
using Notification.Wpf.Classes;

namespace LiveryLink.Common.UI;

/// <summary>
/// Shows an install's progress on the notification progress bar, as UpdateProgress does for the
/// updater.
/// </summary>
public sealed class InstallationProgress : INotifierProgress
{
    private readonly NotifierProgress<(double? value, string? message, string? title, bool?)> _progress;
    private double _value;
    private string _title = "Livery Link";
    private string _message = string.Empty;

    private InstallationProgress(NotifierProgress<(double? value, string? message, string? title, bool?)> progress)
    {
        _progress = progress;
    }

    public static InstallationProgress Create(string message, INotificationManager notificationManager)
        => new(notificationManager.ShowProgressBar()) { Message = message };

    public string Title
    {
        set
        {
            _title = value;
            Refresh();
        }
    }

    public string Message
    {
        set
        {
            _message = value;
            Refresh();
        }
    }

    public double Value
    {
        set
        {
            _value = value;
            Refresh();
        }
    }

    private void Refresh() => _progress.Report((_value, _message, _title, false));

    /// <summary>
    /// The bar closes a second later, so the last report stays readable.
    /// </summary>
    public void Dispose()
    {
        Task.Delay(1000).ContinueWith(_ => _progress.Dispose());
    }
}
