using Microsoft.Extensions.DependencyInjection;

namespace LiveryLink.Core.Installer.Downloading;

/// <summary>
/// Gives the downloader registered under the runtime type of a manifest.
/// </summary>
public class LiveryDownloaderProvider
{
    private readonly IServiceProvider _serviceProvider;

    public LiveryDownloaderProvider(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    public ILiveryDownloader Create(LiveryManifest manifest)
        => _serviceProvider.GetRequiredKeyedService<ILiveryDownloader>(manifest.GetType());
}
