/*
 * Runs DescriptionFileModifier on description.lua text, converted to UTF-8 bytes and back. The
 * tests cover how the TagInstalledLiveries mode prefixes the name on a manual install ("•" for
 * Simple, "★" for ByCoalition, nothing for None). They also check that a livery that is not a
 * manual install gets order -254 and countries { "none" }, what is appended when name, order and
 * countries are missing, and that existing prefixes are replaced or removed rather than stacked.
 */
using System.Text;
using LiveryLink.Core;
using LiveryLink.Core.Installer.Extraction;
using LiveryLink.Core.Tracing;
using Xunit;

namespace LiveryLink.Tests;

public class DescriptionFileModifierTests
{
    /// <summary>
    /// IsManualInstall false is how these tests model a livery that arrived by sharing rather than
    /// by a manual install.
    /// </summary>
    private static LiveryManifest Viper(bool manual = true) => new() { Name = "Viper", Unit = "F-16C_50", IsManualInstall = manual };

    private static string Modify(string description, TagLiveries tag, LiveryManifest manifest)
    {
        var settings = TestEnvironment.ConfigureSettings(s => s.TagInstalledLiveries = tag);
        var bytes = new DescriptionFileModifier(settings, new LiveryTracer()).GetModifiedDescriptionFileBytes(Encoding.UTF8.GetBytes(description), manifest);
        return Encoding.UTF8.GetString(bytes);
    }

    [Theory]
    [InlineData(TagLiveries.Simple, "name = \"• My Viper\"")]
    [InlineData(TagLiveries.ByCoalition, "name = \"★ My Viper\"")]
    [InlineData(TagLiveries.None, "name = \"My Viper\"")]
    public void Installed_name_is_tagged_by_mode(TagLiveries tag, string name)
    {
        var manifest = Viper();
        var description = Modify(InstallTests.Description, tag, manifest);

        Assert.Contains(name, description);
        // Viper() sets the manifest name to "Viper", so this assertion shows the modifier copies
        // the description's name, "My Viper", back into the manifest without the prefix.
        Assert.Equal("My Viper", manifest.Name);
    }

    [Fact]
    public void Shared_liveries_sort_apart_and_show_for_no_country()
    {
        var description = Modify("name = \"Viper\"\n-- order = 3\ncountries = {\"USA\", \"BEL\"}\n", TagLiveries.None, Viper(manual: false));

        // The commented-out "-- order = 3" is replaced by a live order line; a shared livery gets
        // -254, while a manual install gets -255.
        Assert.Contains("order = -254", description);
        Assert.DoesNotContain("--", description);
        Assert.Contains("countries = { \"none\" }", description);
        // Running the modifier again on its own output must change nothing, so repeated installs
        // do not stack changes.
        Assert.Equal(description, Modify(description, TagLiveries.None, Viper(manual: false)));
    }

    [Fact]
    public void Missing_name_order_and_countries_are_appended()
    {
        // The description has no name, order or countries, so all three are appended: the name
        // comes from the manifest with the slash dropped ("Vi/per" becomes "• Viper"), the lines
        // are joined with Environment.NewLine, and this manual install gets an empty countries
        // table.
        var description = Modify("livery = {}\n", TagLiveries.Simple, Viper() with { Name = "Vi/per" });

        Assert.EndsWith("name = \"• Viper\"" + Environment.NewLine + "order = -255" + Environment.NewLine + "countries = {}", description);
    }

    [Fact]
    public void Existing_tags_are_replaced_or_removed_not_stacked()
    {
        var settings = TestEnvironment.ConfigureSettings();
        var modifier = new DescriptionFileModifier(settings, new LiveryTracer());
        // Both name and name_ru lines carry prefixes, one of them doubled, so the assertions show
        // that every name line is rewritten and that repeated bullets collapse.
        const string tagged = "name = \"• • My Viper\"\nname_ru = \"• My Viper\"";

        Assert.Equal("name = \"★ My Viper\"\nname_ru = \"★ My Viper\"", modifier.AddOrRemoveBulletPrefix(tagged, Viper(), TagLiveries.ByCoalition));
        Assert.Equal("name = \"My Viper\"\nname_ru = \"My Viper\"", modifier.AddOrRemoveBulletPrefix(tagged, Viper(), TagLiveries.None));
    }
}
