/*
 * Builds zip archives in memory with Zip and ViperZip and writes them into fresh folders. Each
 * archive is installed through the extractor and installer from TestEnvironment.LiveryServices
 * into the configured DCS liveries folder. AssertInstalled then checks the texture, manifest.json
 * and the rewritten description.lua under the unit and livery folder. Cases cover a pack with two
 * units, a 7z file from the test Data folder, an archive inside an archive with the
 * ExtractNestedArchives switch, and refusals for a missing description.lua, unreadable data, a
 * path leaving the unit folder and an unknown extension.
 */
using System.IO.Compression;
using System.Text;
using LiveryLink.Common.Exceptions;
using LiveryLink.Core;
using LiveryLink.Core.Installer;
using LiveryLink.Core.Installer.Extraction;
using LiveryLink.Network;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace LiveryLink.Tests;

/// <summary>
/// Installing from an archive file: the extractor the provider picks, then the installer, as
/// LiveryInstallService.InstallFromFile joins them.
/// </summary>
public class InstallTests
{
    /// <summary>
    /// This description is public because DescriptionFileModifierTests reuses it; it names the
    /// livery "My Viper" and lists one country.
    /// </summary>
    public const string Description = "livery = {\n\t{\"F16_bl50_Main_1\", 0, \"viper_main\", false};\n}\nname = \"My Viper\"\ncountries = {\"USA\"}\n";

    public static byte[] Zip(params (string Name, byte[] Data)[] entries)
    {
        using var memory = new MemoryStream();
        // The ZipArchive writes its central directory when disposed, so it must be closed before
        // ToArray; leaveOpen true keeps the MemoryStream usable after that.
        using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
        {
            foreach (var (name, data) in entries)
            {
                using var stream = zip.CreateEntry(name).Open();
                stream.Write(data);
            }
        }
        return memory.ToArray();
    }

    /// <summary>
    /// The folder prefix puts both entries under unit/livery; a prefix such as "F-16C_50/../" moves
    /// them out of the unit folder.
    /// </summary>
    public static byte[] ViperZip(string folder = "F-16C_50/My Livery/")
        => Zip((folder + "description.lua", Encoding.UTF8.GetBytes(Description)), (folder + "viper_main.dds", [1, 2, 3]));

    private static async Task<string> InstallFromFile(string archive, Action<AppSettings>? change = null)
    {
        var settings = TestEnvironment.ConfigureSettings(change);
        using var services = TestEnvironment.LiveryServices(settings, new FakeWebHandler());
        // A local, manual-install manifest is why AssertInstalled expects the "•" prefix, order
        // -255 and an empty countries table.
        var manifest = new LiveryManifest { Source = LiverySource.Local, IsManualInstall = true };
        var extractor = services.GetRequiredService<LiveryExtractorProvider>().Create(archive, null);
        // One archive can yield several liveries, and each is installed on its own.
        foreach (var livery in await extractor.GetLiveriesFromArchive(archive, manifest))
        {
            await services.GetRequiredService<ILiveryInstaller>().InstallAsync(livery, settings.Instance.DcsLiveriesFolder!);
        }
        return settings.Instance.DcsLiveriesFolder!;
    }

