/*
 * Routes fixed responses through FakeWebHandler, whose Routes are keyed by full URL, and runs the
 * real scraper and downloader providers from TestEnvironment.LiveryServices. DownloadFromPage
 * scrapes a URL into a manifest and then downloads that manifest's archive into a fresh folder.
 * The tests check manifest fields, saved bytes and file names, and the exceptions raised for
 * addresses that are not livery pages and for pages that are not skins. Tests that leave a URL
 * without a route expect LiveryNotFoundException, naming the livery where the page was read.
 */
using System.Net;
using System.Net.Http.Headers;
using LiveryLink.Common.Exceptions;
using LiveryLink.Core;
using LiveryLink.Core.Exceptions;
using LiveryLink.Core.Installer.Downloading;
using LiveryLink.Core.Installer.Scraping;
using LiveryLink.Core.Manifests;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace LiveryLink.Tests;

/// <summary>
/// Installing from a page URL: the scraper the provider picks by host, then the downloader picked by
/// the manifest's type, as LiveryInstallService.DownloadAndInstall joins them.
/// </summary>
public class DownloadTests
{
    /// <summary>
    /// The number in this path is the one the test expects as the manifest Id.
    /// </summary>
    private const string PageUrl = "https://www.digitalcombatsimulator.com/en/files/123456/";
    private const string ArchiveUrl = "https://files.digitalcombatsimulator.com/123456/viper.zip";
    private const string DriveUrl = "https://drive.google.com/file/d/abc123/view?usp=sharing";

    /// <summary>
    /// The scraper reads the archive link from the anchor with class download, and the name, author
    /// and type from the file-body block; one test swaps "&gt;Skin&lt;" for "&gt;Mission&lt;" to
    /// get a refusal.
    /// </summary>
    private const string Page = $"""
        <html><body>
        <a class="download" href="{ArchiveUrl}">Download</a>
        <div class="file-body">
          <h2>Viper Skin</h2>
          <div class="author"><a href="#">Pilot</a></div>
          <div class="type"><a href="#">Skin</a></div>
        </div>
        </body></html>
        """;

    private readonly FakeWebHandler _web = new();
    private readonly ServiceProvider _services;
    /// <summary>
    /// Each test instance gets its own downloads folder, so file names such as viper(1).zip are not
    /// affected by other tests.
    /// </summary>
    private readonly string _downloads = TestEnvironment.NewFolder();

    public DownloadTests()
    {
        _services = TestEnvironment.LiveryServices(TestEnvironment.ConfigureSettings(), _web);
    }

    private static HttpResponseMessage Html(string html) => new(HttpStatusCode.OK) { Content = new StringContent(html) };

    private async Task<(LiveryManifest Manifest, string File)> DownloadFromPage(string url)
    {
        // ScrapeAsync returns a nullable manifest; the ! assumes a result, which each test either
        // gets or replaces with an expected exception.
        var manifest = (await _services.GetRequiredService<LiveryScraperProvider>().Create(url).ScrapeAsync(url, true))!;
        var file = await _services.GetRequiredService<LiveryDownloaderProvider>().Create(manifest).DownloadAsync(manifest, _downloads);
        return (manifest, file);
    }

    [Fact]
    public async Task User_files_page_gives_a_manifest_and_the_downloaded_archive()
    {
        var archive = InstallTests.ViperZip();
        _web.Routes[PageUrl] = () => Html(Page);
        _web.Routes[ArchiveUrl] = () => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(archive) };

        var (manifest, file) = await DownloadFromPage(PageUrl);

        var ed = Assert.IsType<EagleDynamicsLiveryManifest>(manifest);
        Assert.Equal(123456, ed.Id);
        Assert.Equal("Viper Skin", ed.Name);
        Assert.Equal("Pilot", ed.Author);
        Assert.True(ed.IsManualInstall);
        Assert.Equal(".zip", Path.GetExtension(file));
        Assert.Equal(archive, File.ReadAllBytes(file));

        // The earlier download is still open elsewhere, so the archive is saved beside it.
        using (new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.None))
        {
            var (_, second) = await DownloadFromPage(PageUrl);
            // The saved name comes from the archive URL's last segment, viper.zip; because the
            // first file is locked, the second download is saved as viper(1).zip in the same
            // folder.
            Assert.Equal(Path.Combine(_downloads, "viper(1).zip"), second);
            Assert.Equal(archive, File.ReadAllBytes(second));
        }
    }

    [Theory]
    [InlineData("https://www.digitalcombatsimulator.com/en/files/?search=viper")]
    [InlineData("https://files.digitalcombatsimulator.com/123456/viper.zip")]
    public async Task Address_that_is_not_a_livery_page_is_refused(string url)
    {
        await Assert.ThrowsAsync<InvalidUrlException>(() => DownloadFromPage(url));
    }

    [Fact]
    public async Task Page_of_something_other_than_a_skin_is_refused()
    {
        _web.Routes[PageUrl] = () => Html(Page.Replace(">Skin<", ">Mission<"));
        await Assert.ThrowsAsync<InvalidLiveryException>(() => DownloadFromPage(PageUrl));
    }

    [Fact]
    public async Task Livery_removed_from_the_site_is_reported_on_a_manual_install()
    {
        _web.Routes[PageUrl] = () => Html(Page);

        // Only the page has a route here, so the archive download fails; the error still carries
        // the name "Viper Skin" read from the page.
        var error = await Assert.ThrowsAsync<LiveryNotFoundException>(() => DownloadFromPage(PageUrl));
        Assert.Contains("Viper Skin", error.Message);
    }

    [Fact]
    public async Task Google_drive_link_gives_a_manifest_and_the_archive_named_by_the_server()
    {
        // The Html helper is only used to wrap a string body; this route answers the Drive
        // metadata request with JSON, and the test only checks that some version was read.
        _web.Routes["https://www.googleapis.com/drive/v3/files/abc123"] = () => Html("{\"version\":\"7\"}");
        _web.Routes["https://drive.usercontent.google.com/download?id=abc123"] = () =>
        {
            var content = new ByteArrayContent([7, 7, 7]);
            // The header's file name is quoted and contains a space; the saved file must be named
            // viper pack.7z, taken from this header rather than from the URL.
            content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment") { FileName = "\"viper pack.7z\"" };
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = content };
        };

        var (manifest, file) = await DownloadFromPage(DriveUrl);

        var drive = Assert.IsType<GoogleDriveLiveryManifest>(manifest);
        Assert.Equal("abc123", drive.FileId);
        Assert.False(string.IsNullOrEmpty(drive.Version));
        Assert.Equal("viper pack.7z", Path.GetFileName(file));
        Assert.Equal(new byte[] { 7, 7, 7 }, File.ReadAllBytes(file));
    }

    [Fact]
    public async Task Google_drive_file_that_is_gone_is_reported_on_a_manual_install()
    {
        // No routes are set, so both the metadata and the download requests fail.
        await Assert.ThrowsAsync<LiveryNotFoundException>(() => DownloadFromPage(DriveUrl));
    }

    [Fact]
    public void Provider_gives_the_downloader_of_each_manifest_type()
    {
        var provider = _services.GetRequiredService<LiveryDownloaderProvider>();
        // The downloader is chosen by the manifest's runtime type alone; these manifests only
        // carry their identifying field.
        Assert.IsType<GoogleDriveLiveryDownloader>(provider.Create(new GoogleDriveLiveryManifest { FileId = "abc123" }));
        Assert.IsType<EagleDynamicsLiveryDownloader>(provider.Create(new EagleDynamicsLiveryManifest { Id = 1 }));
    }
}
