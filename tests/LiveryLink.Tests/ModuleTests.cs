using LiveryLink.Core;
using Xunit;

namespace LiveryLink.Tests;

/// <summary>
/// Which module a livery belongs to: by unit folder, then by the texture parts of its description.
/// </summary>
public class ModuleTests
{
    [Theory]
    [InlineData("F-16C_50", "F-16C Viper")]
    [InlineData("f-16c bl.50", "F-16C Viper")]
    [InlineData("A-10C", "A-10C II Tank Killer")]
    [InlineData("Su-27", null)]
    public void Module_is_found_by_unit_or_alternative_unit(string unit, string? name)
    {
        Assert.Equal(name, ModuleDefinition.ByUnitName(unit)?.Name);
    }

    [Fact]
    public void Module_is_found_by_texture_parts_when_the_unit_is_unknown()
    {
        // The unit is unknown, so the parts decide. "cockpit_glass" matches nothing, and the
        // second part does.
        var manifest = new LiveryManifest { Unit = "Viper pack", Parts = ["cockpit_glass", "F16_bl50_Main_1"] };

        Assert.Equal("F-16C Viper", manifest.Module?.Name);
        Assert.Equal(AircraftType.Rotary, new LiveryManifest { Parts = ["AH-64D_tail"] }.Module?.AircraftType);
        Assert.Null(new LiveryManifest { Parts = ["nothing_known"] }.Module);
    }

    [Fact]
    public void Installed_modules_are_listed_once_and_unknown_ones_are_community_mods()
    {
        var viper = new ModuleDefinition { Name = "f-16c viper", Units = ["F-16C_50"] };
        var mod = new ModuleDefinition { Name = "A-4E Skyhawk", Units = ["A-4E-C"] };
        // The user mod differing only by case is listed once, with the core name. A module found
        // only among user mods counts as a community mod.
        var modules = new ModuleCollection { CoreMods = [ModuleDefinition.ByUnitName("F-16C_50")!], UserMods = [viper, mod] };

        Assert.Equal(["F-16C Viper", "A-4E Skyhawk"], modules.AllModules.Select(m => m.Name));
        Assert.False(new LiveryManifest { Module = viper }.IsCommunityMod());
        Assert.True(new LiveryManifest { Module = mod }.IsCommunityMod());
    }
}
