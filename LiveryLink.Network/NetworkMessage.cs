/*
 * Wraps a payload in an untyped Content object tagged by Type.
 */
namespace LiveryLink.Network;

public class NetworkMessage
{
    public MessageType Type { get; set; } = MessageType.Unknown;
    
    /// <summary>
    /// Marked as an error, so any code that references this property fails to compile.
    /// </summary>
    [Obsolete("Use HandshakeContent.Version", true)]
    public Version Version { get; set; } = null!;
    
    public object? Content { get; set; }
}
