using LiveryLink.Core;
using LiveryLink.Core.Manifests;
using LiveryLink.Network;
using Xunit;

namespace LiveryLink.Tests;

/// <summary>
/// Installed liveries read back from their manifest.json, as LiveryBrowserViewModel.LoadLiveries
/// reads them.
/// </summary>
public class ManifestTests
{
    private static string WriteManifest(string json)
    {
        // The unit is expected to come from this folder path, since most of the JSON below names
        // no unit.
        var folder = Path.Combine(TestEnvironment.NewFolder(), "Liveries", "F-16C_50", "Viper");
        Directory.CreateDirectory(folder);
        // A description beside the manifest makes HasDescriptionFile true.
        File.WriteAllText(Path.Combine(folder, "description.lua"), InstallTests.Description);
        var file = Path.Combine(folder, "manifest.json");
        File.WriteAllText(file, json);
        return file;
    }

    /// <summary>
    /// Id means the user files site, FileId means Google Drive, and a Drive source with only a URL
    /// yields the file id from it. An empty Author gives Other, and any other author gives Unknown.
    /// </summary>
    [Theory]
    [InlineData("""{ "Id": 5, "Name": "Viper" }""", typeof(EagleDynamicsLiveryManifest), LiverySource.UserFiles)]
    [InlineData("""{ "FileId": "abc123", "Name": "Viper" }""", typeof(GoogleDriveLiveryManifest), LiverySource.GoogleDrive)]
    [InlineData("""{ "Source": "GoogleDrive", "DownloadUrl": "https://drive.google.com/file/d/abc123/view" }""", typeof(GoogleDriveLiveryManifest), LiverySource.GoogleDrive)]
    [InlineData("""{ "Name": "Viper", "Author": "" }""", typeof(LiveryManifest), LiverySource.Other)]
    [InlineData("""{ "Name": "Viper", "Author": "Pilot" }""", typeof(LiveryManifest), LiverySource.Unknown)]
    public void Manifest_type_is_picked_from_its_json(string json, Type type, LiverySource source)
    {
        var manifest = LiveryManifest.ReadFromFile(WriteManifest(json), out var detected);

        Assert.IsType(type, manifest);
        Assert.Equal(source, detected);
        Assert.Equal("F-16C_50", manifest!.Unit);
        Assert.True(manifest.HasDescriptionFile);
        if (manifest is GoogleDriveLiveryManifest drive)
        {
            Assert.Equal("abc123", drive.FileId);
        }
    }

    [Fact]
    public void Unreadable_manifest_gives_null()
    {
        // Malformed JSON gives no manifest and reports the source as Other.
        Assert.Null(LiveryManifest.ReadFromFile(WriteManifest("{ not json"), out var detected));
        Assert.Equal(LiverySource.Other, detected);
    }

    [Fact]
    public async Task Saved_manifest_reads_back_the_same()
    {
        // Placeholder content that Save overwrites.
        var file = WriteManifest("{}");
        var original = new EagleDynamicsLiveryManifest
        {
            Id = 42, Name = "Viper", Unit = "F-16C_50", Author = "Pilot", Version = "v2", DownloadUrl = "https://files.example/viper.zip",
            DateInstalled = new DateOnly(2026, 12, 1), SizeOnDisk = 12, Path = Path.GetDirectoryName(file),
        };

        await original.Save(TestEnvironment.AppVersion);
        var read = Assert.IsType<EagleDynamicsLiveryManifest>(LiveryManifest.ReadFromFile(file, out _));

        // DownloadUrl is not read back, yet the two still compare equal.
        Assert.Equal(original, read);
        Assert.Equal((42, "Viper", "Pilot", "v2", 12u), (read.Id, read.Name, read.Author, read.Version, read.SizeOnDisk));
        Assert.Equal(new DateOnly(2026, 12, 1), read.DateInstalled);
        Assert.Equal(TestEnvironment.AppVersion, read.AppVersion);
        Assert.Null(read.DownloadUrl);
    }

    [Fact]
    public async Task Saving_again_keeps_the_first_app_version_unless_forced()
    {
        var manifest = new LiveryManifest { Name = "Viper", Path = Path.GetDirectoryName(WriteManifest("{}")) };
        await manifest.Save(new Version(0, 1, 0));
        // The second save keeps the first AppVersion. Only forceAppVersion replaces it.
        await manifest.Save(new Version(0, 2, 0));
        Assert.Equal(new Version(0, 1, 0), manifest.AppVersion);
        await manifest.Save(new Version(0, 2, 0), forceAppVersion: true);
        Assert.Equal(new Version(0, 2, 0), LiveryManifest.ReadFromFile(Path.Combine(manifest.Path!, "manifest.json"), out _)!.AppVersion);
    }
}
