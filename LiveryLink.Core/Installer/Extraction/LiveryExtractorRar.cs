/*
 * Reads a RAR archive, from a file path or a given stream, and builds one livery for each
 * description file inside. GetLiveriesFromArchive sets the progress text and turns SharpCompress
 * errors into InvalidLiveryException. GetLiveriesFromRarArchive does the reading: it sends each
 * description, texture or PDF entry to the livery whose path prefixes its key, and buffers the
 * bytes into that livery. When reading from a path, inner archives are buffered in memory and
 * handed to GetNestedLiveries. Sizes become megabytes only in that top-level call, and a given
 * stream is disposed once reading ends.
 */
using System.Buffers;
using LiveryLink.Common;
using LiveryLink.Common.Config;
using LiveryLink.Common.Exceptions;
using LiveryLink.Core.Tracing;
using Sentry;
using SharpCompress.Archives.Rar;
using SharpCompress.Common;

#pragma warning disable MA0040

namespace LiveryLink.Core.Installer.Extraction;

public class LiveryExtractorRar(
    ISettings<AppSettings> settings,
    IDescriptionFileModifier descriptionFileModifier,
    ILiveryTracer trace) : LiveryExtractorBase, ILiveryExtractor {
    /// <summary>
    /// Entry keys are split and matched on backslashes.
    /// </summary>
    private const char Delimiter = '\\';
    public ISettings<AppSettings> Settings { get; } = settings;

    public async Task<IEnumerable<Livery>> GetLiveriesFromArchive(string filename, LiveryManifest manifest,
        Stream? stream = null) {
        try {
            if (Progress != null) {
                Progress.Title = manifest.Name;
                Progress.Message = "Extracting...";
            }

            return await GetLiveriesFromRarArchive(filename, manifest, stream);
        }
        catch (InvalidFormatException e) {
            // A message containing "multi" marks a single part of a multi-part set, which gets its
            // own explanation.
            throw e.Message.Contains("multi", StringComparison.OrdinalIgnoreCase)
                ? new InvalidLiveryException("Cannot install from multi-part archives, " + Path.GetFileName(filename) +
                                             " is only one part", e)
                : new InvalidLiveryException("There was a problem extracting files from " + Path.GetFileName(filename),
                    e);
        }
        catch (InvalidOperationException ex) {
            SentrySdk.CaptureException(ex);
            throw new InvalidLiveryException(
                "There was an unknown problem extracting this RAR archive, possibly an encrypted archive or RAR5 format. Try RAR4 and ensure the archive is not encrypted.",
                ex);
        }
        catch (Exception e) {
            // Other exceptions get the manifest attached and are rethrown unchanged, which keeps
            // their stack trace.
            e.Data.GetOrAdd("manifest", manifest);
            throw;
        }
    }

    public async Task<IEnumerable<Livery>> GetLiveriesFromRarArchive(string filename, LiveryManifest manifest,
        Stream? stream) {
        try {
            using var archive = stream == null
                ? RarArchive.Open(filename)
                : RarArchive.Open(stream);

            // Each livery gets its own copy of the manifest, carrying the livery count, so size and
            // parts stay per livery.
            var descriptionFiles = archive.Entries
                .Where(e => e.Key != null && e.Key.IsDescriptionFile())
                .ToList();

            manifest.LiveryCount = descriptionFiles.Count;
            var liveries = descriptionFiles.Select(e => new Livery(e.Key!, Delimiter, filename, manifest with { })).ToList();

            // In a solid archive each entry's data depends on the entries before it, so every
            // entry is walked in order rather than just the wanted ones.
            var files = archive.IsSolid
                ? archive.Entries.ToList()
                : archive.Entries.Where(e =>
                    e.Key != null && (e.Key.IsDescriptionFile() || e.Key.IsValidTextureFile() ||
                                      e.Key.IsArchiveFile())).ToList();

            var total = files.Count;
            var current = 0;

            var root = Delimiter.ToString();

            var nestedFiles = new List<(string FileName, Stream FileStream)>();

            foreach (var file in files) {
                if (file?.Key == null) continue;

                if (archive.IsSolid && !(file.Key.IsDescriptionFile() || file.Key.IsValidTextureFile() ||
                                         file.Key.IsArchiveFile())) {
                    // The unwanted entry is read to the end and thrown away only so decompression
                    // moves past it.
                    var t = new MemoryStream();
                    await using (var s = file.OpenEntryStream()) await s.CopyToAsync(t);
                    await t.DisposeAsync();
                    continue;
                }

                // Inner archives are collected only when reading from a path, so nesting is
                // followed one level deep.
                if (stream == null && file.Key.IsArchiveFile()) {
                    if (!Settings.Instance.ExtractNestedArchives) continue;

                    var m = new MemoryStream();
                    await using (var s = file.OpenEntryStream()) await s.CopyToAsync(m);
                    m.Position = 0;
                    nestedFiles.Add((file.Key, m));
                    continue;
                }

                // A key with no backslash sits at the archive root and goes to the livery at the
                // root path. Otherwise the first livery whose ArchivePath prefixes the key takes
                // it, so list order decides overlaps.
                var livery = !file.Key.Contains(Delimiter)
                    ? liveries.FirstOrDefault(l => l.ArchivePath == root)
                    : liveries.FirstOrDefault(l => file.Key.StartsWith(l.ArchivePath));

                if (livery == null) continue;

                await using var ms = new MemoryStream();

                await using (var s = file.OpenEntryStream()) await s.CopyToAsync(ms);
                var buffer = ms.ToArray();
                // The size is kept in bytes here and divided into megabytes after all entries are
                // read.
                livery.Manifest.SizeOnDisk += (uint)buffer.Length;

                var split = file.Key.Split(Delimiter);

                // Folder becomes the parent directory name, e.g. "A\B\tex.dds" gives "B".
                if (split.Length > 1)
                    livery.Folder = split[^2];
                // A PDF counts toward the size but is not stored or reported as progress.
                if (!file.Key.IsPdfFile()) {
                    if (file.Key.IsDescriptionFile()) {
                        livery.Manifest.HasDescriptionFile = true;
                        livery.Manifest.Parts = descriptionFileModifier.GetTexturePartsFromDescription(buffer);
                        // The shared manifest takes its unit from the first description file that
                        // has one.
                        if (string.IsNullOrWhiteSpace(manifest.Unit)) manifest.Unit = livery.Manifest.Unit;
                    }

                    // Files are keyed by bare file name, so a later entry with the same name in a
                    // subfolder replaces the earlier one.
                    if (!livery.Files.TryAdd(split[^1], buffer)) livery.Files[split[^1]] = buffer;

                    if (manifest.IsManualInstall)
                        TriggerProgressChanged(manifest, ++current, total);
                }
            }

            if (nestedFiles.Count > 0) {
                var nestedLiveries = await GetNestedLiveries(nestedFiles, manifest);
                liveries.AddRange(nestedLiveries);
            }

            foreach (var n in liveries) {
                // Sizes accumulate in bytes, then become whole megabytes by integer division, e.g.
                // 5,767,168 bytes gives 5. A nested read leaves them in bytes, since the top-level
                // archive divides its nested liveries with its own.
                if (stream == null) n.Manifest.SizeOnDisk /= Megabytes;
                // The shared manifest ends up with the module of the last livery in the list.
                manifest.Module = n.Manifest.Module;
            }

            // The flag tells whether inner archives were present but skipped because nested
            // extraction is turned off.
            if (stream == null && liveries.Count == 0) {
                var nestedCount = archive.Entries.Count(e => e.Key != null && e.Key.IsArchiveFile());
                throw new InvalidLiveryException(!Settings.Instance.ExtractNestedArchives && nestedCount > 0);
            }

            return liveries.AsEnumerable();
        }
        finally {
            // A given stream is owned here and disposed even when reading fails.
            if (stream != null)
                await stream.DisposeAsync();
        }
    }

    /// <summary>
    /// Each call opens and disposes its own archive, so there is nothing to release.
    /// </summary>
    public void Dispose() {
    }
}
