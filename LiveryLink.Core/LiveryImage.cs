/*
 * Holds an image's bytes and saves them into a folder, keeping an existing file unless overwrite
 * is set.
 */
namespace LiveryLink.Core;
public class LiveryImage
{
    public LiveryImage(ImageType type, byte[] bytes, string fileType)
    {
        Type = type;
        FileType = fileType;
        Bytes = bytes;
    }

    public ImageType Type { get; set; }

    public string FileType { get; set; }

    public byte[] Bytes { get; set; }

    public async Task Save(string path, bool overwrite = false)
    {
        // The file name is the enum name followed by FileType, lowercased; FileType must supply
        // its own dot because none is added.
        string file = Path.Combine(path, $"{Type}{FileType}".ToLower());
        if (overwrite || !File.Exists(file))
        {
            await File.WriteAllBytesAsync(file, Bytes);
        }
    }
}
