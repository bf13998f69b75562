using System.Text.RegularExpressions;

namespace LiveryLink.Core.DcsMod;

/// <summary>
/// Writes the mod files embedded in this assembly into the DCS Saved Games folder, stamped with the
/// app's version, at the paths DcsState reads them from.
/// </summary>
public partial class EmbeddedDcsModInstaller : IDcsModInstaller
{
    private readonly Version _appVersion;

    public EmbeddedDcsModInstaller(Version appVersion)
    {
        _appVersion = appVersion;
    }

    private static IEnumerable<string> ResourcesIn(string folderName)
        => typeof(EmbeddedDcsModInstaller).Assembly.GetManifestResourceNames()
            .Where(n => n.StartsWith(folderName + "/", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Resource names use '/' and are written with the '\' paths that DcsState reads.
    /// </summary>
    private static string TargetPath(string resourceName)
        => Path.Combine(Settings.Instance.DcsSavedGamesFolder!, resourceName.Replace('/', '\\'));

    public async Task InstallFolder(string folderName)
    {
        foreach (var name in ResourcesIn(folderName))
        {
            var path = TargetPath(name);
            try
            {
                await using var stream = typeof(EmbeddedDcsModInstaller).Assembly.GetManifestResourceStream(name)!;
                using var reader = new StreamReader(stream);
                var content = VersionRegex().Replace(await reader.ReadToEndAsync(), $"${{prefix}}{_appVersion}${{quote}}");
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                await File.WriteAllTextAsync(path, content);
            }
            catch (IOException e)
            {
                Event.Notify.Error($"Could not write {Path.GetFileName(path)}, please close DCS and try again.{Environment.NewLine}{e.Message}");
            }
        }
    }

    public async Task InstallMod(int delayMilliseconds = 0)
    {
        await Task.Delay(delayMilliseconds);
        await InstallFolder("Mods");
        await InstallFolder("Scripts");

        if (DcsState.GetCurrent().IsUpToDate(_appVersion))
        {
            Event.Notify.Success($"The Livery Link DCS mod v{_appVersion} has been installed!");
        }
    }

    public void RemoveMod()
    {
        // Only files that are there are removed, so removing twice, or with no Mods folder, is
        // no error.
        foreach (var path in ResourcesIn("Mods").Concat(ResourcesIn("Scripts")).Select(TargetPath).Where(File.Exists))
        {
            try
            {
                File.Delete(path);
            }
            catch (IOException e)
            {
                Event.Notify.Error($"Could not remove {Path.GetFileName(path)}, please close DCS and try again.{Environment.NewLine}{e.Message}");
                return;
            }
        }

        // The mod's own folder goes too, once empty.
        var modFolder = Path.GetDirectoryName(TargetPath(ResourcesIn("Mods").First()))!;
        if (Path.GetFileName(modFolder) == "DCS-LiveryLink" && Directory.Exists(modFolder) && !Directory.EnumerateFileSystemEntries(modFolder).Any())
        {
            Directory.Delete(modFolder);
        }

        Event.Notify.Success("The Livery Link DCS mod has been removed.");
    }

    [GeneratedRegex("""(?<prefix>\bversion\s*=\s*(?<quote>["']))[\d.]+\k<quote>""")]
    private static partial Regex VersionRegex();
}
