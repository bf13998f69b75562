/*
 * Turns a message's Content back into text and deserializes it as T, giving default when Content
 * is null.
 */
using LiveryLink.Network;

namespace LiveryLink;

internal static class NetworkMessageExtensions
{
    public static T? GetContent<T>(this NetworkMessage message)
    {
        return message.Content == null ? default : System.Text.Json.JsonSerializer.Deserialize<T>(message.Content.ToString()!, JsonConfig.Default);
    }
}
