/*
 * Reads a Guid from a JSON string with the Guid constructor, which accepts hyphenated and other
 * standard forms; writes the value as 32 hex digits without hyphens or braces ("N" format).
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LiveryLink.JsonConverters;

public class UcidJsonConverter : JsonConverter<Guid>
{
    public override Guid Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        return new Guid(reader.GetString());
    }

    public override void Write(Utf8JsonWriter writer, Guid value, JsonSerializerOptions options)
    {
        writer.WriteStringValue(value.ToString("N"));
    }
}