    private static string WriteArchive(string name, byte[] bytes)
    {
        var path = Path.Combine(TestEnvironment.NewFolder(), name);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    private static void AssertInstalled(string liveriesFolder, string liveryFolder, string texture, string unit = "F-16C_50", string name = "My Viper")
    {
        var folder = Path.Combine(liveriesFolder, unit, liveryFolder);
        Assert.True(File.Exists(Path.Combine(folder, texture)));
        var manifest = LiveryManifest.ReadFromFile(Path.Combine(folder, "manifest.json"), out _)!;
        Assert.Equal(name, manifest.Name);
        Assert.Equal(unit, manifest.Unit);
        var description = File.ReadAllText(Path.Combine(folder, "description.lua"));
        Assert.Contains($"name = \"• {name}\"", description);
        Assert.Contains("countries = {}", description);
        Assert.Contains("order = -255", description);
    }

    [Fact]
    public async Task Zip_archive_installs_each_livery_in_its_own_unit_folder_with_its_own_manifest()
    {
        // The Hornet description has no name line, so AssertInstalled expects the livery folder
        // name, "VFA-Hornet", as the name.
        var hornet = "FA-18C_hornet/VFA-Hornet/";
        var archive = Zip(("F-16C_50/My Livery/description.lua", Encoding.UTF8.GetBytes(Description)), ("F-16C_50/My Livery/viper_main.dds", [1, 2, 3]),
            (hornet + "description.lua", Encoding.UTF8.GetBytes("livery = {\n\t{\"f18c1\", 0, \"hornet_main\", false};\n}\ncountries = {\"USA\"}\n")),
            (hornet + "hornet_main.dds", [4, 5, 6]));
        var liveries = await InstallFromFile(WriteArchive("pack.zip", archive));
        AssertInstalled(liveries, "My Livery", "viper_main.dds");
        AssertInstalled(liveries, "VFA-Hornet", "hornet_main.dds", "FA-18C_hornet", "VFA-Hornet");
    }

    [Fact]
    public async Task Seven_zip_archive_is_installed()
    {
        var liveries = await InstallFromFile(Path.Combine(AppContext.BaseDirectory, "Data", "viper.7z"));
        AssertInstalled(liveries, "Seven Viper", "viper_main.dds");
    }

    [Fact]
    public async Task Nested_archive_is_installed_unless_nested_extraction_is_off()
    {
        var folder = "F-16C_50/My Livery/";
        // The texture is 2 MiB of zeros; the expected SizeOnDisk of 2 below counts whole
        // mebibytes, with the description's few bytes not raising it to 3.
        var viper = Zip((folder + "description.lua", Encoding.UTF8.GetBytes(Description)), (folder + "viper_main.dds", new byte[2 * 1024 * 1024]));
        // The outer zip holds only the inner zip, under a "pack/" folder, so the livery is found
        // only by extracting the nested archive.
        var outer = WriteArchive("pack.zip", Zip(("pack/viper.zip", viper)));
        var liveries = await InstallFromFile(outer);
        AssertInstalled(liveries, "My Livery", "viper_main.dds");
        Assert.Equal(2u, LiveryManifest.ReadFromFile(Path.Combine(liveries, "F-16C_50", "My Livery", "manifest.json"), out _)!.SizeOnDisk);

        var error = await Assert.ThrowsAsync<InvalidLiveryException>(() => InstallFromFile(outer, s => s.ExtractNestedArchives = false));
        Assert.Contains("Nested archives", error.Message);
    }

    [Fact]
    public async Task Archive_without_description_or_unreadable_is_refused()
    {
        var archive = WriteArchive("textures.zip", Zip(("F-16C_50/My Livery/viper_main.dds", [1])));
        await Assert.ThrowsAsync<InvalidLiveryException>(() => InstallFromFile(archive));
        // Four bytes named .rar are not a readable archive, and this is reported as the same
        // exception as a missing description.
        await Assert.ThrowsAsync<InvalidLiveryException>(() => InstallFromFile(WriteArchive("broken.rar", [1, 2, 3, 4])));
    }

    [Fact]
    public async Task Livery_folder_outside_the_unit_folder_is_refused()
    {
        var archive = WriteArchive("escape.zip", ViperZip("F-16C_50/../"));
        // This path escape is reported as InvalidDataException, not as InvalidLiveryException.
        await Assert.ThrowsAsync<InvalidDataException>(() => InstallFromFile(archive));
    }

    [Fact]
    public void Unknown_archive_type_is_refused()
    {
        var settings = TestEnvironment.ConfigureSettings();
        using var services = TestEnvironment.LiveryServices(settings, new FakeWebHandler());
        // The extractor is chosen from the file name alone, so this throws for .tar even though no
        // such file exists.
        Assert.Throws<InvalidLiveryException>(() => services.GetRequiredService<LiveryExtractorProvider>().Create("livery.tar", null));
    }
}
