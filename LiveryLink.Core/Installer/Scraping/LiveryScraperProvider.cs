/*
 * Chooses a scraper for a download URL or a livery source from those registered in the service
 * container, falling back to NullScraper when none fits.
 */
using LiveryLink.Common;
using LiveryLink.Common.Exceptions;
using LiveryLink.Network;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace LiveryLink.Core.Installer.Scraping;

public class LiveryScraperProvider
{
    private readonly IEnumerable<ILiveryScraper> _scrapers;

    public LiveryScraperProvider(IServiceProvider serviceProvider)
    {
        _scrapers = serviceProvider.GetServices<ILiveryScraper>();
    }

    public ILiveryScraper Create()
    {
        return new NullScraper();
    }

    public ILiveryScraper Create(string url, INotifierProgress? progress = null)
    {
        // An absolute URL is matched on its host, and any other string is compared whole against
        // the host names, so drive.google.com alone also matches; the first scraper listing the
        // host wins.
        var scraper = Uri.TryCreate(url, UriKind.Absolute, out var uri)
            ? _scrapers.FirstOrDefault(s => s.AllowedDownloadHosts.Contains(uri.Host, new CaseInsensitiveIEqualityComparer()))
            : _scrapers.FirstOrDefault(s => s.AllowedDownloadHosts.Contains(url, new CaseInsensitiveIEqualityComparer()));
               
        if (scraper == null)
            scraper = new NullScraper();

        // Progress is set on the instance from the container, so a later Create may replace it.
        scraper.Progress = progress;

        Log.Debug("Created {ScraperType} for {DownloadUrl}", scraper.GetType().Name, url);
        return scraper;
    }

    public ILiveryScraper Create(LiverySource source, INotifierProgress? progress = null)
    {
        var scraper = _scrapers.FirstOrDefault(s => s.Source == source);
        if (scraper == null)
            scraper = new NullScraper();

        scraper.Progress = progress;

        Log.Debug("Created {ScraperType} for {LiverySource}", scraper.GetType(), source);
        return scraper;
    }
}
