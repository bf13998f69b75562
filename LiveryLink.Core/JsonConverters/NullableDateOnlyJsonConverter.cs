/*
 * Converts nullable DateOnly values to and from JSON strings in the invariant "yyyy-MM-dd" form.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LiveryLink.Core.JsonConverters;

public class NullableDateOnlyJsonConverter : JsonConverter<DateOnly?>
{
    private const string Format = "yyyy-MM-dd";

    public override DateOnly? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var dateString = reader.GetString();
        // Text must be exactly a four-digit year, two-digit month and two-digit day joined by
        // hyphens, or ParseExact throws.
        return DateOnly.ParseExact(dateString!, Format, CultureInfo.InvariantCulture);
    }

    public override void Write(Utf8JsonWriter writer, DateOnly? value, JsonSerializerOptions options)
    {
        if (value is null)
        {
            return;
        }
        writer.WriteStringValue(value.Value.ToString(Format, CultureInfo.InvariantCulture));
    }
}
