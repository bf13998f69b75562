/*
 * Holds a version string as a settable property.
 */
namespace LiveryLink.Core.Installer.Downloading;

internal class GoogleDriveFileVersion
{
    public string Version { get; set; }
}
