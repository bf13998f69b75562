/*
 * Downloads a Google Drive file by its id into a folder and returns the saved path. The file is
 * streamed to disk in 8 KB chunks, with optional throttling and a progress bar. Callers holding a
 * plain LiveryManifest reach the typed DownloadAsync through LiveryDownloaderBase, which casts to
 * GoogleDriveLiveryManifest. A 404 becomes LiveryNotFoundException only for manual installs; every
 * other failure propagates unchanged.
 */
using System.Net;
using LiveryLink.Common;
using LiveryLink.Core.Exceptions;
using LiveryLink.Core.Manifests;
using LiveryLink.Core.Tracing;
using LiveryLink.Network;

namespace LiveryLink.Core.Installer.Downloading;

public class GoogleDriveLiveryDownloader : LiveryDownloaderBase<GoogleDriveLiveryManifest>, ILiveryDownloader
{
    private readonly HttpClient _httpClient;
    private readonly ILiveryTracer _trace;

    public LiverySource Source => LiverySource.GoogleDrive;

    public string[] AllowedDownloadHosts => ["drive.google.com", "drive.usercontent.google.com"];

    public GoogleDriveLiveryDownloader(HttpClient httpClient, ILiveryTracer tracer)
    {
        _httpClient = httpClient;
        _trace = tracer;
    }

    /// <summary>
    /// Downloads the file of the manifest's FileId, named as the server names it, so the archive
    /// keeps its extension.
    /// </summary>
    public override async Task<string> DownloadAsync(GoogleDriveLiveryManifest manifest, string downloadPath, int? throttleLimitBps = null, INotifierProgress? progress = null)
    {
        if (progress is not null)
        {
            progress.Title = manifest.Name ?? "Google Drive";
            progress.Message = "Downloading...";
        }

        Directory.CreateDirectory(downloadPath);
        var url = $"https://drive.usercontent.google.com/download?id={manifest.FileId}&export=download&confirm=t";

        try
        {
            using var response = await _httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();
            var disposition = response.Content.Headers.ContentDisposition;
            // The name is taken from FileNameStar, then FileName, then the FileId. Quotes are
            // trimmed, and Path.GetFileName drops any directory part so the file stays inside
            // downloadPath. For example, "\"skin.zip\"" is saved as skin.zip.
            var filename = Path.GetFileName((disposition?.FileNameStar ?? disposition?.FileName ?? manifest.FileId).Trim('"'));
            var fullPath = Path.Combine(downloadPath, filename);

            _trace.DownloadStarted(url, throttleLimitBps);
            await using var contentStream = await response.Content.ReadAsStreamAsync();
            // FileMode.Create overwrites a file already saved under the same name.
            await using var fileStream = new FileStream(fullPath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true);
            // Without a Content-Length header, total stays 0 and progress is never reported.
            long total = response.Content.Headers.ContentLength ?? 0, read = 0;
            var buffer = new byte[8192];
            int bytesRead;
            while ((bytesRead = await contentStream.ReadAsync(buffer)) > 0)
            {
                if (throttleLimitBps is not null)
                {
                    // The delay is bytesRead × 1000 / limit milliseconds, using integer
                    // arithmetic. For example, an 8192-byte chunk at 4096 B/s waits 2000 ms, which
                    // keeps the average rate near the limit.
                    await Task.Delay(bytesRead * 1000 / (int)throttleLimitBps);
                }

                await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead));
                read += bytesRead;
                if (manifest.IsManualInstall && progress is not null && total > 0)
                {
                    // For example, 5 MB read out of 20 MB reports 25.
                    progress.Value = read / (double)total * 100;
                }
            }

            // Reached only when the copy completes; an exception skips it.
            _trace.DownloadEnded();
            return fullPath;
        }
        catch (HttpRequestException e) when (e.StatusCode == HttpStatusCode.NotFound && manifest.IsManualInstall)
        {
            // Only a 404 on a manual install is wrapped. Non-manual downloads and other status
            // codes rethrow the original HttpRequestException.
            throw new LiveryNotFoundException(e, manifest);
        }
    }
}
