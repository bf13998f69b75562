using System.IO;

namespace LiveryLink;

public static class FileInfoExtensions
{
    /// <summary>
    /// True while another process holds the file open.
    /// </summary>
    public static bool IsLocked(this FileInfo file)
    {
        try
        {
            using var stream = file.Open(FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            return false;
        }
        catch (IOException)
        {
            return file.Exists;
        }
    }
}
