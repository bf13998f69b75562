/*
 * Downloads a livery archive from the manifest's URL into a folder by streaming the response body
 * to a file in 8 KB chunks, with optional throttling and percentage progress. DownloadAsync checks
 * the URL and opens the response once its headers arrive, then hands the body stream to
 * ProcessContentStream, which writes the file and reports progress through TriggerProgressChanged.
 * Trace calls bracket the transfer. A 404 raises LiveryNotFoundException only for manual installs;
 * otherwise it is swallowed and the planned path is still returned.
 */
using LiveryLink.Core.Exceptions;
using LiveryLink.Core.Manifests;
using LiveryLink.Core.Tracing;
using LiveryLink.Network;
using System.Net;
using LiveryLink.Common;

namespace LiveryLink.Core.Installer.Downloading;

public class EagleDynamicsLiveryDownloader : LiveryDownloaderBase<EagleDynamicsLiveryManifest>, ILiveryDownloader
{
    private readonly HttpClient _httpClient;
    private readonly ILiveryTracer _trace;

    public LiverySource Source => LiverySource.UserFiles;
    /// <summary>
    /// A new array is built on every read of this property.
    /// </summary>
    public string[] AllowedDownloadHosts => new[]
    {
        "www.digitalcombatsimulator.com",
        "digitalcombatsimulator.com",
        "files.digitalcombatsimulator.com",
    };

    public EagleDynamicsLiveryDownloader(HttpClient httpClient, ILiveryTracer tracer)
    {
        _httpClient = httpClient;
        _trace = tracer;
    }

    public override async Task<string> DownloadAsync(EagleDynamicsLiveryManifest manifest, string downloadPath, int? throttleLimitBps = null, INotifierProgress? progress = default)
    {
        if (progress is not null)
        {
            progress.Title = manifest.Name;
            progress.Message = "Downloading...";
        }
        
        // CreateDirectory does nothing if the folder already exists, so repeated downloads into
        // one folder are fine.
        Directory.CreateDirectory(downloadPath);
        
        // The file name is the last path segment of the URL string, e.g. ".../files/abc.zip"
        // becomes downloadPath/abc.zip; it is computed before the URL is validated.
        var fullPath = Path.Combine(downloadPath, Path.GetFileName(manifest.DownloadUrl));
        if (!Uri.TryCreate(manifest.DownloadUrl, UriKind.Absolute, out _))
        {
            throw new InvalidOperationException("URI is invalid.");
        }

        try
        {
            // ResponseHeadersRead returns once headers arrive, so the body is streamed rather than
            // buffered whole in memory.
            using var response = await _httpClient.GetAsync(manifest.DownloadUrl, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();
            await using var contentStream = await response.Content.ReadAsStreamAsync();
            // ContentLength is null when the server sends no length, and progress then stays at 0.
            long? totalDownloadSize = response.Content.Headers.ContentLength;
            _trace.DownloadStarted(manifest.DownloadUrl, throttleLimitBps); 
            
            fullPath = await ProcessContentStream(manifest, fullPath, totalDownloadSize, contentStream, throttleLimitBps, progress);
            _trace.DownloadEnded();
        }
        catch (HttpRequestException e) when (e.StatusCode == HttpStatusCode.NotFound)
        {
            // For a non-manual install the 404 falls through, and the caller gets the path
            // although no file was written there.
            if (manifest.IsManualInstall)
            {
                throw new LiveryNotFoundException(e, manifest);
            }
        }
        
        return fullPath;
    }

    private async Task<string> ProcessContentStream(EagleDynamicsLiveryManifest manifest, string filePath, long? totalDownloadSize,
        Stream contentStream, int? throttleLimitBps, INotifierProgress? progress)
    {
        var totalBytesRead = 0L;
        long readCount = 0;
        var buffer = new byte[8192];
        var isMoreToRead = true;

        try
        {
            await using var fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None,
                8192,
                true);

            do
            {
                var bytesRead = await contentStream.ReadAsync(buffer);
                // A zero-byte read marks the end of the body; one final progress report is sent,
                // and continue goes to the loop test, which now exits.
                if (bytesRead == 0)
                {
                    isMoreToRead = false;
                    TriggerProgressChanged(manifest, totalDownloadSize, totalBytesRead, progress);
                    continue;
                }

                if (throttleLimitBps is not null)
                {
                    // The delay in milliseconds is bytesRead * 1000 / limit, e.g. 8192 bytes at
                    // 4096 B/s waits 2000 ms, holding the average rate near the limit.
                    await Task.Delay(bytesRead * 1000 / (int) throttleLimitBps);
                }

                await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead));

                totalBytesRead += bytesRead;
                // Progress is reported every 100 reads, roughly every 800 KB at full 8 KB reads.
                if (++readCount % 100 == 0)
                {
                    TriggerProgressChanged(manifest, totalDownloadSize, totalBytesRead, progress);
                }
            } while (isMoreToRead);
        }
        catch (IOException) when (totalBytesRead == 0)
        {
            var fileNameWithoutExtension = Path.GetFileNameWithoutExtension(filePath);
            var ext = Path.GetExtension(filePath);
            // Only a failure before anything was read is retried, e.g. a file that is open
            // elsewhere, so the stream is still at its start; the retry name sits in the same
            // folder and is the path handed back.
            filePath = Path.Combine(Path.GetDirectoryName(filePath)!, $"{fileNameWithoutExtension}(1){ext}");
            return await ProcessContentStream(manifest, filePath, totalDownloadSize, contentStream, throttleLimitBps, progress);
        }

        return filePath;
    }
    
    private void TriggerProgressChanged(EagleDynamicsLiveryManifest manifest, long? totalDownloadSize, long totalBytesRead, INotifierProgress? progress)
    {
        if (manifest.IsManualInstall is false)
            return;

        if (progress is null)
            return;

        var percentage = 0.0;
        if (totalDownloadSize is not null)
            percentage = totalBytesRead / (double) totalDownloadSize * 100;

        progress.Value = percentage;
    }
}
