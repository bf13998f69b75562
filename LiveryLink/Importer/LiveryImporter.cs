/*
 * Scans the configured liveries folder for description.lua files and writes a manifest for each
 * qualifying livery folder that lacks one. A folder with a .dcslm.json file gets its manifest from
 * that file, and any other qualifying folder is saved as a local manual install. DCSLM imports get
 * a thumbnail and a hashed version and are saved with images, while manual installs are saved
 * without images. Each saved folder adds to a running count, which picks the closing notice and is
 * returned.
 */
using LiveryLink.Browser;
using LiveryLink.Common;
using LiveryLink.Common.Config;
using LiveryLink.Common.Hashing;
using LiveryLink.Core;
using static LiveryLink.Core.Event;
using LiveryLink.Core.Logging;
using LiveryLink.Importer.DcsLm;
using LiveryLink.Logging;
using LiveryLink.Network;
using System.IO;
using System.Text.Json;

namespace LiveryLink.Importer;

/// <summary>
/// Imports liveries found in the simulator's liveries folder that do not yet have a manifest.json.
/// DCSLM metadata is used when present.
/// </summary>
public class LiveryImporter(
    ISettings<AppSettings> settings,
    Version appVersion,
    ThumbnailDownloader thumbnailDownloader,
    StringHasher stringHasher,
    Serilog.ILogger logger) : ILiveryImporter
{
    /// <summary>
    /// Depth 2 reaches the root plus two levels below it, so a file at
    /// root/unit/livery/description.lua is found but anything deeper is not. Unreadable folders are
    /// skipped instead of throwing.
    /// </summary>
    private readonly EnumerationOptions _enumerationOptions = new()
    {
        RecurseSubdirectories = true,
        MaxRecursionDepth = 2,
        IgnoreInaccessible = true
    };

    public async Task<int> Import()
    {
        // A missing or unset folder imports nothing and shows no notice.
        if (!Path.Exists(settings.Instance.DcsLiveriesFolder))
            return 0;

        logger.Debug("Searching for liveries to import...");

        // The enumeration is lazy, so the folder tree is walked as the loop advances.
        var descriptorFiles = Directory.EnumerateFiles(settings.Instance.DcsLiveriesFolder, "description.lua", _enumerationOptions);

        var count = 0;
        foreach (var descriptorFile in descriptorFiles)
        {
            var liveryDirectory = Path.GetDirectoryName(descriptorFile);
            // A folder counts as a livery only if it has .dds textures. A manifest.json means it
            // is already managed and is skipped.
            if (Directory.Exists(liveryDirectory)
                && !File.Exists(Path.Combine(liveryDirectory, "manifest.json"))
                && Directory.EnumerateFiles(liveryDirectory, "*.dds").Any())
            {
                // The unit and name both come from the folder path, not from the files inside it.
                var (unit, name) = liveryDirectory.GetLiveryDetailsFromPath();
                // Cockpit liveries are never imported.
                if (unit.Contains("Cockpit", StringComparison.OrdinalIgnoreCase))
                    continue;

                var manifestFile = Path.Combine(liveryDirectory, ".dcslm.json");
                if (File.Exists(manifestFile))
                {
                    var contents = File.ReadAllText(manifestFile);
                    DcsLmManifest? dcsLmManifest = null;
                    try
                    {
                        // A parse error is logged as a warning and leaves the result null, so the
                        // folder falls through to the skip below.
                        dcsLmManifest = JsonSerializer.Deserialize<DcsLmManifest>(contents, JsonConfig.HumanReadable);
                    }
                    catch (JsonException e)
                    {
                        logger.Warning(e, "Could not read {ManifestFile}", manifestFile);
                    }

                    // A DCSLM file that parses to null or cannot be read is skipped and is not
                    // treated as a manual install.
                    if(dcsLmManifest is {} parsed)
                    {
                        var manifest = parsed.ToManifest();
                        manifest.Path = liveryDirectory;
                        manifest.Unit = unit;

                        // This is awaited before the save, and the save is the step that passes
                        // includeImages: true.
                        await thumbnailDownloader.GetThumbnail(manifest);

                        // The same download link always hashes to the same version. Without a
                        // link, Version stays as the conversion left it.
                        if (manifest.DownloadUrl is not null)
                            manifest.Version = stringHasher.Hash(manifest.DownloadUrl);

                        logger.WithManifest(manifest)
                            .WithDcsLmManifest(parsed)
                            .Debug("Imported {LiveryName} ({LiverySource}) from DCSLM", manifest.Name, manifest.Source);
                        // The count is raised before the save. A save that throws ends Import, and
                        // no notice is shown.
                        count++;
                        await manifest.Save(appVersion, forceAppVersion: true, includeImages: true);
                    }
                    // This continue is what keeps any folder that has a .dcslm.json file from ever
                    // becoming a manual install.
                    continue;
                }
                
                // A manual install carries only folder-derived details, with no author, version or
                // images.
                var manualInstall = new LiveryManifest
                {
                    Source = LiverySource.Local,
                    Name = name,
                    IsManualInstall = true,
                    Path = liveryDirectory,
                    Unit = unit
                };

                logger.WithManifest(manualInstall).Debug("Imported {LiveryName} ({LiverySource})", manualInstall.Name, manualInstall.Source);
                count++;
                await manualInstall.Save(appVersion, forceAppVersion: true, includeImages: false);
            }
        }

        if (count == 0)
        {
            logger.Debug("No liveries were imported");
            Notify.Info("There were no importable liveries found!");
        }
        else
        {
            logger.Information("Imported {ImportedCount} liveries", count);
            // A count of 1 gives "1 livery!" and a count of 3 gives "3 liveries!".
            if (count == 1)
            {
                Notify.Success($"Livery Link has imported {count} livery!");
            }
            else
            {
                Notify.Success($"Livery Link has imported {count} liveries!");
            }
        }
        return count;
    }
}
