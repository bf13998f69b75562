/*
 * Polls for updates every 30 minutes through IUpdateChecker, passing the AutoUpdate and
 * NotifyOnUpdate settings, and when an installer was downloaded extracts the updater from it next
 * to the running process. Start launches one polling loop; DisposeAsync cancels it, waits for it
 * to end and then frees the timer and token source. Available and Downloaded raise the matching
 * events with a null sender.
 */
using System.IO.Compression;
using LiveryLink.Common.Config;
using Sentry;
using Serilog;

namespace LiveryLink.Core.Updater;

public sealed class UpdateService : IUpdateService, IAsyncDisposable
{
    private Task _pollingTask;
    private readonly IUpdateChecker _updateChecker;
    private readonly ISettings<AppSettings> _settings;
    private const int MinutesToWaitBetweenChecks = 30;
    private readonly PeriodicTimer _timer = new(TimeSpan.FromMinutes(MinutesToWaitBetweenChecks));
    private readonly CancellationTokenSource _cancellationTokenSource = new();

    public event EventHandler<(Version version, Uri uri)> OnAvailable;

    public event EventHandler<(Version version, string fullPath)> OnDownloaded;

    public void Available(Version version, Uri uri)
    {
        OnAvailable?.Invoke(null, (version, uri));
    }

    public void Downloaded(Version version, string fullPath)
    {
        OnDownloaded?.Invoke(null, (version, fullPath));
    }

    public bool IsAwaitingRestart { get; private set; }

    public string UpdatePath { get; private set; }

    public UpdateService(ISettings<AppSettings> settings, IUpdateChecker updateChecker)
    {
        _updateChecker = updateChecker;
        _settings = settings;
    }

    public void Start()
    {
        // The ??= keeps a second call from starting another loop, which is why CheckForUpdates can
        // call Start freely.
        _pollingTask ??= WaitForTimer(_cancellationTokenSource.Token);
    }

    private async Task WaitForTimer(CancellationToken cancellationToken)
    {
        // The first tick comes one period after Start, not at once. Cancelling the token makes
        // this wait throw outside the try below, so the exception ends the task and is caught in
        // DisposeAsync.
        while (await _timer.WaitForNextTickAsync(cancellationToken))
        {
            try
            {
                await CheckForUpdates();
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception e)
            {
                // Ignore, periodic updates are not critical functionality
                SentrySdk.CaptureException(e);
            }
        }
    }

    /// <summary>
    /// Check online for newer releases, download if found
    /// </summary>
    public async Task CheckForUpdates()
    {
        var (version, fullPath) = await _updateChecker.CheckAndDownload(_settings.Instance.AutoUpdate, _settings.Instance.NotifyOnUpdate);

        // A null path means nothing was downloaded: no newer release, downloading turned off, or
        // the release was already handled.
        if (fullPath == null)
        {
            Start();
            return;
        }

        await ExtractLatestAppAsync(fullPath);

        // Store the version developer intends to run with current update
        Settings.Instance.ExpectedVersion = version;
        Settings.Save();
    }

    /// <summary>
    /// Takes the updater out of a downloaded release archive and records the archive as UpdatePath.
    /// </summary>
    public Task ExtractLatestAppAsync(string path) => Task.Run(() =>
    {
        // Set before the archive is opened, so it is recorded even when no updater is found or
        // opening fails.
        UpdatePath = path;
        using var archive = ZipFile.OpenRead(UpdatePath);
        // The first entry whose path ends with the updater file name, ignoring case, is used,
        // wherever it sits in the archive.
        var entry = archive.Entries.FirstOrDefault(e => e.FullName.EndsWith(Const.UpdaterFilename, StringComparison.OrdinalIgnoreCase));

        if (entry == null)
        {
            Log.Warning("Could not find the updater in {UpdatePath}!", path);
        }
        else
        {
            var targetPath = Path.Combine(Path.GetDirectoryName(Environment.ProcessPath), Const.UpdaterFilename);
            entry.ExtractToFile(targetPath, overwrite: true);
        }
    });

    public async ValueTask DisposeAsync()
    {
        _cancellationTokenSource.Cancel();

        if (_pollingTask != null)
        {
            try
            {
                await _pollingTask;
            }
            catch (OperationCanceledException)
            {
            }
        }

        _cancellationTokenSource.Dispose();
        _timer.Dispose();
    }
}
