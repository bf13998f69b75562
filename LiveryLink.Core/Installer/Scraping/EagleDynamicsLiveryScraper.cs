/*
 * Reads a livery page on the DCS user files site and builds a manifest from it. A share is turned
 * into a page URL, and the URL must match the user-files page pattern before any request is made.
 * The page is fetched with its locale segment forced to English. The scraper then parses the HTML,
 * takes the download link, and rejects pages whose type is not "skin". Title, author and an
 * optional cover image are read next. Progress moves through fixed steps, and failures are sent to
 * Sentry and rethrown. A separate method re-reads a page only to fetch its cover, returning null
 * on any error.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net.Http;
using System.Text.RegularExpressions;
using AngleSharp.Dom;
using AngleSharp.Html.Dom;
using AngleSharp.Html.Parser;
using LiveryLink.Common;
using LiveryLink.Common.Exceptions;
using LiveryLink.Common.Hashing;
using LiveryLink.Core.Manifests;
using LiveryLink.Core.Tracing;
using LiveryLink.Network;
using Sentry;

namespace LiveryLink.Core.Installer.Scraping;

public partial class EagleDynamicsLiveryScraper : ILiveryScraper, IDisposable
{

    /// <summary>
    /// Replacement segment used when rewriting the locale part of a page URL.
    /// </summary>
    private static readonly string enLocale = "/en/files/";

    private readonly HttpClient _client;
    private readonly HtmlParser _htmlParser;
    private readonly StringHasher _stringHasher;
    private readonly ILiveryTracer _trace;

    public LiverySource Source => LiverySource.UserFiles;

    /// <summary>
    /// Hosts that downloads from this source may come from; a new array is built on each read.
    /// </summary>
    public string[] AllowedDownloadHosts => [
        "www.digitalcombatsimulator.com",
        "digitalcombatsimulator.com",
        "files.digitalcombatsimulator.com"
    ];

    /// <summary>
    /// Optional progress sink; each step of the scrape is reported through it only when it is set.
    /// </summary>
    public INotifierProgress? Progress { private get; set; }

    /// <summary>
    /// Handles the scraping of a DCS livery page and download.
    /// </summary>
    /// <param name="client">The HTTP client.</param>
    /// <param name="htmlParser">The HTML parser.</param>
    /// <param name="stringHasher">The string hasher.</param>
    public EagleDynamicsLiveryScraper(HttpClient client, HtmlParser htmlParser, StringHasher stringHasher, ILiveryTracer tracer)
    {
        _client = client;
        _htmlParser = htmlParser;
        _stringHasher = stringHasher;
        _trace = tracer;
    }

    /// <summary>
    /// Shares are installed by ID, so the page URL is built from the ID and marked as not a manual
    /// install.
    /// </summary>
    public async Task<LiveryManifest> ScrapeAsync(LiveryShare share)
    {
        return await ScrapeAsync($"https://www.digitalcombatsimulator.com/en/files/{share.Id}/", isManualInstall: false);
    }

    /// <summary>
    /// Scrapes and downloads the livery manifest from the specified URL.
    /// </summary>
    /// <param name="url">The URL of the livery page.</param>
    /// <param name="isManualInstall">Whether the livery is installed manually.</param>
    /// <returns>A task representing the asynchronous operation. The task result contains the livery manifest.</returns>
    public async Task<LiveryManifest> ScrapeAsync(string url, bool isManualInstall = true)
    {
        if (!ValidUrlRegex().IsMatch(url))
        {
            throw new InvalidUrlException($"Please use the address of the user files livery page, not the download link or search results. e.g.{Environment.NewLine}{Environment.NewLine}https://www.digitalcombatsimulator.com/en/files/123456/");
        }
        _trace.ScrapeStarted(url);

        try
        {
            if (Progress is not null)
            {
                Progress.Message = "Reading...";
            }

            // so that requests are in English
            url = LocalePatternRegex().Replace(url, enLocale);

            // Empty entries are removed, so a trailing slash does not matter; for
            // ".../en/files/123456/" the last part is "123456". The URL regex already guarantees
            // the last part is digits.
            var parts = url.Split('/', StringSplitOptions.RemoveEmptyEntries);
            int id = int.Parse(parts[^1]);

            var html = await _client.GetStringAsync(url);
            var doc = await _htmlParser.ParseDocumentAsync(html);

            // A missing anchor or missing href both end in the same "download URL" error.
            var download = doc.QuerySelector("a.download") as IHtmlAnchorElement;
            var downloadUrl = download?.Href?.Trim();
            if (downloadUrl is null)
            {
                throw new InvalidUrlException($"Could not find the download URL!");
            }

            var fileBody = doc.QuerySelector(".file-body");

            if (Progress is not null)
            {
                Progress.Value = 20;
            }
            // check the description before fetching the skin
            if (fileBody?.QuerySelector(".type > a")?.TextContent?.Trim()?.Equals("skin", StringComparison.InvariantCultureIgnoreCase) != true)
            {
                // Non-skin uploads are rejected before the cover is downloaded, and the URL is
                // attached to the exception data.
                var ex = new InvalidLiveryException("You can only install liveries!");
                ex.Data.Add("url", url);
                throw ex;
            }

            if (Progress is not null)
            {
                Progress.Value = 40;
            }

            LiveryImage? cover = null;
            // PathName drops the host, so the cover path is resolved against the client's base
            // address or else the page origin.
            string? coverUrl = (fileBody?.QuerySelector("div.row > a") as IHtmlAnchorElement)?.PathName?.Trim();
            byte[] coverImageBytes = [];
            if (coverUrl is not null)
            {
                var urlNoPath = new Url(url).Origin;
                Uri fullUri = new(_client.BaseAddress ?? new Uri(urlNoPath), coverUrl);
                coverUrl = fullUri.ToString();

                // sometimes the cover url is the same as the skin url
                if (!Path.GetFileName(downloadUrl).Equals(Path.GetFileName(coverUrl), StringComparison.OrdinalIgnoreCase))
                {
                    // The cover is only fetched when its file name differs from the download's, so
                    // an archive linked as the cover is not downloaded twice.
                    coverImageBytes = await _client.GetByteArrayAsync(coverUrl);
                    cover = new LiveryImage(ImageType.Cover, coverImageBytes, Path.GetExtension(coverUrl));
                }
            }

            if (Progress is not null)
            {
                Progress.Value = 80;
            }

            var title = fileBody?.QuerySelector("h2")?.TextContent?.Trim();
            var author = fileBody?.QuerySelector(".author > a")?.TextContent?.Trim();

            // Version is a hash of the download URL, so a new upload with a different link gives a
            // different version.
            var manifest = new EagleDynamicsLiveryManifest
            {
                Id = id,
                Name = title,
                Author = author,
                DownloadUrl = downloadUrl,
                Version = _stringHasher.Hash(downloadUrl),
                Cover = cover,
                IsManualInstall = isManualInstall,
            };

            if (Progress is not null)
            {
                Progress.Value = 100;
            }

            _trace.ScrapeEnded(manifest);
            return manifest;
        }
        catch (Exception ex)
        {
            SentrySdk.CaptureException(ex, scope =>
            {
                scope.SetExtra("url", url);
            });
            throw;
        }
    }

    /// <summary>
    /// Fetches the manifest's page again to rebuild its cover, sets it on the manifest and returns
    /// it. Any failure returns null without changing the manifest, and a page without a cover sets
    /// the cover to null. The selector is narrower than the one used while scraping.
    /// </summary>
    public async Task<LiveryImage?> GetCover(LiveryManifest manifest)
    {
        try
        {
            // there's no way of getting the cover without the HTML, even when downloading...
            var html = await _client.GetStringAsync(manifest.Url);
            var doc = await _htmlParser.ParseDocumentAsync(html);
            var fileBody = doc.QuerySelector(".file-body");
            LiveryImage? cover = null;
            string? coverUrl = ((fileBody?.QuerySelector("div.col-xs-2 > div.row > a") as IHtmlAnchorElement)?.PathName)?.Trim();
            byte[] coverImageBytes = [];
            if (coverUrl is not null)
            {
                var urlNoPath = new Url(manifest.Url).Origin;
                Uri fullUri = new(_client.BaseAddress ?? new Uri(urlNoPath), coverUrl);
                coverUrl = fullUri.ToString();
                coverImageBytes = await _client.GetByteArrayAsync(coverUrl);
                cover = new LiveryImage(ImageType.Cover, coverImageBytes, Path.GetExtension(coverUrl));
            }
            manifest.Cover = cover;
            return cover;
        }
        catch
        {
            return null;
        }
    }

    [GeneratedRegex(@"^https:\/\/(?:www\.)?digitalcombatsimulator\.com\/[a-z]{2}\/files\/\d+\/?$")]
    private static partial Regex ValidUrlRegex();

    /// <summary>
    /// Matches any alphabetic locale segment before "/files/", e.g. "/de/files/" or "/en/files/".
    /// </summary>
    [GeneratedRegex(@"\/[a-zA-Z]+\/files\/")]
    private static partial Regex LocalePatternRegex();

    /// <summary>
    /// Nothing is released here; the HttpClient given to the constructor is not disposed by this
    /// class.
    /// </summary>
    public void Dispose() { }
}
