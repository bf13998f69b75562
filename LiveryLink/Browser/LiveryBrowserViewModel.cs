/*
 * Keeps the list of installed liveries and a filtered, sorted, optionally grouped view over it for
 * a browser window. A full load scans the configured liveries folder for manifest.json files,
 * upgrades manifests written by older app versions, saves them and builds one view model per
 * livery. App events and a folder watcher add, replace or remove single entries afterwards, and
 * every change to AllLiveries runs on the dispatcher because the view is bound to it. _modules
 * holds one ModuleViewModel per unit so that liveries of the same unit share it. Shares from other
 * users are checked against installed manifests by ID, file ID or download URL, and then by
 * version, to mark them new or outdated.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LiveryLink.Common.Hashing;
using LiveryLink.Core;
using LiveryLink.Core.Installer.Extraction;
using LiveryLink.Core.Installer.Scraping;
using LiveryLink.Core.Logging;
using LiveryLink.Core.Manifests;
using LiveryLink.Importer;
using LiveryLink.Importer.Helpers;
using LiveryLink.Network;
using Sentry;

namespace LiveryLink.Browser
{
    public partial class LiveryBrowserViewModel : ObservableObject, ILiveryBrowser
    {
        /// <summary>
        /// Stops the scan a fixed depth below the liveries folder, so a manifest.json nested deeper
        /// is never loaded.
        /// </summary>
        private static readonly EnumerationOptions _enumerationOptions = new()
            { RecurseSubdirectories = true, MaxRecursionDepth = 2 };

        /// <summary>
        /// One entry per unit, matched without regard to case; it is never cleared, so modules
        /// built by earlier loads are reused by later ones.
        /// </summary>
        private readonly List<ModuleViewModel> _modules = [];
        private readonly Version _version;
        private readonly StringHasher _stringHasher;
        private readonly IDescriptionFileModifier _descriptionFileModifier;
        private readonly ThumbnailDownloader _thumbnailDownloader;
        private readonly ILiveryImporter _liveryImporter;
        private readonly Serilog.ILogger _logger;
        /// <summary>
        /// Stays null when the liveries folder is missing at construction; nothing shown creates it
        /// later, so no live updates come from disk in that case.
        /// </summary>
        private readonly LiveryWatcher? _liveryWatcher;

        /// <summary>
        /// Both flags start from the saved settings, and the toggle commands write them back.
        /// </summary>
        [ObservableProperty] private bool _showReceived = Settings.Instance.ShowReceivedLiveries;
        [ObservableProperty] private bool _groupByModule = Settings.Instance.GroupByModule;

        /// <summary>
        /// The view in Liveries wraps this exact instance, so the code only clears or edits it and
        /// never assigns a new collection.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<LiveryViewModel> _allLiveries = new();

        public LiveryBrowserViewModel(Version appVersion, LiveryScraperProvider liveryScraperProvider,
            StringHasher stringHasher, IDescriptionFileModifier descriptionFileModifier,
            ThumbnailDownloader thumbnailDownloader, ILiveryImporter liveryImporter, Serilog.ILogger logger)
        {
            // Each handler hands its work to App.Dispatch, because the events may fire off the UI
            // thread.
            Event.Browser.OnReload += Browser_OnReload;
            Event.Livery.OnInstalled += Livery_OnInstalled;
            Event.Livery.OnReceived += Livery_OnReceived;
            Event.Browser.OnRefreshLiveryTags += Browser_OnRefreshLiveryTags;

            _version = appVersion;
            _stringHasher = stringHasher;
            _descriptionFileModifier = descriptionFileModifier;
            _thumbnailDownloader = thumbnailDownloader;
            _liveryImporter = liveryImporter;
            _logger = logger;

            if (Path.Exists(Settings.Instance.DcsLiveriesFolder))
            {
                _liveryWatcher = new LiveryWatcher();
                _liveryWatcher.Deleted += OnLiveryDeleted;
                _liveryWatcher.Created += OnLiveryCreated;
            }

            // Filter and grouping are set before the sorts; items sort by module title, then
            // newest install first.
            Liveries = CollectionViewSource.GetDefaultView(AllLiveries);
            UpdateFilter();
            UpdateGrouping();
            Liveries.SortDescriptions.Add(new SortDescription("Module.Title", ListSortDirection.Ascending));
            Liveries.SortDescriptions.Add(new SortDescription("DateInstalled", ListSortDirection.Descending));
        }

        /// <summary>
        /// Built again from AllLiveries on every read, so units with no loaded livery are left out.
        /// </summary>
        public IEnumerable<string> Modules
        {
            get
            {
                return AllLiveries
                    .Select(l => l.Module.Unit)
                    .Distinct();
            }
        }

        public ICollectionView Liveries { get; private set; }

        /// <summary>
        /// Replaces any entry with an equal manifest, then adds the new one, so repeated calls for
        /// the same manifest leave a single entry.
        /// </summary>
        public void AddOrUpdateLivery(LiveryManifest manifest)
        {
            // A missing IdString is only logged; the livery is still added.
            if (manifest.Source is LiverySource.GoogleDrive or LiverySource.UserFiles
                && string.IsNullOrWhiteSpace(manifest.IdString))
            {
                _logger.WithManifest(manifest).Warning("Missing IdString in {Method}", nameof(AddOrUpdateLivery));
            }

            // Remove existing livery with matching manifest
            LiveryViewModel? existingLivery = AllLiveries.FirstOrDefault(l => l.Manifest == manifest);
            // Matching relies on the == operator of the manifest type.
            if (existingLivery is not null)
            {
                AllLiveries.Remove(existingLivery);
            }

            // Find ModuleViewModel with same Unit, create new if it doesn't exist
            ModuleViewModel module = AllLiveries
                .FirstOrDefault(l => l.Module.Unit.Equals(manifest.Unit, StringComparison.InvariantCultureIgnoreCase))?
                .Module!;
            // The module is looked for among the liveries in the list, not in _modules; when none
            // of them has the unit, a new ModuleViewModel is created and cached.
            if (module == null)
            {
                module = new ModuleViewModel(manifest);
                _modules.Add(module);
            }

            // Filter and grouping are set again and the view refreshed so that the new item takes
            // its place at once, then listeners are told through LiveryAdded.
            LiveryViewModel newLivery = manifest.ToViewModel(module);
            AllLiveries.Add(newLivery);
            UpdateFilter();
            UpdateGrouping();
            Liveries.Refresh();
            Event.Browser.LiveryAdded();
        }

        /// <summary>
        /// Both unit and path are compared ignoring case; returns the first match, or null.
        /// </summary>
        public LiveryManifest? GetLiveryManifest(string path, string unit)
        {
            return AllLiveries
                .FirstOrDefault(l =>
                    l.Manifest.Unit.Equals(unit, StringComparison.InvariantCultureIgnoreCase) &&
                    l.Manifest.Path!.Equals(path, StringComparison.InvariantCultureIgnoreCase))?
                .Manifest;
        }

        /// <summary>
        /// Only Eagle Dynamics manifests, matched by Id, and Google Drive manifests, matched by
        /// FileId, can match, and name and unit must also be equal ignoring case.
        /// </summary>
        public IEnumerable<LiveryManifest> GetLiveryManifests(LiveryShare share)
        {
            return AllLiveries
                .Where(l =>
                    (l.Manifest is EagleDynamicsLiveryManifest ed && ed.Id == share.Id
                     || l.Manifest is GoogleDriveLiveryManifest gd && gd.FileId == share.FileId)
                    && l.Manifest.Name.Equals(share.Name, StringComparison.OrdinalIgnoreCase)
                    && l.Manifest.Unit.Equals(share.Unit, StringComparison.OrdinalIgnoreCase))
                .Select(l => l.Manifest)
                .Distinct();
        }

        /// <summary>
        /// The result is lazy: IsNew is set on each share only while it is enumerated, and again on
        /// every further enumeration.
        /// </summary>
        public IEnumerable<LiveryShare> GetNewOrOutdatedShares(IEnumerable<LiveryShare> shares)
        {
            return shares.Where(s => GetNewOrOutdatedShare(s) is not null);
        }

        /// <summary>
        /// Sources not listed give null, so those shares are always left out.
        /// </summary>
        private LiveryShare? GetNewOrOutdatedShare(LiveryShare share)
        {
            return share.Source switch
            {
                LiverySource.UserFiles => GetEagleDynamicsShare(share),
                LiverySource.GoogleDrive => GetGoogleDriveShare(share),
                LiverySource.Other => GetThirdPartyShare(share),
                _ => null
            };
        }

        /// <summary>
        /// Not installed gives IsNew = true. Installed with another version gives an outdated
        /// share, with IsNew cleared only when the installed copy was itself shared; otherwise
        /// IsNew keeps its earlier value.
        /// </summary>
        private LiveryShare? GetEagleDynamicsShare(LiveryShare share)
        {
            LiveryViewModel? livery = AllLiveries.FirstOrDefault(l => l.Manifest is EagleDynamicsLiveryManifest ed
                                                                      && ed.Id == share.Id);
            if (livery is null)
            {
                share.IsNew = true;
                return share;
            }

            // A null share version counts as different, since ?.Equals gives null, which is not
            // true. Example: share "v2" against installed "v1" is returned, and "v1" against "v1"
            // gives null.
            if (share.Version?.Equals(livery.Manifest.Version) != true)
            {
                if (livery.Manifest.WasShared) share.IsNew = false;
                return share;
            }

            return null;
        }

        /// <summary>
        /// Same rules as for Eagle Dynamics shares, but a livery is matched by Google Drive FileId.
        /// </summary>
        private LiveryShare? GetGoogleDriveShare(LiveryShare share)
        {
            LiveryViewModel? livery = AllLiveries.FirstOrDefault(l => l.Manifest is GoogleDriveLiveryManifest gd
                                                                      && gd.FileId == share.FileId);
            if (livery is null)
            {
                share.IsNew = true;
                return share;
            }

            if (share.Version?.Equals(livery.Manifest.Version) != true)
            {
                if (livery.Manifest.WasShared) share.IsNew = false;
                return share;
            }

            return null;
        }

        private LiveryShare? GetThirdPartyShare(LiveryShare share)
        {
            // A share with no download URL can't be matched and is never reported.
            if (string.IsNullOrWhiteSpace(share.DownloadUrl)) return null;

            // The download URL is the identity here, compared ignoring case.
            LiveryViewModel? livery =
                AllLiveries.FirstOrDefault(l => share.DownloadUrl.Equals(
                    l.Manifest.DownloadUrl, StringComparison.OrdinalIgnoreCase));
            if (livery is null)
            {
                share.IsNew = true;
                return share;
            }

            if (share.Version?.Equals(livery.Manifest.Version) != true)
            {
                if (livery.Manifest.WasShared) share.IsNew = false;
                return share;
            }

            return null;
        }

        [RelayCommand]
        private async Task ImportLiveries()
        {
            // Reloads from disk only when at least one livery was imported.
            int importCount = await _liveryImporter.Import();
            if (importCount > 0)
            {
                await LoadLiveries(true);
            }
        }

        [RelayCommand]
        private void ToggleShowAll()
        {
            // The filter is set again before the setting is saved, so the view changes even if
            // saving fails.
            ShowReceived = !ShowReceived;
            UpdateFilter();
            Settings.Instance.ShowReceivedLiveries = ShowReceived;
            Settings.Save(null);
        }

        [RelayCommand]
        private void ToggleGrouping()
        {
            GroupByModule = !GroupByModule;
            UpdateGrouping();
            Settings.Instance.GroupByModule = GroupByModule;
            Settings.Save(null);
        }

        /// <summary>
        /// Reloading clears and refills AllLiveries, so it must run on the UI thread.
        /// </summary>
        private void Browser_OnReload(object? sender, EventArgs e)
        {
            App.Dispatch(async () => { await LoadLiveries(true); });
        }

        /// <summary>
        /// Clears the list first, so a missing folder leaves the browser empty rather than stale.
        /// </summary>
        public async Task LoadLiveries(bool refreshWindow = false)
        {
            AllLiveries.Clear();

            if (!Directory.Exists(Settings.Instance.DcsLiveriesFolder))
            {
                return;
            }

            // The file list is built at once, but each manifest is read lazily during the loop;
            // files that give no manifest are dropped.
            var manifestItems = Directory.EnumerateFiles(Settings.Instance.DcsLiveriesFolder, "manifest.json",
                    _enumerationOptions)
                .ToList()
                .Select(m => new { Filename = m, Object = LiveryManifest.ReadFromFile(m, out _) })
                .Where(x => x.Object != null);

            // Each threshold is compared with the app version stored in the manifest, and every
            // upgrade step below runs on its own, so an old manifest can pass through several.
            Version thumbnailAppVersion = new(0, 14, 2);
            Version manifestSourceAppVersion = new(0, 25, 22);
            Version liveryManifestDerivedTypesAppVersion = new(0, 26, 5);
            Version taggingFixAppVersion = new(0, 26, 21);
            foreach ((LiveryManifest? manifest, string filename) in manifestItems.Select(m => (m.Object, m.Filename)))
            {
                // Manifests without a description file are not added to the list at all.
                if (manifest is { HasDescriptionFile: true })
                {
                    // A single bad manifest is reported to Sentry and skipped, so it cannot abort
                    // loading the rest of the folder; this covers its upgrade steps and save too.
                    try
                    {
                        bool shouldSave = false;

                        // Missing thumbnail, set based on unit name
                        if (manifest.AppVersion < thumbnailAppVersion)
                        {
                            await _thumbnailDownloader.GetThumbnail(manifest);
                            // The unit is taken from where the manifest file lies, after the
                            // thumbnail request.
                            manifest.Unit = filename.GetUnitFromPath();
                            shouldSave = true;
                        }

                        // Runs only when the manifest has no version. User-files manifests get a
                        // hash of their download URL as version and lose the URL, Google Drive
                        // manifests keep the URL, and all others keep no version.
                        if (manifest.AppVersion <= manifestSourceAppVersion && string.IsNullOrEmpty(manifest.Version))
                        {
                            if (manifest.Source == LiverySource.UserFiles && !string.IsNullOrEmpty(manifest.DownloadUrl))
                            {
                                manifest.Version = _stringHasher.Hash(manifest.DownloadUrl);
                                manifest.DownloadUrl = null;
                            }
                            else if (manifest.Source == LiverySource.GoogleDrive &&
                                     !string.IsNullOrEmpty(manifest.DownloadUrl))
                            {
                                manifest.Version = _stringHasher.Hash(manifest.DownloadUrl);
                            }
                            else
                            {
                                manifest.Version = null;
                            }

                            shouldSave = true;
                        }

                        if (manifest.AppVersion <= liveryManifestDerivedTypesAppVersion)
                        {
                            // No field changes here; the manifest is only saved again.
                            shouldSave = true;
                        }

                        if (manifest.AppVersion <= taggingFixAppVersion)
                        {
                            // Rewrites the bullet prefix in description.lua by the current
                            // TagInstalledLiveries setting.
                            string descriptionFilePath = Path.Combine(manifest.Path!, "description.lua");
                            if (File.Exists(descriptionFilePath))
                            {
                                string description = File.ReadAllText(descriptionFilePath);
                                description =
                                    _descriptionFileModifier.AddOrRemoveBulletPrefix(description, manifest,
                                        Settings.Instance
                                            .TagInstalledLiveries);
                                File.WriteAllText(descriptionFilePath, description);
                            }

                            shouldSave = true;
                        }

                        // Calculate size on disk if not set (0)
                        if (manifest.SizeOnDisk == 0)
                        {
                            // Only files directly in the manifest's folder are counted, not those
                            // in subfolders.
                            IEnumerable<string> files = Directory.EnumerateFiles(Path.GetDirectoryName(filename)!);
                            // The byte sum is converted to MiB before the cast. Example: 3,145,728
                            // bytes becomes 3 (MiB), and anything under 1 MiB rounds down to 0, so
                            // that folder is measured again on every load.
                            manifest.SizeOnDisk = (uint)(files.Sum(f => new FileInfo(f).Length) / 1048576);
                            shouldSave = true;
                        }

                        if (shouldSave)
                        {
                            // Saved at most once, however many upgrade steps applied.
                            await manifest.Save(_version, true, true);
                        }

                        // Unlike AddOrUpdateLivery, the module comes from the _modules cache.
                        ModuleViewModel module = _modules.FirstOrDefault(m =>
                            m.Unit.Equals(manifest.Unit, StringComparison.InvariantCultureIgnoreCase))!;
                        if (module == null)
                        {
                            module = new ModuleViewModel(manifest);
                            _modules.Add(module);
                        }

                        if (manifest.Source is LiverySource.GoogleDrive or LiverySource.UserFiles
                            && string.IsNullOrWhiteSpace(manifest.IdString))
                        {
                            _logger.WithManifest(manifest).Warning("Missing IdString in {Method}", nameof(LoadLiveries));
                        }

                        LiveryViewModel livery = manifest.ToViewModel(module);
                        AllLiveries.Add(livery);
                    }
                    catch (Exception e)
                    {
                        // The file path and the manifest are attached, so the failing manifest can
                        // be found.
                        SentrySdk.CaptureException(e, s =>
                        {
                            s.SetExtra("filename", filename);
                            s.SetExtra("manifest", manifest);
                        });
                    }
                }
            }

            // Grouping and sorting stay as set in the constructor; only the filter is set again.
            UpdateFilter();

            if (refreshWindow)
            {
                Event.Browser.LiveriesLoaded();
            }
        }

        /// <summary>
        /// The lambda reads ShowReceived each time it runs, and assigning Filter makes the view
        /// evaluate every item again.
        /// </summary>
        private void UpdateFilter()
        {
            // Items are hidden without a description file, and received liveries are shown only
            // when ShowReceived is on.
            Liveries.Filter = item =>
            {
                LiveryManifest manifest = ((LiveryViewModel)item).Manifest;
                return manifest.HasDescriptionFile &&
                       (ShowReceived || manifest.IsManualInstall);
            };
        }

        private void UpdateGrouping()
        {
            if (GroupByModule)
            {
                // Clearing first keeps repeated calls, one per added livery, from stacking
                // duplicate group levels.
                Liveries.GroupDescriptions.Clear();
                Liveries.GroupDescriptions.Add(new PropertyGroupDescription("Module.Unit"));
            }
            else
            {
                Liveries.GroupDescriptions.Clear();
            }
        }

        /// <summary>
        /// Removes liveries whose unit equals the event's name, ignoring case, or whose path equals
        /// the full path, with case.
        /// </summary>
        private void OnLiveryDeleted(object sender, FileSystemEventArgs e)
        {
            App.Dispatch(() =>
            {
                List<LiveryViewModel> liveries = AllLiveries
                    .Where(l => l.Module.Unit.Equals(e.Name, StringComparison.InvariantCultureIgnoreCase) ||
                                (l.Manifest.Path?.Equals(e.FullPath, StringComparison.Ordinal) ?? false)).ToList();
                foreach (LiveryViewModel l in liveries)
                {
                    AllLiveries.Remove(l);
                }

                // Setting the filter again makes the view evaluate its items again after the
                // removals.
                UpdateFilter();
            });
        }

        /// <summary>
        /// Reads run on the watcher's thread, and only adding the livery is dispatched.
        /// </summary>
        private void OnLiveryCreated(object sender, FileSystemEventArgs e)
        {
            // Events for plain files are ignored.
            if (!Directory.Exists(e.FullPath)) return;

            // Unlike the full load, this search has no depth limit.
            List<string> manifests = Directory.EnumerateFiles(e.FullPath, "manifest.json", SearchOption.AllDirectories)
                .ToList();
            foreach (string manifestFile in manifests)
            {
                LiveryManifest? manifest = LiveryManifest.ReadFromFile(manifestFile, out LiverySource _);
                if (manifest is not null)
                {
                    // No description-file check here: such a livery is added, and the view filter
                    // hides it.
                    App.Dispatch(() => { AddOrUpdateLivery(manifest); });
                }
            }
        }

        private void Livery_OnInstalled(object? sender, LiveryManifest[] manifests)
        {
            foreach (LiveryManifest manifest in manifests)
            {
                // Logged once per manifest, before the add is queued.
                _logger.WithManifest(manifest).Information("User installed '{LiveryName}' ({Module})", manifest.Name,
                    manifest.Unit);
                App.Dispatch(() => AddOrUpdateLivery(manifest));
            }
        }

        private void Livery_OnReceived(object? sender, LiveryManifest manifest)
        {
            // Received liveries join the list too, but stay hidden while ShowReceived is off.
            App.Dispatch(() => AddOrUpdateLivery(manifest));
        }

        private void Browser_OnRefreshLiveryTags(object? sender, TagLiveries tagLiveries)
        {
            // Every livery in the list is rewritten, hidden ones included, with synchronous file
            // I/O on the UI thread.
            App.Dispatch(() =>
            {
                foreach (LiveryViewModel liveryViewModel in AllLiveries)
                {
                    string descriptionFilePath = Path.Combine(liveryViewModel.Manifest.Path!, "description.lua");
                    if (File.Exists(descriptionFilePath))
                    {
                        string description = File.ReadAllText(descriptionFilePath);
                        // Tagging follows the value sent with the event, not the saved setting
                        // used during load.
                        description = _descriptionFileModifier.AddOrRemoveBulletPrefix(description,
                            liveryViewModel.Manifest, tagLiveries);
                        File.WriteAllText(descriptionFilePath, description);
                    }
                }
            });
        }
    }
}
