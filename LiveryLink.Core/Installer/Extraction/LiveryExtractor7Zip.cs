/*
 * Reads an archive into liveries held in memory, grouping its files by the folder each sits in and
 * returning only groups that contain a description file. GetLiveriesFromArchive runs the read on
 * the thread pool and turns format errors into InvalidLiveryException, while
 * GetLiveriesFrom7zArchive does the work. Nested archives are buffered during the pass and read
 * afterwards through the base class, which asks the provider for an extractor and passes it the
 * buffered stream. For this class a passed stream marks the call as nested, so nesting goes only
 * one level deep and the no-description check is skipped.
 */
using LiveryLink.Common.Config;
using LiveryLink.Common.Exceptions;
using LiveryLink.Core.Tracing;
using SharpCompress.Archives;
using SharpCompress.Archives.SevenZip;
using SharpCompress.Common;
using SharpCompress.Compressors.LZMA;
using SharpCompress.Readers;
using SharpCompress.Writers;
using System.IO;

namespace LiveryLink.Core.Installer.Extraction;

public class LiveryExtractor7Zip : LiveryExtractorBase, ILiveryExtractor, IDisposable
{
    const char Delimiter = '/';

    private readonly IDescriptionFileModifier _descriptionFileModifier;
    private readonly ILiveryTracer _trace;

    public ISettings<AppSettings> Settings { get; }

    public LiveryExtractor7Zip(ISettings<AppSettings> settings, IDescriptionFileModifier descriptionFileModifier, ILiveryTracer trace)
    {
        Settings = settings;
        _descriptionFileModifier = descriptionFileModifier;
        _trace = trace;
    }

    public async Task<IEnumerable<Livery>> GetLiveriesFromArchive(string filename, LiveryManifest manifest, Stream? stream = null)
    {
        try
        {
            if (Progress != null)
            {
                Progress.Title = manifest.Name;
                Progress.Message = "Extracting...";
            }
            // Exceptions from the worker surface at this await, so the catch blocks below see
            // them.
            return await Task.Run(() => GetLiveriesFrom7zArchive(filename, manifest, stream));
        }
        catch (SharpCompress.Common.InvalidFormatException ife)
        {
            // The library's message text is the only signal used to tell a split archive apart
            // from other format errors.
            if (ife.Message.Contains("multi", StringComparison.OrdinalIgnoreCase))
                throw new InvalidLiveryException($"Cannot install from multi-part archives, {Path.GetFileName(filename)} is only one part", ife);
            else
                throw new InvalidLiveryException($"There was a problem extracting files from {Path.GetFileName(filename)}", ife);
        }
        catch (Exception ex)
        {
            // Other failures, including an InvalidLiveryException raised inside the read, are
            // rethrown unchanged with the manifest stored in their Data under "manifest".
            ex.Data.GetOrAdd("manifest", manifest);
            throw;
        }
    }

