/*
 * Stores Guid values as 32 hex digits with no hyphens or braces, and reads any string form the
 * Guid constructor accepts.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LiveryLink.Core.JsonConverters;

public class UcidJsonConverter : JsonConverter<Guid>
{
    public override Guid Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        return new Guid(reader.GetString()!);
    }

    public override void Write(Utf8JsonWriter writer, Guid value, JsonSerializerOptions options)
    {
        writer.WriteStringValue(value.ToString("N"));
    }
}
