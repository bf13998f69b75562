/*
 * Picks the extractor for an archive by file extension and links it back to this provider so
 * nested archives can be opened the same way.
 */
using LiveryLink.Common;
using LiveryLink.Common.Exceptions;
using System.Collections.Generic;
using System.IO;

namespace LiveryLink.Core.Installer.Extraction;

public class LiveryExtractorProvider
{
    private readonly Dictionary<string, Func<ILiveryExtractor>> _factories;

    public LiveryExtractorProvider(IEnumerable<ILiveryExtractor> extractors)
    {
        // Extensions match case-insensitively; each factory returns the first injected extractor
        // of exactly that type, so repeated calls return the same instance, and First throws if
        // none was injected.
        _factories = new Dictionary<string, Func<ILiveryExtractor>>(StringComparer.OrdinalIgnoreCase)
        {
            [".zip"] = () => extractors.First(x => x.GetType() == typeof(LiveryExtractorZip)),
            [".rar"] = () => extractors.First(x => x.GetType() == typeof(LiveryExtractorRar)),
            [".7z"] = () => extractors.First(x => x.GetType() == typeof(LiveryExtractor7Zip))
        };
    }

    public ILiveryExtractor Create(string filename, INotifierProgress? progress)
    {
        var extension = Path.GetExtension(filename);
        // A name with no extension gives an empty string here and is rejected like any unknown
        // one.
        if (!_factories.TryGetValue(extension, out var factory))
            throw new InvalidLiveryException($"Livery Link cannot open {extension} archives!");

        var liveryExtractor = factory();
        // Setting these on a reused instance replaces what an earlier Create set.
        liveryExtractor.Progress = progress;
        liveryExtractor.LiveryExtractorProvider = this;

        return liveryExtractor;
    }
}
