/*
 * Reads a zip livery archive, or an already opened archive stream, into Livery objects that hold
 * file contents in memory. GetLiveriesFromArchive sets progress text and runs the work on the
 * thread pool. GetLiveriesFromZipArchive creates one livery per description file, then assigns
 * each description, texture and archive entry to a livery by path prefix. When reading a file from
 * disk, it buffers nested archives for GetNestedLiveries, converts sizes to megabytes and throws
 * if no livery was found. A passed-in stream is disposed when the read finishes.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using LiveryLink.Common.Exceptions;
using LiveryLink.Core.Exceptions;
using LiveryLink.Core.Tracing;
using LiveryLink.Common.Config;

namespace LiveryLink.Core.Installer.Extraction;

public class LiveryExtractorZip : LiveryExtractorBase, ILiveryExtractor, IDisposable
{
    /// <summary>
    /// Zip entry names use forward slashes as separators, so paths are split and matched on this
    /// character.
    /// </summary>
    private const char Delimiter = '/';

    private readonly IDescriptionFileModifier _descriptionFileModifier;
    private readonly ILiveryTracer _trace;

    public ISettings<AppSettings> Settings { get; }
    
    public LiveryExtractorZip(ISettings<AppSettings> settings, IDescriptionFileModifier descriptionFileModifier, ILiveryTracer trace)
    {
        Settings = settings;
        _descriptionFileModifier = descriptionFileModifier;
        _trace = trace;
    }
    
    public async Task<IEnumerable<Livery>> GetLiveriesFromArchive(string filename, LiveryManifest manifest, Stream? stream = null)
    {
        try
        {
            if (Progress is not null)
            { 
                Progress.Title = manifest.Name;
                Progress.Message = "Extracting...";
            }
            // Task.Run runs the async extraction on the thread pool, and awaiting it unwraps the
            // inner task's result.
            return await Task.Run(() => GetLiveriesFromZipArchive(filename, manifest, stream));
        }
        catch (Exception e)
        {
            // The exception's Data is tagged with the manifest before rethrow, so handlers can
            // tell which livery failed.
            e.Data.GetOrAdd("manifest", manifest);
            throw;
        }
    }

    private async Task<IEnumerable<Livery>> GetLiveriesFromZipArchive(string filename, LiveryManifest manifest, Stream? stream)
    {
        try
        {
            using ZipArchive archive = stream is not null
                ? new ZipArchive(stream)
                : ZipFile.OpenRead(filename);
                

            // Each description file found in the archive defines one livery with its own copy of
            // the manifest, so per-livery size and parts don't write into the shared one; the file
            // count becomes the manifest's livery count, carried on each copy, before nested
            // archives add more.
            var descriptionFiles = archive.Entries.Where(e => e.FullName.IsDescriptionFile()).ToList();
            manifest.LiveryCount = descriptionFiles.Count;
            var liveries = descriptionFiles.Select(e => new Livery(e.FullName, Delimiter, filename, manifest with { })).ToList();

            var filesBeingSavedToMemory = archive.Entries.Where(e => e.FullName.IsDescriptionFile() || e.FullName.IsValidTextureFile() || e.FullName.IsArchiveFile()).ToList();
            int progressAmountTotal = filesBeingSavedToMemory.Count;
            int progressAmountCompleted = 0;
            var root = Delimiter.ToString();
            
            List<(string FileName, Stream Data)> extractedArchives = new();
                            
            foreach (var file in filesBeingSavedToMemory)
            {
                Livery? livery;

                // Only a read from a file on disk collects nested archives. In a nested stream
                // read, archive entries take the else branch and are stored like any other file
                // that matches a livery.
                if (stream is null && file.FullName.IsArchiveFile())
                {
                    if (!Settings.Instance.ExtractNestedArchives)
                        continue;

                    // The nested archive is copied to memory and rewound so it can be read after
                    // this archive closes.
                    var memory = new MemoryStream();
                    await using (var extractFile = file.Open())
                    {
                        await extractFile.CopyToAsync(memory);
                    }
                    memory.Position = 0;
                    extractedArchives.Add((file.FullName, memory));
                }
                else
                {
                    // An entry with no '/' belongs to the livery whose ArchivePath is the root
                    // "/". Any other entry goes to the first livery whose ArchivePath is a prefix
                    // of its name, so description-file order decides when prefixes overlap.
                    livery = !file.FullName.Contains(Delimiter) ? 
                                liveries.FirstOrDefault(l => l.ArchivePath == root) : 
                                liveries.FirstOrDefault(l => file.FullName.StartsWith(l.ArchivePath));
                    
                    if (livery is not null)
                    {
                        _trace.ExtractStarted(livery, filename);

                        await using var fileContentMemory = new MemoryStream();
                        await using (var fileStream = file.Open())
                        {
                            await fileStream.CopyToAsync(fileContentMemory);
                        }

                        var fileContent = fileContentMemory.ToArray();

                        // Every stored entry adds its byte length here, including PDFs, which are
                        // counted before they are skipped below.
                        livery.Manifest.SizeOnDisk += (uint) fileContent.Length;

                        string[] split = file.FullName.Split(Delimiter);
                        if (split.Length > 1)
                        {
                            // The folder is the entry's parent directory, e.g.
                            // "A/B/description.lua" gives "B"; each file sets it again, so the
                            // last file wins.
                            livery.Folder = split[^2];
                        }

                        if (file.FullName.IsPdfFile())
                            continue;

                        if (file.FullName.IsDescriptionFile())
                        {
                            livery.Manifest.HasDescriptionFile = true;
                            livery.Manifest.Parts = _descriptionFileModifier.GetTexturePartsFromDescription(fileContent);
                        }


                        // A later entry with the same file name replaces the earlier contents.
                        if (!livery.Files.TryAdd(split[^1], fileContent))
                        {
                            livery.Files[split[^1]] = fileContent;
                        }

                        if (manifest.IsManualInstall)
                        {
                            // The count rises only for entries that matched a livery and were not
                            // PDFs.
                            TriggerProgressChanged(manifest, ++progressAmountCompleted, progressAmountTotal);
                        }
                    }
                }
            }

            // Nested liveries are added after LiveryCount was set, so that count covers only this
            // archive's description files.
            if (extractedArchives.Count > 0)
            {
                liveries.AddRange(await GetNestedLiveries(extractedArchives, manifest));
            }
            
            foreach (var l in liveries)
            {
                // Integer division by a megabyte truncates, so a livery under 1 MB reports 0. A
                // nested read leaves sizes in bytes, since the top-level archive divides its nested
                // liveries with its own.
                if (stream is null) l.Manifest.SizeOnDisk /= Megabytes;
                // Each livery overwrites the shared manifest's Module, so the last livery's value
                // remains.
                manifest.Module = l.Manifest.Module;
                _trace.ExtractEnded(l);
            }

            if (stream is null && liveries.Count == 0)
            {
                var archivesCount = archive.Entries.Count(e => e.FullName.IsArchiveFile());
                // The flag is true when nested extraction is off and the archive contains archive
                // files, so the error can say the liveries may be inside them.
                throw new InvalidLiveryException(!Settings.Instance.ExtractNestedArchives && archivesCount > 0);
            }

            return liveries.AsEnumerable();
        }
        finally
        {
            if (stream is not null)
            {
                // The stream passed in is owned here and disposed after the read, whether it
                // succeeds or fails.
                await stream.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// Disposal has nothing to release.
    /// </summary>
    public void Dispose() { }
}
