using LiveryLink.Common.Exceptions;

namespace LiveryLink.Core.Exceptions;

/// <summary>
/// Raised when the site no longer serves a livery's download.
/// </summary>
public class LiveryNotFoundException : LiveryLinkException
{
    public LiveryNotFoundException(HttpRequestException innerException, LiveryManifest manifest)
        : base($"\"{manifest.Name}\" could not be found, it may have been removed from {manifest.Url}", innerException)
    {
    }
}
