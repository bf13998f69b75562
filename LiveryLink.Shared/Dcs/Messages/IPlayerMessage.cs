/*
 * Player details on a message: optional Ucid, id, address, port and name.
 */
using System;
using System.Net;

namespace LiveryLink.Dcs.Messages {
	public interface IPlayerMessage {
		Guid? Ucid { get; }

		int Id { get; }
		IPAddress IPAddress { get; }
		int Port { get; }
		string PlayerName { get; }
	}
}
