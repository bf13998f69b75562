/*
 * Shows desktop toast notifications through an INotificationManager. The constructor subscribes
 * handlers to the static Notify and Update events, so error, info, success, share-link and update
 * events become toasts without the raising code knowing about this class. Public methods cover
 * livery receipt, installation and share acceptance. Every Show call here runs inside
 * App.Dispatch. The receipt, acceptance and thumbnail settings are read from Settings.Instance
 * each time a method is called, not at construction.
 */
using LiveryLink.Common;
using LiveryLink.Common.Extensions;
using LiveryLink.Common.UI;
using LiveryLink.Core;
using static LiveryLink.Core.Event;
using Notification.Wpf;
using Serilog;
using System.Diagnostics;
using System.IO;
using System.Windows.Media;

namespace LiveryLink.Services;

public class NotificationService
{
    private readonly INotificationManager _notificationManager;
    /// <summary>
    /// Title text on every toast this class creates.
    /// </summary>
    private const string Title = "Livery Link";

    /// <summary>
    /// Handlers are never unsubscribed, so each further instance adds another set, and every event
    /// would then raise one toast per instance.
    /// </summary>
    public NotificationService(INotificationManager notificationManager)
    {
        _notificationManager = notificationManager;

        Notify.OnInfo += Notify_OnInfo;
        Notify.OnSuccess += Notify_OnSuccess;
        Notify.OnError += Notify_OnError;
        Notify.OnException += Notify_OnException;
        Notify.OnShareLinkCopied += Notify_OnShareLinkCopied;

        Update.OnAvailable += Update_OnAvailable;
        Update.OnDownloaded += Update_OnDownloaded;
    }

    /// <summary>
    /// Returns null when receipt notifications are turned off, so callers must allow for having no
    /// progress object.
    /// </summary>
    public InstallationProgress? StartLiveryInstall(string message)
    {
        return Settings.Instance.NotifyOnLiveryReceipt
            ? InstallationProgress.Create(message, _notificationManager)
            : null;
    }

    /// <summary>
    /// Logs one line per manifest, then shows a single toast for the whole batch; it returns early
    /// when the setting is off or the list is empty, which also keeps manifests[0] below valid.
    /// </summary>
    public void NotifyLiveryReceived(IList<LiveryManifest> manifests)
    {
        if (!Settings.Instance.NotifyOnLiveryReceipt || manifests.Count == 0)
            return;

        foreach (var livery in manifests)
        {
            if (livery.IsUpdate)
            {
                Log.Information("{Livery} by {Author} was updated!", livery.Name, livery.Author);
            }
            else
            {
                Log.Information("{Livery} by {Author} was shared with you!", livery.Name, livery.Author);
            }
        }

        App.Dispatch(() =>
        {
            var icon = SvgIcon.CircleCheck;
            string message;

            // The first manifest supplies the single-livery text and the thumbnail, even when
            // several liveries arrived.
            var manifest = manifests[0];

            if (manifests.Count == 1)
            {
                if (manifest.IsUpdate)
                {
                    message = $"{manifest.Name} by {manifest.Author} was updated!";
                    icon = SvgIcon.HandPointUp;
                }
                else
                {
                    message = $"{manifest.Name} by {manifest.Author} was shared with you!";
                }
            }
            else
            {
                // Example: three manifests, one of them an update, give "3 liveries were shared
                // with you! (1 updates)".
                var updatedManifestsCount = manifests.Count(m => m.IsUpdate);
                message = updatedManifestsCount > 0
                    ? $"{manifests.Count} liveries were shared with you! ({updatedManifestsCount} updates)"
                    : $"{manifests.Count} liveries were shared with you!";
            }

            NotificationImage? thumbnail = null;
            // A thumbnail is added only when the setting allows it and the cover has at least one
            // byte; ToBitmap's result is treated as non-null.
            if (Settings.Instance.DisplayNotificationThumbnail &&
                manifest.Cover is { Bytes.Length: > 0 })
            {
                thumbnail = new NotificationImage
                {
                    Position = ImagePosition.Left,
                    Source = manifest.Cover.ToBitmap()!
                };
            }

            var content = new NotificationContent
            {
                Image = thumbnail,
                Title = Title,
                TrimType = NotificationTextTrimType.NoTrim,
                Icon = icon,
                Foreground = new SolidColorBrush(Colors.Black),
                Background = new SolidColorBrush(Colors.SpringGreen),
                Message = message
            };

            _notificationManager.Show(content, expirationTime: TimeSpan.FromSeconds(5));
        });
    }

