/*
 * Fetches a cover image for a livery through the scraper created for digitalcombatsimulator.com
 * and stores it, resized, as the manifest's thumbnail.
 */
namespace LiveryLink.Browser
{
    using System;
    using System.Threading.Tasks;
    using LiveryLink.Core;
    using LiveryLink.Core.Installer.Scraping;

    public class ThumbnailDownloader
    {
        private readonly EagleDynamicsLiveryScraper _scraper;

        public ThumbnailDownloader(LiveryScraperProvider liveryScraperProvider)
        {
            _scraper = (EagleDynamicsLiveryScraper)liveryScraperProvider.Create("digitalcombatsimulator.com", progress: null);
        }

        public async Task GetThumbnail(LiveryManifest manifest)
        {
            // Stamped before fetching, so the date is set even when no cover comes back and the
            // thumbnail stays unchanged.
            manifest.DateInstalled = DateOnly.FromDateTime(DateTimeProvider.LocalNow);
            var thumbnail = await _scraper.GetCover(manifest);

            if (thumbnail == null)
            {
                return;
            }

            manifest.Thumbnail = new LiveryImage(ImageType.Thumb, thumbnail.Bytes.ResizeImage(512), thumbnail.FileType);
        }
    }
}
