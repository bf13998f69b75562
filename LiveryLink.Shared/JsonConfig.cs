/*
 * Provides four shared serializer presets. Every preset matches property names case-insensitively
 * and uses relaxed escaping, so characters such as '<' or non-ASCII letters are written as-is. The
 * presets differ in indentation, which values they omit, and which converters they include. The
 * converter instances are created once and shared between presets.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using LiveryLink.JsonConverters;

namespace LiveryLink;

public static class JsonConfig
{
    private static readonly JsonStringEnumConverter _jsonStringEnumConverter = new JsonStringEnumConverter();
    private static readonly UcidJsonConverter _jsonUcidConverter = new UcidJsonConverter();
    private static readonly IPAddressConverter _ipAddressConverter = new ();

    /// <summary>
    /// Compact output that omits default values as well as nulls, so an int Port of 0 or a false
    /// bool is not written; this is the only preset with the IP address converter.
    /// </summary>
    public static readonly JsonSerializerOptions Default = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = false,
        IgnoreReadOnlyProperties = true,
        Converters = { _jsonStringEnumConverter, _jsonUcidConverter, _ipAddressConverter },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingDefault,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// Indented output that drops only nulls; without the IP address converter, IPAddress values
    /// get no string handling here.
    /// </summary>
    public static readonly JsonSerializerOptions HumanReadable = new JsonSerializerOptions
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        IgnoreReadOnlyProperties = true,
        Converters = { _jsonStringEnumConverter, _jsonUcidConverter },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// Indented output for settings with only the enum converter, so Guid and IP values use the
    /// serializer's built-in handling.
    /// </summary>
    public static readonly JsonSerializerOptions Config = new JsonSerializerOptions
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        IgnoreReadOnlyProperties = true,
        Converters = { _jsonStringEnumConverter },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// Uses camelCase for property names and enum strings, and reading also accepts enums sent as
    /// numbers; read-only properties and default values are still written.
    /// </summary>
    public static readonly JsonSerializerOptions ToDcs = new JsonSerializerOptions
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = false,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true), _jsonUcidConverter },
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

}
