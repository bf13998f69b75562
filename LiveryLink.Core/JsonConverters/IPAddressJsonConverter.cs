/*
 * Reads and writes IPAddress values as JSON strings, accepting any text IPAddress.Parse
 * understands.
 */
using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LiveryLink.Core.JsonConverters;

public class IPAddressJsonConverter : JsonConverter<IPAddress>
{
    public override IPAddress Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Numbers or objects are refused outright rather than converted.
        if (reader.TokenType != JsonTokenType.String)
        {
            throw new JsonException("Expected string for IP address.");
        }

        var ipString = reader.GetString();
        // Blank strings get a clear JsonException; malformed addresses still fail inside
        // IPAddress.Parse with its own exception.
        if (string.IsNullOrWhiteSpace(ipString))
        {
            throw new JsonException("IP address cannot be null or empty.");
        }
        return IPAddress.Parse(ipString);
    }

    public override void Write(Utf8JsonWriter writer, IPAddress value, JsonSerializerOptions options)
    {
        writer.WriteStringValue(value.ToString());
    }
}
