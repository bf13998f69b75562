/*
 * Shared base for archive extractors, giving them progress reporting, the megabyte divisor and a
 * way to read archives nested inside another through the provider.
 */
using LiveryLink.Common;
using System.IO;
using System.Net.Http.Headers;

namespace LiveryLink.Core.Installer.Extraction;

public abstract class LiveryExtractorBase
{
    protected const int Megabytes = 1024 * 1024;
        
    public LiveryExtractorProvider? LiveryExtractorProvider { get; set; }
    public INotifierProgress? Progress { protected get; set; }

    protected float GetProgressPercentage(int count, int total)
    {
        return ((float)count / total) * 100;
    }

    protected void TriggerProgressChanged(LiveryManifest manifest, int count, int total)
    {
        if (Progress == null)
            return;

        // Three of twelve files gives 25; the division is in float, so a total of zero yields NaN
        // or infinity rather than an exception.
        Progress.Value = (((float)count / total) * 100);
    }

    protected async Task<IEnumerable<Livery>> GetNestedLiveries(IEnumerable<(string, Stream)> archives, LiveryManifest manifest)
    {
        // Without a provider the nested archives are not read and contribute no liveries.
        if (LiveryExtractorProvider == null)
            return Array.Empty<Livery>();

        var liveries = new List<Livery>();
        foreach (var (filename, stream) in archives)
        {
            // Each nested archive is routed by its own extension and passed its buffered stream,
            // sharing this extractor's progress.
            var extractor = LiveryExtractorProvider.Create(filename, Progress);
            liveries.AddRange(await extractor.GetLiveriesFromArchive(filename, manifest, stream));
        }

        return liveries;
    }

}
