/*
 * Declares checking for an update and optionally downloading it and notifying, returning the
 * version and installer path.
 */
using LiveryLink.Common;

namespace LiveryLink.Core.Updater;

public interface IUpdateChecker
{
    public Task<(Version version, string installerPath)> CheckAndDownload(bool download, bool notify, INotifierProgress? progress = null);
}
