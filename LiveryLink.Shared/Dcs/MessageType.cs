/*
 * Message kinds, from server start through connect, slot and takeoff, plus Unknown.
 */
namespace LiveryLink.Dcs {

	public enum MessageType {
		Starting,
		Started,
		Disconnect,
		Connect,
		Slot,
		TakeOff,
		Unknown
	}
}
