using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace LiveryLink.Services;

public sealed class DcsFolderDetector
{
    private static readonly Guid _savedGamesGuid = new("4C5C32FF-BB9D-43B0-B5B4-2D72E54EAAA4");
    private static readonly Guid _downloadsGuid = new("374DE290-123F-4565-9164-39C4925E467B");

    private readonly string[] _possibleFolderNames =
    [
        "DCS.OpenBeta",
        "DCS.World.OpenBeta",
        "DCS.World OpenBeta",
        "DCS World OpenBeta",
        "DCS World Standalone",
        "DCS.Standalone",
        "DCS World",
        "DCS",
    ];

    [DllImport("shell32.dll")]
    private static extern int SHGetKnownFolderPath(
        [MarshalAs(UnmanagedType.LPStruct)] Guid rfid,
        uint dwFlags,
        IntPtr hToken,
        out IntPtr pszPath);

    public bool TryFindDcsInstall([NotNullWhen(true)] out string? path)
    {
        path = default;

        // The first subkey that has a "Path" value wins, and subkeys come in registry enumeration
        // order, not by version.
        using var key = Registry.CurrentUser.OpenSubKey(@"Software\Eagle Dynamics\");

        if (key is null)
        {
            return false;
        }

        var subKeyNames = key.GetSubKeyNames();

        foreach (var subKeyName in subKeyNames)
        {
            using var subKey = key.OpenSubKey(subKeyName);

            object? subKeyValue = subKey?.GetValue("Path");

            if (subKeyValue is not null)
            {
                // The value is returned as stored; whether the folder exists is not checked.
                path = subKeyValue.ToString();
                return true;
            }
        }

        return false;
    }

    public bool BrowseForDcsInstall([NotNullWhen(true)] out string? path)
    {
        path = default;

        using var dialog = new System.Windows.Forms.FolderBrowserDialog();

        dialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        dialog.UseDescriptionForTitle = true;
        dialog.Description = "Select \"DCS World\" installation Folder";

        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
        {
            return false;
        }

        path = dialog.SelectedPath;

        return true;
    }

    /// <summary>
    /// The order of the folder names sets priority: if several exist, the first listed is returned.
    /// For example, "DCS.OpenBeta" is preferred over "DCS".
    /// </summary>
    public bool TryFindSavedGames([NotNullWhen(true)] out string? path)
    {
        var savedGamesPath = GetSavedGamesFolderPath();

        // Need to check loop through all possible folder names to find the correct one
        foreach (var possibleFolderName in _possibleFolderNames)
        {
            // If several variants exist, the first match in the list is returned.
            path = Path.Combine(savedGamesPath, possibleFolderName);

            if (Directory.Exists(path))
            {
                return true;
            }
        }

        path = null;
        return false;
    }

    public bool BrowseForSavedGames([NotNullWhen(true)] out string? path)
    {
        path = default;

        using var dialog = new System.Windows.Forms.FolderBrowserDialog();

        dialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        dialog.UseDescriptionForTitle = true;
        dialog.Description = "Select \"Saved Games\\DCS World\" Folder";

        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
        {
            return false;
        }

        path = dialog.SelectedPath;

        return true;
    }

    public bool BrowseForLiveries([NotNullWhen(true)] out string? path, string? initialDirectory = null)
    {
        path = default;

        using var dialog = new System.Windows.Forms.FolderBrowserDialog();

        dialog.InitialDirectory = initialDirectory ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        dialog.UseDescriptionForTitle = true;
        dialog.Description = "Select Liveries Folder";

        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
        {
            return false;
        }

        path = dialog.SelectedPath;

        return true;
    }

    /// <summary>
    /// Gets the actual Downloads folder path, handling cases where it's been renamed or relocated.
    /// Uses Windows Known Folder API to get the proper path.
    /// </summary>
    /// <returns>The full path to the Downloads folder, or null if not found.</returns>
    public string? GetDownloadsFolderPath()
    {
        try
        {
            // Use Windows Known Folder API to get the actual Downloads folder path
            var result = SHGetKnownFolderPath(_downloadsGuid, 0, IntPtr.Zero, out var pathPtr);

            // A non-zero HRESULT means no path was produced, so there is no buffer to free.
            if (result != 0)
            {
                return null;
            }

            var path = Marshal.PtrToStringUni(pathPtr);
            // The shell allocates the string with the COM allocator, so it is freed with the
            // matching call once it has been copied into a managed string.
            Marshal.FreeCoTaskMem(pathPtr);
            return !string.IsNullOrWhiteSpace(path) ? path : null;
        }
        catch (Exception ex)
        {
            // Log the exception for debugging but don't crash the app
            Sentry.SentrySdk.CaptureException(ex);

            return null;
        }
    }

    /// <summary>
    /// Never returns null. Any failure, or a blank path, falls back to the Saved Games folder under
    /// the user profile.
    /// </summary>
    private static string GetSavedGamesFolderPath()
    {
        try
        {
            var result = SHGetKnownFolderPath(_savedGamesGuid, 0, IntPtr.Zero, out var pathPtr);

            if (result != 0)
            {
                // Fallback to default location if API call fails
                return Path.Combine(Environment.ExpandEnvironmentVariables("%USERPROFILE%"), "Saved Games");
            }

            var path = Marshal.PtrToStringUni(pathPtr);
            Marshal.FreeCoTaskMem(pathPtr);
            return !string.IsNullOrWhiteSpace(path) ? path : Path.Combine(Environment.ExpandEnvironmentVariables("%USERPROFILE%"), "Saved Games");
        }
        catch (Exception ex)
        {
            // Log the exception for debugging but don't crash the app
            Sentry.SentrySdk.CaptureException(ex);

            return Path.Combine(Environment.ExpandEnvironmentVariables("%USERPROFILE%"), "Saved Games");
        }
    }
}
