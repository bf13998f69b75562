/*
 * Names where a livery comes from; Unknown is first, so it is the default value.
 */
namespace LiveryLink.Network;

public enum LiverySource
{
    Unknown,
    Other,
    Local,
    UserFiles,
    GoogleDrive
}