    /// <summary>
    /// Shows one toast for the first manifest only, and, unlike NotifyLiveryReceived, does not
    /// check the receipt setting.
    /// </summary>
    public void NotifyLiveryInstalled(params LiveryManifest[] manifests)
    {
        if (manifests.Length == 0)
            return;

        // Paths are collected before dispatch and null ones are dropped; if none remain, the toast
        // has no click action.
        var installPaths = manifests
            .Select(m => m.Path)
            .Where(p => p != null)
            .ToArray();

        App.Dispatch(() =>
        {
            var manifest = manifests[0];

            NotificationImage? thumbnail = null;
            if (Settings.Instance.DisplayNotificationThumbnail &&
                manifest.Cover is { Bytes.Length: > 0 })
            {
                thumbnail = new NotificationImage
                {
                    Position = ImagePosition.Left,
                    Source = manifest.Cover.ToBitmap()!
                };
            }

            var content = new NotificationContent
            {
                Image = thumbnail,
                Title = Title,
                TrimType = NotificationTextTrimType.NoTrim,
                Icon = SvgIcon.CircleCheck,
                Foreground = new SolidColorBrush(Colors.Black),
                Background = new SolidColorBrush(Colors.SpringGreen),
                Message = $"{manifest.Name} by {manifest.Author} has been installed!"
            };

            _notificationManager.Show(
                content,
                expirationTime: TimeSpan.FromSeconds(5),
                onClick: installPaths.Length > 0
                    ? () =>
                    {
                        // Each path that still exists at click time opens its own Explorer window
                        // with that entry selected; paths removed since the install are skipped.
                        foreach (var path in installPaths)
                            if (Directory.Exists(path))
                                Process.Start("explorer.exe", $"/select,\"{path}\"");
                    }
                    : null
            );
        });
    }

    private void Notify_OnError(object? sender, string e)
    {
        NotifyError(e);
    }

    /// <summary>
    /// Both error events go through NotifyError; an exception shows only its Message.
    /// </summary>
    private void Notify_OnException(object? sender, Exception e)
    {
        NotifyError(e.Message);
    }

    /// <summary>
    /// Error toasts have a dark red background, three text rows and an eight-second lifetime; a
    /// null message is shown as empty text.
    /// </summary>
    private void NotifyError(string message)
    {
        App.Dispatch(() =>
        {
            var content = new NotificationContent
            {
                Icon = SvgIcon.CircleXmark,
                Title = Title,
                TrimType = NotificationTextTrimType.NoTrim,
                Message = message ?? "",
                Background = new SolidColorBrush(Colors.DarkRed),
                RowsCount = 3
            };

            _notificationManager.Show(
                content,
                expirationTime: TimeSpan.FromSeconds(8));
        });
    }

    /// <summary>
    /// Shows the recipient's name when there is one recipient and a count when there are several;
    /// for example, two recipients give "2 players have downloaded your livery!".
    /// </summary>
    public void NotifyLiveryShareAccepted(IList<string> recipients)
    {
        if (!Settings.Instance.NotifyOnLiveryAccepted || recipients.Count == 0)
            return;

        // The message is finished here, before dispatch, so the delegate captures only the string;
        // this matters because the consolidator clears the passed list right after this method
        // returns.
        string message;

        if (recipients.Count > 1)
        {
            message = $"{recipients.Count} players have downloaded your livery!";
            Log.Information("{Count} players have downloaded your livery!", recipients.Count);
        }
        else
        {
            message = $"{recipients[0]} has downloaded your livery!";
            Log.Information("{Recipient} has downloaded your livery!", recipients[0]);
        }

        App.Dispatch(() =>
        {
            var content = new NotificationContent
            {
                Icon = SvgIcon.Bell,
                Title = Title,
                TrimType = NotificationTextTrimType.NoTrim,
                Foreground = new SolidColorBrush(Colors.Black),
                Background = new SolidColorBrush(Colors.SpringGreen),
                Message = message
            };

            // At 2.5 seconds, this is the shortest-lived toast.
            _notificationManager.Show(
                content,
                expirationTime: TimeSpan.FromMilliseconds(2500));
        });
    }

