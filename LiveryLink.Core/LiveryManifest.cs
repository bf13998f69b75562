/*
 * Describes one installed livery and persists it as manifest.json in its folder. ReadFromFile
 * parses the JSON once to pick a source from its properties, deserialises into the matching
 * manifest type, then fills Path, Unit and HasDescriptionFile from the file's folder. Save writes
 * the record back to that same folder. Module is resolved lazily, first from Unit and then from
 * the texture names in Parts, and the result is cached. Equality and hashing rest on Source,
 * IdString, Name, Unit and Path only.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Serialization;

using LiveryLink.Core.Comparers;
using LiveryLink.Core.JsonConverters;
using LiveryLink.Core.Manifests;
using LiveryLink.Network;
using Sentry;

namespace LiveryLink.Core;

[DebuggerDisplay("{DebuggerDisplay,nq}")]
public record LiveryManifest
{
    private string DebuggerDisplay => $"[{GetType().Name}/{Source}] {Name} ({Module?.Name})";

    public LiveryManifest() { }

    /// <summary>
    /// Copy constructor for with-expressions and derived records; it also copies both cache fields,
    /// so a copy keeps an already resolved module and folder, while Parts, images and
    /// PossibleModules are shared by reference.
    /// </summary>
    protected LiveryManifest(LiveryManifest original)
    {
        Source = original.Source;
        Version = original.Version;
        Url = original.Url;
        Name = original.Name;
        Author = original.Author;
        Unit = original.Unit;
        SizeOnDisk = original.SizeOnDisk;
        IsManualInstall = original.IsManualInstall;
        IsUpdate = original.IsUpdate;
        LiveryCount = original.LiveryCount;
        DateInstalled = original.DateInstalled;
        DownloadUrl = original.DownloadUrl;
        Cover = original.Cover;
        Thumbnail = original.Thumbnail;
        AppVersion = original.AppVersion;
        Path = original.Path;
        HasDescriptionFile = original.HasDescriptionFile;
        Parts = original.Parts;
        PossibleModules = original.PossibleModules;
        liveryFolder = original.liveryFolder;
        moduleDefinition = original.moduleDefinition;
    }

    private string? liveryFolder;

    /// <summary>
    /// Cache behind Module; a lookup that finds nothing stores null, so the next read searches
    /// again.
    /// </summary>
    private ModuleDefinition? moduleDefinition;

    public virtual LiverySource Source { get; set; }

    public virtual string IdString => string.Empty;

    public virtual bool CanShare => false;

    public string? Version { get; set; }

    public virtual string? Url { get; set; }

    public string? Name { get; set; }

    public string? Author { get; set; }

    [JsonIgnore]
    public ModuleDefinition? Module
    {
        // The Unit lookup wins, and texture parts are scanned only when it finds nothing; that
        // scan also fills PossibleModules when no part points to a single module.
        get => moduleDefinition ??= ModuleDefinition.ByUnitName(Unit)
            ?? GetModuleFromTextureParts();
        set => moduleDefinition = value;
    }

    /// <summary>
    /// The name of the module as defined by the user
    /// </summary>
    [JsonIgnore]
    public string? Unit { get; set; }

    public uint SizeOnDisk { get; set; }

    public bool IsManualInstall { get; set; }

    [JsonIgnore]
    public bool WasShared => !IsManualInstall;

    [JsonIgnore]
    public bool IsUpdate { get; set; }

    public int? LiveryCount { get; set; }

    [JsonConverter(typeof(DateOnlyJsonConverter))]
    public DateOnly? DateInstalled { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public virtual string? DownloadUrl { get; set; }

    [JsonIgnore]
    public LiveryImage? Cover { get; set; }
    [JsonIgnore]
    public LiveryImage? Thumbnail { get; set; }

    public Version? AppVersion { get; set; }

    [JsonIgnore]
    public string? Path { get; set; }

    /// <summary>
    /// Gets the current working folder for this definition.
    /// </summary>
    [JsonIgnore]
    public string LiveryFolder
        => Path == null
            ? string.Empty
            : liveryFolder ??= Path.GetLiveryDetailsFromPath().Item2;

    [JsonIgnore]
    public bool HasDescriptionFile { get; set; }

    [JsonIgnore]
    public IEnumerable<string> Parts { get; set; } = Array.Empty<string>();

    [JsonIgnore]
    public IEnumerable<ModuleDefinition> PossibleModules { get; private set; } = Array.Empty<ModuleDefinition>();

    public override int GetHashCode() => (Source, IdString, Name, Unit, Path).GetHashCode();

    /// <summary>
    /// Compares only the five values that GetHashCode combines, so manifests differing only in
    /// Version, Author or images are equal and hash alike.
    /// </summary>
    public virtual bool Equals(LiveryManifest? other)
        => other is not null && (ReferenceEquals(this, other) ||
            (other.Source == Source
            && other.IdString == IdString
            && other.Name == Name
            && other.Unit == Unit
            && other.Path == Path));

    /// <summary>
    /// Only JsonException is caught, giving null with detectedSource set to Other; errors reading
    /// the file reach the caller. Unit is never read from JSON and is always taken from the folder
    /// path.
    /// </summary>
    public static LiveryManifest? ReadFromFile(string filename, out LiverySource detectedSource)
    {
        var json = string.Empty;
        try
        {
            json = File.ReadAllText(filename);

            using var document = JsonDocument.Parse(json);
            detectedSource = DiscoverSource(document.RootElement);

            // For example, a root with no usable Source but an Id property maps to UserFiles and
            // an EagleDynamicsLiveryManifest, while Unknown and Other fall back to the base
            // record.
            LiveryManifest? manifest = detectedSource switch
            {
                LiverySource.UserFiles => JsonSerializer.Deserialize<EagleDynamicsLiveryManifest>(json, JsonConfig.HumanReadable),
                LiverySource.GoogleDrive => GoogleDriveLiveryManifest.ParseJson(json),
                _ => JsonSerializer.Deserialize<LiveryManifest>(json, JsonConfig.HumanReadable),
            };

            if (manifest is not null)
            {
                var path = System.IO.Path.GetDirectoryName(filename);
                manifest.Path = path;
                manifest.Unit = path?.GetUnitFromPath();
                manifest.HasDescriptionFile = File.Exists(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(filename)!, "description.lua"));
                return manifest;
            }

            SentrySdk.CaptureMessage("Couldn't determine manifest Source", s => { s.SetExtra("json", json); s.SetExtra("filename", filename); }, SentryLevel.Error);
            return null;
        }
        catch (JsonException ex)
        {
            SentrySdk.CaptureException(ex, s => { s.SetExtra("json", json); s.SetExtra("filename", filename); });
            detectedSource = LiverySource.Other;
            return null;
        }
    }

    /// <summary>
    /// An explicit Source wins when it parses case-insensitively to a non-zero member, so
    /// "googledrive" gives GoogleDrive; otherwise the markers Id, FileId and empty Author are tried
    /// in that order, with Unknown last.
    /// </summary>
    private static LiverySource DiscoverSource(JsonElement root)
    {
        if (root.TryGetProperty(nameof(Source), out var source) &&
            Enum.TryParse(source.GetString(), true, out LiverySource value) &&
            value != default)
        {
            return value;
        }

        if (root.TryGetProperty(nameof(EagleDynamicsLiveryManifest.Id), out _)) return LiverySource.UserFiles;
        if (root.TryGetProperty(nameof(GoogleDriveLiveryManifest.FileId), out _)) return LiverySource.GoogleDrive;
        // An Author property that is present but empty marks the Other source; an Author that is
        // missing does not.
        if (root.TryGetProperty(nameof(Author), out var authorProperty) && string.IsNullOrEmpty(authorProperty.GetString())) return LiverySource.Other;
        return LiverySource.Unknown;
    }

    /// <summary>
    /// AppVersion is updated even when Path is null and nothing is written. Without
    /// forceAppVersion, an existing version is kept and only a null one takes appVersion. Only the
    /// thumbnail is written, and an existing thumbnail file is left as is.
    /// </summary>
    public virtual async Task Save(Version? appVersion = null, bool forceAppVersion = false, bool includeImages = false)
    {
        if (forceAppVersion)
        {
            AppVersion = appVersion;
        }
        else
        {
            AppVersion ??= appVersion;
        }

        if (Path is null) return;
        if (includeImages)
        {
            if (Thumbnail is not null) await Thumbnail.Save(Path);
        }

        var json = JsonSerializer.Serialize(this, JsonConfig.HumanReadable);
        await File.WriteAllTextAsync(System.IO.Path.Combine(Path, "manifest.json"), json);
    }

    /// <summary>
    /// Parts are scanned in order against every default module, and the first part matched by
    /// exactly one module decides. Example: part a matches M1 and M2, part b only M2, so M2 is
    /// returned at b. If no part is unique, the distinct candidates go to PossibleModules and null
    /// is returned.
    /// </summary>
    private ModuleDefinition? GetModuleFromTextureParts()
    {
        if (!Parts.Any())
        {
            return null;
        }
        Dictionary<string, List<ModuleDefinition>> matchedModules = new();
        foreach (string part in Parts)
        {
            foreach (ModuleDefinition module in Default.ModuleDefinitions)
            {
                if (module.IsForThisModule(part))
                {
                    if (matchedModules.TryGetValue(part, out List<ModuleDefinition>? table))
                    {
                        table.Add(module);
                    }
                    else
                    {
                        matchedModules.Add(part, new List<ModuleDefinition>(1) { module });
                    }
                }
            }

            if (matchedModules.TryGetValue(part, out List<ModuleDefinition>? value) && value.Count == 1)
            {
                return value[0];
            }
        }
        PossibleModules = [.. matchedModules.SelectMany(m => m.Value).Distinct()];
        return null;
    }
}
