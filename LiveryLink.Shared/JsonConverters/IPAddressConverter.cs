/*
 * Maps IPAddress to and from a JSON string. Reading rejects any non-string token and any blank
 * string with a JsonException, while writing emits the address's text form.
 */
using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LiveryLink.JsonConverters;

public class IPAddressConverter : JsonConverter<IPAddress>
{
    public override IPAddress Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType != JsonTokenType.String)
        {
            throw new JsonException("Expected string for IP address.");
        }
        var ipString = reader.GetString();
        if (string.IsNullOrWhiteSpace(ipString))
        {
            throw new JsonException("IP address cannot be null or empty.");
        }
        // Text that is not a valid address makes IPAddress.Parse throw FormatException, not
        // JsonException.
        return IPAddress.Parse(ipString);
    }

    public override void Write(Utf8JsonWriter writer, IPAddress value, JsonSerializerOptions options)
    {
        writer.WriteStringValue(value.ToString());
    }
}