    /// <summary>
    /// The toast shows the new version, and clicking it opens the update URI.
    /// </summary>
    private void Update_OnAvailable(object? sender, (Version version, Uri updateUri) e)
    {
        App.Dispatch(() =>
        {
            var content = new NotificationContent
            {
                Icon = SvgIcon.HandPointUp,
                Title = Title,
                TrimType = NotificationTextTrimType.NoTrim,
                Foreground = new SolidColorBrush(Colors.Black),
                Background = new SolidColorBrush(Colors.LightGray),
                Message = $"Version {e.version} of Livery Link is now available!" +
                          $"{Environment.NewLine}{Environment.NewLine}Click here to download.",
            };

            _notificationManager.Show(
                content,
                expirationTime: TimeSpan.FromSeconds(10),
                onClick: () => Process.Start(new ProcessStartInfo(e.updateUri.ToString()){ UseShellExecute = true })
            );
        });
    }

    /// <summary>
    /// Only the version appears in the text; the toast has no click action and lasts five seconds.
    /// </summary>
    private void Update_OnDownloaded(object? sender, (Version version, string file) e)
    {
        App.Dispatch(() =>
        {
            var content = new NotificationContent
            {
                Icon = SvgIcon.HandPointUp,
                Title = Title,
                TrimType = NotificationTextTrimType.NoTrim,
                Foreground = new SolidColorBrush(Colors.Black),
                Background = new SolidColorBrush(Colors.LightGray),
                Message = $"Version {e.version} of Livery Link is now available and will be installed automatically on exit."
            };

            _notificationManager.Show(
                content,
                expirationTime: TimeSpan.FromSeconds(5)
            );
        });
    }

    /// <summary>
    /// Success toasts are green with a check icon and last five seconds.
    /// </summary>
    private void Notify_OnSuccess(object? sender, string message)
    {
        App.Dispatch(() =>
        {
            var content = new NotificationContent
            {
                Title = Title,
                TrimType = NotificationTextTrimType.NoTrim,
                Icon = SvgIcon.CircleCheck,
                Foreground = new SolidColorBrush(Colors.Black),
                Background = new SolidColorBrush(Colors.SpringGreen),
                Message = message
            };

            _notificationManager.Show(
                content,
                expirationTime: TimeSpan.FromSeconds(5));
        });
    }

    /// <summary>
    /// Info toasts are grey with a gear icon and last eight seconds.
    /// </summary>
    private void Notify_OnInfo(object? sender, string message)
    {
        App.Dispatch(() =>
        {
            var content = new NotificationContent
            {
                Icon = SvgIcon.Gears,
                Title = Title,
                TrimType = NotificationTextTrimType.NoTrim,
                Foreground = new SolidColorBrush(Colors.Black),
                Background = new SolidColorBrush(Colors.LightGray),
                Message = message
            };

            _notificationManager.Show(
                content,
                expirationTime: TimeSpan.FromSeconds(8));
        });
    }

    /// <summary>
    /// A null thumbnail gives a toast with no image; unlike the receipt toasts, the thumbnail
    /// setting is not consulted here.
    /// </summary>
    public void Notify_OnShareLinkCopied(object? sender, LiveryImage? thumbnail)
    {
        App.Dispatch(() =>
        {
            NotificationImage? notificationImage = null;

            if (thumbnail != null)
            {
                notificationImage = new NotificationImage
                {
                    Position = ImagePosition.Left,
                    Source = thumbnail.ToBitmap()!
                };
            }

            var content = new NotificationContent
            {
                Image = notificationImage,
                Title = Title,
                TrimType = NotificationTextTrimType.NoTrim,
                Icon = SvgIcon.Copy,
                Foreground = new SolidColorBrush(Colors.Black),
                Background = new SolidColorBrush(Colors.SpringGreen),
                Message = "Share link copied!"
            };

            _notificationManager.Show(
                content,
                expirationTime: TimeSpan.FromSeconds(5));
        });
    }
}
