/*
 * Installs a downloaded livery into one or more unit folders under a root path and returns one
 * saved manifest per folder. For each folder name it copies the livery's manifest with that unit,
 * module and install path. It then writes every livery file, rewriting description files for that
 * manifest, and saves the manifest with its images. Each file path is checked to stay inside its
 * target folder before writing. Progress is reported as a running percentage across all folders
 * and files. Any exception is sent to Sentry with the manifest and then rethrown.
 */
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using LiveryLink;
using LiveryLink.Common;
using LiveryLink.Common.Config;
using LiveryLink.Core.Installer.Extraction;
using LiveryLink.Core.Logging;
using LiveryLink.Core.Tracing;
using LiveryLink.Network;
using Sentry;
using Serilog;

namespace LiveryLink.Core.Installer;

public class LiveryInstaller : ILiveryInstaller
{
    /// <summary>
    /// Windows API import for creating symbolic links; the result is marshalled as a one-byte
    /// boolean, and SetLastError lets the caller read the Win32 error after a false result.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.I1)]
    public static extern bool CreateSymbolicLink(string lpSymlinkFileName, string lpTargetFileName, int dwFlags);

    private readonly Version _appVersion;
    private readonly IDescriptionFileModifier _descriptionFileModifier;
    private readonly ILiveryTracer _trace;
    private readonly ILogger _logger;

    public ISettings<AppSettings> Settings { get; }

    public LiveryInstaller(ISettings<AppSettings> settings, Version appVersion, IDescriptionFileModifier descriptionFileModifier, ILiveryTracer tracer, ILogger logger)
    {
        Settings = settings;
        _appVersion = appVersion;
        _descriptionFileModifier = descriptionFileModifier;
        _trace = tracer;
        _logger = logger;
    }

    /// <summary>
    /// Files are written in the order the folders are given, so a failure partway leaves the
    /// earlier folders and files already on disk.
    /// </summary>
    public async Task<IEnumerable<LiveryManifest>> InstallAsync(Livery livery, string rootInstallPath, INotifierProgress? progress = null, params string[] folderNames)
    {
        try
        {
            if (progress is not null)
            {
                progress.Title = livery.Manifest.Name;
                progress.Message = "Installing...";
            }
            var manifests = new List<LiveryManifest>();
            livery.Manifest.DateInstalled = DateOnly.FromDateTime(DateTimeProvider.LocalNow);
            var thumbnail = livery.Manifest.Thumbnail;
            // With no folder names given, the first unit of the livery's module is used as the
            // only target.
            if (folderNames.Length == 0)
            {
                folderNames = [livery.Manifest.Module.Units[0]];
            }
            // The total counts every file once per folder, e.g. 4 files into 3 folders gives 12
            // progress steps.
            int fileCount = livery.Files.Count * folderNames.Length;
            int i = 0;

            foreach (var folderName in folderNames)
            {
                if (folderName is null)
                {
                    continue;
                }

                var installPath = Path.Combine(rootInstallPath, folderName, livery.Folder);
                // The result is discarded; the call only throws if the livery's own folder name
                // resolves outside the unit folder.
                _ = GetPathWithin(Path.Combine(rootInstallPath, folderName), livery.Folder);
                // The `with` copy keeps the shared livery manifest unchanged, so each folder gets
                // its own unit, module and path.
                var thisManifest = livery.Manifest with
                {
                    Unit = folderName,
                    Module = ModuleDefinition.ByUnitName(folderName),
                    Path = installPath,
                };

                if ((thisManifest.Source == LiverySource.UserFiles || thisManifest.Source == LiverySource.GoogleDrive)
                    && string.IsNullOrWhiteSpace(thisManifest.IdString))
                {
                    _logger.WithManifest(thisManifest).Warning("Missing IdString in {Method}", nameof(InstallAsync));
                }

                _trace.InstallStarted(thisManifest);
                Directory.CreateDirectory(installPath);
                foreach (var file in livery.Files)
                {
                    // Description files are rewritten per manifest because their content depends
                    // on the target unit; other files are written byte for byte.
                    var content = file.Key.IsDescriptionFile()
                        ? _descriptionFileModifier.GetModifiedDescriptionFileBytes(file.Value, thisManifest)
                        : file.Value;
                    await File.WriteAllBytesAsync(GetPathWithin(installPath, file.Key), content);
                    TriggerProgressChanged(++i, fileCount, progress);
                }

                // Saving after all files are written means a manifest exists only for folders
                // whose files were all written.
                await thisManifest.Save(_appVersion, includeImages: true);

                manifests.Add(thisManifest);
                _trace.InstallEnded();
            }

            return manifests;
        }
        catch (Exception ex)
        {
            // The exception is recorded with the incoming manifest attached and then rethrown
            // unchanged to the caller.
            SentrySdk.CaptureException(ex, scope =>
            {
                scope.SetExtra("manifest", livery.Manifest);
            });
            throw;
        }
    }

    /// <summary>
    /// Resolves `relativePath` against `basePath` and throws InvalidDataException if the result
    /// leaves the base, e.g. "..\\other" under "C:\\liveries\\f18" resolves to
    /// "C:\\liveries\\other" and is rejected.
    /// </summary>
    private static string GetPathWithin(string basePath, string relativePath)
    {
        var fullBase = Path.GetFullPath(basePath);
        // The trailing separator stops a sibling such as "C:\\liveries\\f18x" from passing the
        // prefix test against "C:\\liveries\\f18".
        if (!Path.EndsInDirectorySeparator(fullBase))
        {
            fullBase += Path.DirectorySeparatorChar;
        }
        var fullPath = Path.GetFullPath(Path.Combine(fullBase, relativePath));
        if (!fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException($"The path '{relativePath}' is outside the livery folder.");
        }
        return fullPath;
    }

    protected void TriggerProgressChanged(int count, int total, INotifierProgress? progress)
    {
        if (progress is null)
        {
            return;
        }
        // The value is a percentage, e.g. step 3 of 12 gives 25.
        progress.Value = (float)count / total * 100;
    }
}
