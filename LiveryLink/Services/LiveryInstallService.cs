/*
 * Turns livery sources into installed liveries. A URL, a shared-livery record or a local archive
 * becomes a manifest, which is downloaded where needed, extracted into liveries and passed to the
 * installer along with the target units. Shares reported by others arrive through Enqueue, which
 * filters them by settings and adds one entry per file to a concurrent queue. A loop started by
 * the constructor wakes every 15 seconds and handles at most one entry per tick. Each public entry
 * point starts a progress trace and ends it if installation throws.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Security.AccessControl;
using System.Threading;
using LiveryLink.Common;
using LiveryLink.Common.Exceptions;
using LiveryLink.Common.UI;
using LiveryLink.Core;
using LiveryLink.Core.Comparers;
using static LiveryLink.Core.Event;
using LiveryLink.Core.Installer;
using LiveryLink.Core.Installer.Downloading;
using LiveryLink.Core.Installer.Extraction;
using LiveryLink.Core.Installer.Scraping;
using LiveryLink.Core.Logging;
using LiveryLink.Core.Tracing;
using LiveryLink.Network;
using Sentry;
using Serilog;
using Livery = LiveryLink.Core.Livery;

namespace LiveryLink.Services;

public class LiveryInstallService : ILiveryInstallService
{
    private readonly IModuleDetector _moduleDetector;
    private readonly LiveryScraperProvider _liveryScraperProvider;
    private readonly LiveryDownloaderProvider _liveryDownloaderProvider;
    private readonly LiveryExtractorProvider _liveryExtractorProvider;
    private readonly NotificationService _notificationService;
    private readonly ILiveryInstaller _installer;
    private readonly IDialogService _dialogService;
    private readonly ILiveryTracer _trace;
    private readonly ILogger _logger;

    public LiveryInstallService(IModuleDetector moduleDetector, LiveryScraperProvider liveryScraperProvider, LiveryDownloaderProvider liveryDownloaderProvider, LiveryExtractorProvider liveryExtractorProvider, NotificationService notificationService, ILiveryInstaller installer, IDialogService dialogService, ILiveryTracer tracer, ILogger logger)
    {
        _moduleDetector = moduleDetector;
        _liveryScraperProvider = liveryScraperProvider;
        _liveryExtractorProvider = liveryExtractorProvider;
        _notificationService = notificationService;
        _liveryDownloaderProvider = liveryDownloaderProvider;
        _installer = installer;
        _dialogService = dialogService;
        _trace = tracer;
        _logger = logger;

        // Starts the queue loop in the background without awaiting it, so entries added by Enqueue
        // are picked up within about 15 seconds.
        Task.Run(ProcessQueueAsync);
    }

    /// <summary>
    /// A new array is built on every read, so changes a caller makes to the returned array are not
    /// seen by later reads.
    /// </summary>
    public string[] AllowedDownloadHosts => new[]
    {
        "www.digitalcombatsimulator.com", "digitalcombatsimulator.com", "files.digitalcombatsimulator.com",
        "drive.google.com", "drive.usercontent.google.com"
    };

    /// <summary>
    /// Scrapes the page at the URL into a manifest, then downloads, extracts and installs every
    /// livery in it with a visible progress notification. On failure the trace is ended and the
    /// exception is rethrown to the caller.
    /// </summary>
    public async Task DownloadAndInstall(string url)
    {
        try
        {
            _trace.ProgressStarted();
            using InstallationProgress progress = _notificationService.StartLiveryInstall("Preparing...");
            LiveryManifest manifest = await _liveryScraperProvider.Create(url, progress).ScrapeAsync(url, true);

            await this.DownloadAndInstall(manifest, progress);
        }
        catch
        {
            _trace.ProgressEnded();
            throw;
        }
    }

    /// <summary>
    /// Used for liveries shared by others and has no progress notification. A LiveryLinkException
    /// is reported instead of rethrown, and is shown to the user only if they asked to be notified
    /// on receipt. Other exceptions reach the caller, which in the queue loop captures them.
    /// </summary>
    public async Task DownloadAndInstall(LiveryShare share, params string[] liveryNames)
    {
        try
        {
            _trace.ProgressStarted(share);
            LiveryManifest scrapedManifest = await _liveryScraperProvider.Create(share.Source, null).ScrapeAsync(share);
            // The scraped manifest is copied with the share's unit. IsUpdate is true only when
            // IsNew is exactly false.
            LiveryManifest manifest = scrapedManifest with
            {
                Unit = share.Unit,
                IsUpdate = share.IsNew is false
            };

            // An empty liveryNames array installs every livery in the archive, because
            // InstallLivery treats an empty filter as no filter.
            await DownloadAndInstall(manifest, liveriesToInstall: liveryNames);
        }
        catch (LiveryLinkException exception)
        {
            if (Settings.Instance.NotifyOnLiveryReceipt)
            {
                Notify.Exception(exception);
            }

            _trace.ProgressEnded();
            SentrySdk.CaptureException(exception);
        }
    }

    /// <summary>
    /// Installs from an archive already on disk, with no scraping or download. The manifest is
    /// marked manual, so InstallLivery may ask the user to pick the aircraft.
    /// </summary>
    public async Task InstallFromFile(string filename)
    {
        try
        {
            _trace.ProgressStarted();
            using InstallationProgress progress = _notificationService.StartLiveryInstall("Preparing...");
            var manifest = new LiveryManifest
            {
                Source = LiverySource.Local,
                IsManualInstall = true
            };
            // Extraction reads the user's file in place, unlike the download path, which extracts
            // a temp file.
            IEnumerable<Livery> liveries = await ExtractLiveries(manifest, filename, progress);

            foreach (Livery? livery in liveries)
            {
                if (progress is not null)
                {
                    progress.Value = 100;
                }

                await InstallLivery(livery, progress);
            }

            if (progress is not null)
            {
                progress.Message = "Done!";
                progress.Value = 100;
            }

            _trace.ProgressEnded();
        }
        catch (LiveryLinkException)
        {
            _trace.ProgressEnded();
            throw;
        }
    }

    public PeriodicTimer Timer { get; } = new(TimeSpan.FromSeconds(15));
    public bool IsBusy { get; private set; }

    private readonly ConcurrentQueue<(LiveryShare livery, string[] liveryNames)> _queue = new();

    /// <summary>
    /// When untrusted downloads are off, only UserFiles shares are queued; Google Drive and other
    /// URL sources need that setting. Shares of one file collapse into a single entry keyed by the
    /// group's first share, so several share rows for one pack produce one download.
    /// </summary>
    public void Enqueue(IEnumerable<LiveryShare> shares)
    {
        if (Settings.Instance.ShareLiveries is false)
        {
            return;
        }

        int queuedCount = 0;

        var grouped = shares.Where(s => s.Source == LiverySource.UserFiles)
                       .GroupBy(s => s.Id);

        foreach (IGrouping<int?, LiveryShare> group in grouped)
        {
            LiveryShare first = group.First();

            // A pack (more than one livery per file) follows the pack setting: None skips it,
            // Specified installs only the names in the group's shares, and All installs
            // everything. For example, under Specified, shares with Id 7 naming A, B and C become
            // one entry with names [A, B, C].
            if (first.LiveryCount > 1)
            {
                switch (Settings.Instance.LiveryPackStrategy)
                {
                    case LiveryPackStrategy.None:
                        continue;
                    case LiveryPackStrategy.Specified:
                        _queue.Enqueue((first, group.Select(g => g.Name).ToArray()));
                        queuedCount++;
                        break;
                    case LiveryPackStrategy.All:
                        // A null name list makes ProcessQueueAsync call the overload without
                        // names, which installs every livery.
                        _queue.Enqueue((first, null!));
                        queuedCount++;
                        break;
                }
            }
            else
            {
                _queue.Enqueue((first, null!));
                queuedCount++;
            }
        }

        // Google Drive shares are grouped by file id instead of URL, then joined with the other
        // sources' URL groups so that both go through the same loops below.
        var fileGroups = shares.Where(s => s is { Source: LiverySource.GoogleDrive, FileId: not null})
                               .GroupBy(s => s.FileId);

        var streamGrouped = shares.Where(s => s.Source != LiverySource.UserFiles && s.Source != LiverySource.GoogleDrive && !string.IsNullOrWhiteSpace(s.DownloadUrl))
                                  .GroupBy(s => s.DownloadUrl).Concat(fileGroups);

        // Entries already queued from user files stay in the queue; every other group is only
        // logged as skipped.
        if (Settings.Instance.AllowUntrustedDownloads is false)
        {
            if (queuedCount > 0)
            {
                _logger.Debug("Queued {Count} liveries for installation", queuedCount);
            }

            foreach (IGrouping<string, LiveryShare> skippedStreamGroup in streamGrouped)
            {
                _logger.Information("Skipped {Livery} because untrusted downloads are disabled", skippedStreamGroup.First().Name);
            }

            return;
        }

        foreach (IGrouping<string, LiveryShare> streamGroup in streamGrouped)
        {
            LiveryShare first = streamGroup.First();

            if (first.LiveryCount > 1)
            {
                switch (Settings.Instance.LiveryPackStrategy)
                {
                    case LiveryPackStrategy.None:
                        continue;
                    case LiveryPackStrategy.Specified:
                        _queue.Enqueue((first, streamGroup.Select(g => g.Name).ToArray()));
                        queuedCount++;
                        break;
                    case LiveryPackStrategy.All:
                        _queue.Enqueue((first, null!));
                        queuedCount++;
                        break;
                }
            }
            else
            {
                _queue.Enqueue((first, null!));
                queuedCount++;
            }
        }

        if (queuedCount > 0)
        {
            _logger.Debug("Queued {Count} liveries for installation", queuedCount);
        }
    }

    /// <summary>
    /// Downloads into the liveries download folder within the speed limit, extracts, then installs
    /// each livery that passes liveriesToInstall. The progress notification is disposed here only
    /// when every step succeeds.
    /// </summary>
    private async Task DownloadAndInstall(LiveryManifest manifest, InstallationProgress? progress = null, params string[] liveriesToInstall)
    {
        string tempFile = await _liveryDownloaderProvider.Create(manifest).DownloadAsync(manifest, Default.Folder.LiveriesDownload, Settings.Instance.DownloadSpeedLimit, progress);

        IEnumerable<Livery> liveries = await ExtractLiveries(manifest, tempFile, progress);

        foreach (Livery livery in liveries)
        {
            await InstallLivery(livery, progress, liveriesToInstall);
        }

        progress?.Dispose();
    }

    /// <summary>
    /// If the extractor chosen for the path throws InvalidDataException mentioning LZMA, a second
    /// extractor is chosen as if the file had a .7z extension. The file is not renamed; the second
    /// extractor reads the same path. Other exceptions propagate.
    /// </summary>
    private async Task<IEnumerable<Livery>> ExtractLiveries(LiveryManifest manifest, string filepath, InstallationProgress? progress)
    {
        ILiveryExtractor extractor = _liveryExtractorProvider.Create(filepath, progress);
        IEnumerable<Livery> liveries;

        try
        {
            liveries = await extractor.GetLiveriesFromArchive(filepath, manifest, null);
        }
        catch (InvalidDataException e) when (e.Message.Contains("LZMA", StringComparison.OrdinalIgnoreCase))
        {
            extractor = _liveryExtractorProvider.Create(Path.ChangeExtension(filepath, ".7z"), progress);
            liveries = await extractor.GetLiveriesFromArchive(filepath, manifest, null);
        }

        return liveries;
    }

    /// <summary>
    /// Returns early when a name filter is given and this livery's name is not in it. The units
    /// array passed to the installer decides which aircraft variants receive the livery.
    /// </summary>
    private async Task InstallLivery(Livery livery, InstallationProgress? progress = null, params string[] liveriesToInstall)
    {
        if (liveriesToInstall.Length != 0 && liveriesToInstall.Contains(livery.Manifest.Name) is false)
        {
            return;
        }

        ModuleCollection? modules = null;
        IEnumerable<LiveryManifest> installed;
        string[] units = Array.Empty<string>();

        if (livery.Manifest is { IsManualInstall: true })
        {
            if (livery.Manifest.Module is null)
            {
                modules ??= _moduleDetector.GetInstalledModules();
                // Matches the archive's candidate modules against the installed ones using
                // ModuleDefinitionComparer. Exactly one match is taken without asking; zero or
                // several open the selection dialog.
                var selectedModules = modules.AllModules.Intersect(livery.Manifest.PossibleModules, new ModuleDefinitionComparer()).ToList();

                if (selectedModules.Count == 1)
                {
                    livery.Manifest.Module = selectedModules.First();
                    // With InstallMultiModuleLiveries on, the livery goes to every distinct unit
                    // of all candidate modules, not only the chosen one. Otherwise an empty units
                    // array is passed.
                    units = Settings.Instance.InstallMultiModuleLiveries
                                ? livery.Manifest.PossibleModules.SelectMany(p => p.Units).Distinct().ToArray()
                                : Array.Empty<string>();
                }
                else if (PromptUserForAircraft(livery.Manifest, modules) is false)
                {
                    // The user closed the dialog, so nothing is installed and the progress
                    // notification is disposed.
                    progress?.Dispose();
                    return;
                }
            }
            else
            {
                units = Settings.Instance.InstallMultiModuleLiveries
                            ? livery.Manifest.Module.Units.ToArray()
                            : Array.Empty<string>();
            }
        }
        else
        {
            // For shared liveries, Specified installs only for the unit named in the share. All
            // installs for every unit of the module, or for the share's unit when no module is
            // set. Any other strategy leaves units empty.
            switch (Settings.Instance.MultiModuleStrategy)
            {
                case MultiModuleStrategy.Specified:
                    units = new[] { livery.Manifest.Unit! };
                    break;
                case MultiModuleStrategy.All:
                    if (livery.Manifest.Module is null)
                    {
                        _logger.Warning("Could only install shared livery ({Name}) for the specified Unit, couldn't find any compatible modules", livery.Manifest.Name);
                        units = new[] { livery.Manifest.Unit! };
                    }
                    else
                    {
                        units = livery.Manifest.Module.Units;
                    }

                    break;
            }
        }

        // A cover with bytes is resized with a 512 argument into the thumbnail before installing.
        // A missing or empty cover leaves the thumbnail unchanged.
        if (livery.Manifest.Cover?.Bytes?.Length > 0)
        {
            livery.Manifest.Thumbnail = new LiveryImage(ImageType.Thumb,
                                                        livery.Manifest.Cover.Bytes.ResizeImage(512),
                                                        livery.Manifest.Cover.FileType);
        }

        installed = await _installer.InstallAsync(livery, Settings.Instance.DcsLiveriesFolder, progress, units);

        // Manual installs raise one notification and one event for all installed manifests. Shared
        // installs raise one event and one log line per manifest.
        if (livery.Manifest.IsManualInstall)
        {
            _notificationService.NotifyLiveryInstalled(installed.ToArray());
            LiveryLink.Core.Event.Livery.InstalledManually(installed.ToArray());
        }
        else
        {
            foreach (LiveryManifest manifest in installed)
            {
                LiveryLink.Core.Event.Livery.InstalledAutomatically(manifest);
                _logger.WithManifest(manifest).Information("Shared livery {LiveryName} ({Module}) was downloaded", manifest.Name, livery.Manifest.Unit);
            }
        }
    }

    /// <summary>
    /// Returns false only when the dialog gives no selection. The list shows the archive's
    /// candidate modules, or every installed module when it has none.
    /// </summary>
    private bool PromptUserForAircraft(LiveryManifest manifest, ModuleCollection modules)
    {
        ListItemModel? userSelectedAircraft;

        if (manifest.PossibleModules.Any())
        {
            userSelectedAircraft = _dialogService.ShowAircraftSelectionModal(manifest.Name, manifest.PossibleModules.Select(m => new ListItemModel(m.Name, m)).ToArray());
        }
        else
        {
            userSelectedAircraft = _dialogService.ShowAircraftSelectionModal(manifest.Name, modules.AllModules.Select(m => new ListItemModel(m.Name, m)).ToArray());
        }

        if (userSelectedAircraft is null)
        {
            return false; //User has closed the window
        }

        // Picking a module not found in modules.UserMods is reported as a warning, with the
        // selection, the manifest and the module list attached.
        if (modules.UserMods.Contains((ModuleDefinition)userSelectedAircraft.SelectedValue, new ModuleDefinitionComparer()) is false)
        {
            SentrySdk.CaptureMessage("Manual aircraft selection was required during livery installation", s =>
            {
                s.SetExtra("aircraft", userSelectedAircraft);
                s.SetExtra("manifest", manifest);
                s.SetExtra("modules", modules);
            }, level: SentryLevel.Warning);
        }

        manifest.Module = (ModuleDefinition)userSelectedAircraft.SelectedValue;

        return true;
    }

    /// <summary>
    /// Handles one queue entry per 15-second tick. The entry is peeked, not dequeued, while it runs
    /// and is removed in finally. A failed entry is therefore dropped rather than retried, and its
    /// exception is only captured. IsBusy is public and shows whether an entry is being handled.
    /// </summary>
    private async Task ProcessQueueAsync()
    {
        while (await Timer.WaitForNextTickAsync())
        {
            if (IsBusy is false && _queue.Count != 0)
            {
                IsBusy = true;

                try
                {
                    _queue.TryPeek(out var next);
                    (LiveryShare livery, string[] liveryNames) = next;

                    // A null name list comes from Enqueue's install-all cases. Calling the
                    // overload with no names passes an empty array, which installs everything.
                    if (liveryNames is null)
                    {
                        await DownloadAndInstall(livery);
                    }
                    else
                    {
                        await DownloadAndInstall(livery, liveryNames);
                    }
                }
                catch (Exception e)
                {
                    SentrySdk.CaptureException(e);
                }
                finally
                {
                    _queue.TryDequeue(out _);
                    IsBusy = false;
                }
            }
        }
    }
}
