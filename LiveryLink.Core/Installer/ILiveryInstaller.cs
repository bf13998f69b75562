/*
 * Declares installing a livery under a root path, with optional progress and folder names.
 */
using LiveryLink.Common;

namespace LiveryLink.Core.Installer;

public interface ILiveryInstaller
{
	Task<IEnumerable<LiveryManifest>> InstallAsync(Livery livery, string rootInstallPath,
		INotifierProgress? progress = null, params string[] folderNames);
}