    public async Task<IEnumerable<Livery>> GetLiveriesFrom7zArchive(string filename, LiveryManifest manifest, Stream? stream)
    {
        IArchive? archive = null;
        FileStream? fileStream = null;
        try
        {
            if (stream == null)
            {
                fileStream = File.OpenRead(filename);
                // ArchiveFactory detects the format from the content, so this path is not limited
                // to 7z.
                archive = ArchiveFactory.Open(fileStream);
            }
            else
            {
                archive = ArchiveFactory.Open(stream);
            }

            if (archive == null)
                return Array.Empty<Livery>();

            var reader = archive.ExtractAllEntries();

            var liveries = new List<Livery>();

            // Only description and texture entries count toward the progress total.
            var totalFileCount = archive.Entries.Count(e => e.Key != null && (e.Key.IsDescriptionFile() || e.Key.IsValidTextureFile()));
            var count = 0;

            var nestedArchives = new List<(string, Stream)>();

            while (reader.MoveToNextEntry())
            {
                if (!reader.Entry.IsDirectory)
                {
                    var entryKey = reader.Entry.Key;

                    if (entryKey == null || entryKey.IsPdfFile())
                        continue;

                    // Archives found inside a nested stream are not treated as archives here, and
                    // with ExtractNestedArchives off they are skipped without being read.
                    if (stream == null && entryKey.IsArchiveFile())
                    {
                        if (Settings.Instance.ExtractNestedArchives)
                        {
                            // Don't extract now, do it at the end
                            var nestedStream = new MemoryStream();
                            await using var nestedSource = reader.OpenEntryStream();
                            await nestedSource.CopyToAsync(nestedStream);
                            // Rewound so the nested read later starts from the first byte.
                            nestedStream.Position = 0;
                            nestedArchives.Add((entryKey, nestedStream));
                        }
                    }
                    else
                    {
                        await using var source = reader.OpenEntryStream();
                        await using var memoryStream = new MemoryStream();

                        await source.CopyToAsync(memoryStream);

                        var data = memoryStream.ToArray();

                        var nameParts = entryKey.Split(Delimiter);

                        // The entry's folder path plus a trailing delimiter is looked up among
                        // existing liveries, e.g. Jet/Eagle/tex.dds looks for Jet/Eagle/, and a
                        // file at the root looks for /.
                        var livery = liveries.Find(l => l.ArchivePath == $"{string.Join(Delimiter, nameParts[..^1])}{Delimiter}");
                        if (livery == null)
                        {
                            // The with expression gives each livery its own manifest copy, sized
                            // by this first file; later files that join the livery add to that
                            // copy.
                            livery = new Livery(entryKey, Delimiter, filename, manifest with { SizeOnDisk = (uint)data.Length });
                            liveries.Add(livery);
                            _trace.ExtractStarted(livery, filename);
                        }
                        else
                        {
                            livery.Manifest.SizeOnDisk += (uint)data.Length;
                            _trace.ExtractEnded(livery);
                        }

                        if (nameParts.Length > 1)
                            livery.Folder = nameParts[^2];

                        if (entryKey.IsDescriptionFile())
                        {
                            livery.Manifest.HasDescriptionFile = true;
                            livery.Manifest.Parts = _descriptionFileModifier.GetTexturePartsFromDescription(data);
                            // Fills the shared manifest's Unit from this livery's copy only while
                            // it is blank.
                            if (string.IsNullOrWhiteSpace(manifest.Unit))
                                manifest.Unit = livery.Manifest.Unit;
                        }

                        // A repeated file name within one livery overwrites the earlier bytes.
                        if (!livery.Files.TryAdd(nameParts[^1], data))
                            livery.Files[nameParts[^1]] = data;

                        if (manifest.IsManualInstall)
                        {
                            ++count;
                            TriggerProgressChanged(manifest, count, totalFileCount);
                        }
                    }
                }
            }

            // Get any livery information from nested archives
            if (nestedArchives.Count > 0)
            {
                liveries.AddRange(await GetNestedLiveries(nestedArchives, manifest));
            }

            foreach (var lm in liveries.Select(l => l.Manifest))
            {
                // Each pass overwrites the shared manifest's Module, so it ends with the last
                // livery's value, nested ones included.
                manifest.Module = lm.Module;
                // The byte total is converted to whole megabytes by integer division, e.g.
                // 3,500,000 bytes becomes 3. A nested read leaves it in bytes, since the top-level
                // archive divides its nested liveries with its own.
                if (stream == null) lm.SizeOnDisk /= Megabytes;
                // The count includes liveries without a description file, which are dropped from
                // the result below.
                lm.LiveryCount = liveries.Count;
            }

            if (stream == null)
            {
                if (liveries.Count == 0 || !liveries.Any(l => l.Manifest.HasDescriptionFile))
                {
                    var nestedArchiveCount = archive.Entries.Count(e => e.Key?.IsArchiveFile() == true);
                    // The flag tells the exception whether nested archives were present but
                    // skipped because ExtractNestedArchives is off.
                    throw new InvalidLiveryException(!Settings.Instance.ExtractNestedArchives && nestedArchiveCount > 0);
                }
            }

            // If we return all livery records, then the number of liveries is miscounted downstream
            return liveries.Where(l => l.Manifest.HasDescriptionFile).AsEnumerable();
        }
        finally
        {
            // The method owns a passed stream and disposes it, which also releases the buffers
            // made for nested archives.
            if (stream != null)
                await stream.DisposeAsync();
            if (fileStream != null)
                await fileStream.DisposeAsync();
            archive?.Dispose();
        }
    }

    /// <summary>
    /// No instance resources are held; each archive and stream is released in the finally block of
    /// the read.
    /// </summary>
    public void Dispose()
    {
    }
}
