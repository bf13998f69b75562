/*
 * Lists message kinds; Unknown is the zero default that NetworkMessage.Type starts with.
 */
namespace LiveryLink.Network;

public enum MessageType
{
    Unknown,
    Handshake,
    Request,
    Share,
    Version,
    Slot,
    Received
}
