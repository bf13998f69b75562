// Stand-in for the GitHub releases API: answers GET api/v3/repos/<owner>/<repo>/releases with one
// release per LiveryLink.v<x.y.z>.zip in its folder, read on each request, and serves each archive's
// bytes at its download address.
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace LiveryLink.ReleaseServer;

public sealed partial class StandInReleaseServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _folder;

    public StandInReleaseServer(int port, string folder)
    {
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _folder = folder;
    }

    public void Start()
    {
        _listener.Start();
        _ = ServeAsync();
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException)
            {
                return;
            }

            using var response = context.Response;
            var path = context.Request.Url!.AbsolutePath;
            var root = context.Request.Url.GetLeftPart(UriPartial.Authority);
            var archives = Directory.EnumerateFiles(_folder)
                .Select(f => (File: f, Match: ArchiveName().Match(Path.GetFileName(f))))
                .Where(a => a.Match.Success)
                .ToList();

            byte[] body;
            if (ReleasesPath().IsMatch(path))
            {
                response.ContentType = "application/json";
                // Releases keep the folder's enumeration order and carry only tag_name, html_url
                // and one asset with name and browser_download_url; GitHub's endpoint pages its
                // results and returns many more fields.
                body = JsonSerializer.SerializeToUtf8Bytes(archives.Select(a => new Dictionary<string, object>
                {
                    ["tag_name"] = $"v{a.Match.Groups[1].Value}",
                    ["html_url"] = $"{root}/releases/tag/v{a.Match.Groups[1].Value}",
                    ["assets"] = new[]
                    {
                        new Dictionary<string, string>
                        {
                            ["name"] = a.Match.Value,
                            ["browser_download_url"] = $"{root}/download/{a.Match.Value}",
                        },
                    },
                }));
            }
            else if (archives.FirstOrDefault(a => path == $"/download/{a.Match.Value}").File is { } file)
            {
                response.ContentType = "application/zip";
                body = await File.ReadAllBytesAsync(file);
            }
            else
            {
                response.StatusCode = (int)HttpStatusCode.NotFound;
                body = [];
            }

            response.ContentLength64 = body.Length;
            await response.OutputStream.WriteAsync(body);
        }
    }

    public void Dispose() => _listener.Close();

    [GeneratedRegex(@"^LiveryLink\.v(\d+\.\d+\.\d+)\.zip$")]
    private static partial Regex ArchiveName();

    [GeneratedRegex(@"^/api/v3/repos/[^/]+/[^/]+/releases/?$")]
    private static partial Regex ReleasesPath();
}
