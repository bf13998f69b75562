/*
 * Converts DateOnly to and from JSON strings in the fixed form "yyyy-MM-dd", independent of the
 * current culture.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LiveryLink.Core.JsonConverters;

public class DateOnlyJsonConverter : JsonConverter<DateOnly>
{
    private const string Format = "yyyy-MM-dd";

    public override DateOnly Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Any other shape or a non-string token makes ParseExact or GetString throw.
        return DateOnly.ParseExact(reader.GetString()!, Format, CultureInfo.InvariantCulture);
    }

    public override void Write(Utf8JsonWriter writer, DateOnly value, JsonSerializerOptions options)
    {
        writer.WriteStringValue(value.ToString(Format, CultureInfo.InvariantCulture));
    }
}
