/*
 * Rewrites a livery's description text to set its name tag, list order and countries, and reads
 * texture part names from it. GetModifiedDescriptionFileBytes decodes the bytes, edits the name,
 * order and countries entries with the generated regexes, appends any the text lacked, and returns
 * UTF-8 bytes. AddOrRemoveBulletPrefix redoes only the name tag on text already installed. When
 * either method finds a different name in the text, it writes that name back into the passed
 * manifest, so the caller's manifest changes as a side effect.
 */
using LiveryLink.Common.Config;
using LiveryLink.Core.Tracing;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace LiveryLink.Core.Installer.Extraction;

public partial class DescriptionFileModifier : IDescriptionFileModifier
{
    private readonly ILiveryTracer _trace;

    private const string _simplePrefix = "•";
    private static readonly char[] _invalidChars = Path.GetInvalidFileNameChars();

    public ISettings<AppSettings> Settings { get; }

    public DescriptionFileModifier(ISettings<AppSettings> settings, ILiveryTracer trace)
    {
        Settings = settings;
        _trace = trace;
    }

    public byte[] GetModifiedDescriptionFileBytes(byte[] data, LiveryManifest manifest)
    {
        string prefix = _simplePrefix;
        try
        {
            // Simple gives "• ", ByCoalition gives the module's own prefix plus a space, and None
            // gives an empty prefix; if the switch throws, prefix keeps the bare bullet with no
            // trailing space.
            prefix = Settings.Instance.TagInstalledLiveries switch
            {
                TagLiveries.Simple => _simplePrefix + " ",
                TagLiveries.ByCoalition => manifest.Module.Prefix + " ",
                _ => string.Empty,
            };
        }
        catch
        { }

        // Numbers greater than 0 seem to go to the front
        // 0 actually seems to be the default place
        // Numbers smaller than 0 seem to go to the back
        var order = manifest.IsManualInstall ? "order = -255" : "order = -254";
        var countries = manifest.IsManualInstall ? "countries = {}" : "countries = { \"none\" }";
        var contents = Encoding.Default.GetString(data);

        _trace.DescriptionRead(contents);

        var nameMatch = NameRegex().Match(contents);
        // The last group is livery_name, since .NET numbers named groups after the unnamed prefix
        // group; only the first name or name_ru match is used.
        if (nameMatch.Success && nameMatch.Groups.Count > 1)
        {
            // Update the manifest with the actual name from the description file
            if (!manifest.Name.Equals(nameMatch.Groups[nameMatch.Groups.Count - 1].Value, StringComparison.OrdinalIgnoreCase))
                manifest.Name = nameMatch.Groups[nameMatch.Groups.Count - 1].Value;
        }

        // Presence is checked before any replacement so the appends below know which entries the
        // original text lacked; both patterns also match a line commented out with --.
        var orderExists = OrderRegex().IsMatch(contents);
        var countriesExists = CountriesRegex().IsMatch(contents);

        if (Settings.Instance.TagInstalledLiveries != TagLiveries.None)
        {
            var nameFormat = "${key} = \"" + prefix + "${livery_name}\"";
            // Existing symbol prefixes are absorbed by the pattern and replaced, so tags never
            // stack: with Simple, name = "★ Eagle" becomes name = "• Eagle", and name_ru lines are
            // retagged the same way.
            contents = NameRegex().Replace(contents, nameFormat);
        }

        if (Settings.Instance.InstalledLiveriesToTop)
        {
            // The replacement drops a leading --, so a commented-out order line becomes active.
            contents = OrderRegex().Replace(contents, order);
        }

        // Always applied, unlike the name and order edits; a commented-out countries table is
        // re-enabled too.
        contents = CountriesRegex().Replace(contents, countries);

        // Append to any missing values at the end of the file - DCS won't place correctly otherwise
        var sb = new StringBuilder();
        sb.Append(contents);

        if (!nameMatch.Success)
        {
            sb.Append(Environment.NewLine);

            // Splitting on every invalid file name character and joining with no separator deletes
            // them, e.g. Eagle/Mk2 becomes EagleMk2.
            var nameWithoutInvalidChars = string.Join(null, manifest.Name.Split(_invalidChars));
            var name = Settings.Instance.TagInstalledLiveries != TagLiveries.None ? "name = \"" + prefix + nameWithoutInvalidChars + "\"" : "name = \"" + nameWithoutInvalidChars + "\"";

            sb.Append(name);
        }

        if (!orderExists)
        {
            sb.Append(Environment.NewLine);

            sb.Append(order);
        }

        if (!countriesExists)
        {
            sb.Append(Environment.NewLine);

            sb.Append(countries);
        }

        contents = sb.ToString();

        return Encoding.UTF8.GetBytes(contents);
    }

    public string AddOrRemoveBulletPrefix(string fileContents, LiveryManifest manifest, TagLiveries tagLiveries)
    {
        string prefix = _simplePrefix;
        try
        {
            prefix = tagLiveries switch
            {
                TagLiveries.Simple => _simplePrefix + " ",
                TagLiveries.ByCoalition => manifest.Module.Prefix + " ",
                _ => string.Empty,
            };
        }
        catch
        { }

        var nameMatch = NameRegex().Match(fileContents);
        if (nameMatch.Success && nameMatch.Groups.Count > 1)
        {
            // Update the manifest with the actual name from the description file
            if (!manifest.Name.Equals(nameMatch.Groups[nameMatch.Groups.Count - 1].Value, StringComparison.OrdinalIgnoreCase))
                manifest.Name = nameMatch.Groups[nameMatch.Groups.Count - 1].Value;
        }

        // With None the prefix is empty, so name = "• Eagle" becomes name = "Eagle"; this is how a
        // tag is removed.
        var nameFormat = "${key} = \"" + prefix + "${livery_name}\"";
        return NameRegex().Replace(fileContents, nameFormat);
    }

    public IEnumerable<string> GetTexturePartsFromDescription(byte[] descriptionBytes)
    {
        var contents = Encoding.Default.GetString(descriptionBytes);
        // Group 1 is the first quoted string after an opening brace when a comma follows it, so
        // {"Body", 0, "tex", false} yields Body.
        return TexturePartRegex().Matches(contents).Select(m => m.Groups[1].Value);
    }

    [GeneratedRegex("{\\s*[\"\']([^\"\']*)[\"\']\\s*,")]
    private static partial Regex TexturePartRegex();

    [GeneratedRegex(@"(?<key>name(?:_ru)?)\s*=\s*\""([•♦●◎✚☢✪★☭]\s+)*(?<livery_name>[^\""]*)\""", RegexOptions.Multiline)]
    private static partial Regex NameRegex();

    [GeneratedRegex(@"(--\s*)?order\s*=\s*-?(\d+)", RegexOptions.Multiline)]
    private static partial Regex OrderRegex();

    [GeneratedRegex(@"(--\s*)?countries\s*=\s*{[^}]*}", RegexOptions.Multiline)]
    private static partial Regex CountriesRegex();
}
