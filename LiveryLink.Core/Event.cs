/*
 * Acts as an application-wide static event hub: code anywhere calls a static raise method such as
 * Notify.Error or Server.Connected, and every subscriber to the matching event receives the
 * payload. Events are grouped by area into nested classes for notifications, the game process,
 * updates, the livery browser, livery installs and the server link. Each event starts with an
 * empty delegate, so raising it with no subscribers does nothing instead of throwing. Every raise
 * passes null as the sender, and because the events are static, handlers stay attached until they
 * unsubscribe.
 */
using LiveryLink.Dcs.Messages;
using LiveryLink.Network;

namespace LiveryLink.Core;

public static class Event
{
	public static class Notify
	{
		public static event EventHandler<string> OnInfo = delegate { };
		public static event EventHandler<string> OnSuccess = delegate { };
		public static event EventHandler<string> OnError = delegate { };
		public static event EventHandler<Exception> OnException = delegate { };
		public static event EventHandler<string> OnSharesAccepted = delegate { };
		public static event EventHandler<LiveryImage> OnShareLinkCopied = delegate { };

		public static void Info(string message)
		{
			// The sender is always null because the raiser is static, so handlers should rely only
			// on the message argument.
			OnInfo(null, message);
		}

		public static void Success(string message)
		{
			OnSuccess(null, message);
		}

		public static void Error(string message)
		{
			OnError(null, message);
		}

		public static void Exception(Exception exception)
		{
			OnException(null, exception);
		}

		public static void SharesAccepted(string recipient)
		{
			OnSharesAccepted(null, recipient);
		}

		public static void ShareLinkCopied(LiveryImage thumbnail)
		{
			OnShareLinkCopied(null, thumbnail);
		}
	}

	public static class Dcs
	{
		public static event EventHandler OnProcessExited = delegate { };
		public static event EventHandler<ConnectToServerMessage> OnConnect = delegate { };
		public static event EventHandler OnDisconnect = delegate { };

		public static void Exited()
		{
			// Process exit carries no payload, so EventArgs.Empty is passed.
			OnProcessExited(null, EventArgs.Empty);
		}

		public static void Connect(ConnectToServerMessage message)
		{
			OnConnect(null, message);
		}

		public static void Disconnect()
		{
			OnDisconnect(null, EventArgs.Empty);
		}
	}

	public static class Update
	{
		/// <summary>
		/// The named tuple lets a handler read the new version and the URI it is offered at from
		/// one argument.
		/// </summary>
		public static event EventHandler<(Version version, Uri uri)> OnAvailable = delegate { };
		/// <summary>
		/// After a download the tuple carries the local full path instead of a URI.
		/// </summary>
		public static event EventHandler<(Version version, string fullPath)> OnDownloaded = delegate { };

		public static void Available(Version version, Uri uri)
		{
			OnAvailable(null, (version, uri));
		}

		public static void Downloaded(Version version, string fullPath)
		{
			OnDownloaded(null, (version, fullPath));
		}
	}

	public static class Browser
	{
		public static event EventHandler OnLiveriesLoaded = delegate { };
		public static event EventHandler OnLiveryAdded = delegate { };
		public static event EventHandler OnReload = delegate { };
		/// <summary>
		/// Passes the chosen tagging mode: Simple, ByCoalition or None.
		/// </summary>
		public static event EventHandler<TagLiveries> OnRefreshLiveryTags = delegate { };

		public static void LiveriesLoaded()
		{
			OnLiveriesLoaded(null, EventArgs.Empty);
		}

		public static void LiveryAdded()
		{
			OnLiveryAdded(null, EventArgs.Empty);
		}

		public static void Reload()
		{
			OnReload(null, EventArgs.Empty);
		}

		public static void RefreshLiveryTags(TagLiveries tagInstalledLiveries)
		{
			OnRefreshLiveryTags(null, tagInstalledLiveries);
		}
	}

	public static class Livery
	{
		public static event EventHandler<LiveryManifest[]> OnInstalled = delegate { };
		public static event EventHandler<LiveryManifest> OnReceived = delegate { };

		/// <summary>
		/// The automatic path raises OnReceived with a single manifest, while the manual path below
		/// raises OnInstalled; the method names do not match the event names.
		/// </summary>
		public static void InstalledAutomatically(LiveryManifest manifest)
		{
			OnReceived(null, manifest);
		}

		/// <summary>
		/// Because of params, one or several manifests can be passed; a call with no arguments
		/// gives handlers an empty array.
		/// </summary>
		public static void InstalledManually(params LiveryManifest[] manifests)
		{
			OnInstalled(null, manifests);
		}
	}

	public static class Server
	{
		/// <summary>
		/// The server name is null when Connected is called without an argument.
		/// </summary>
		public static event EventHandler<string?> OnConnect = delegate { };
		public static event EventHandler<LiveryShare> OnLiveryReceived = delegate { };
		public static event EventHandler<string> OnMessageReceived = delegate { };
		public static event EventHandler<string> OnDisconnect = delegate { };

		public static void Connected(string? serverName = null)
		{
			OnConnect(null, serverName);
		}

		public static void LiveryReceived(LiveryShare share)
		{
			OnLiveryReceived(null, share);
		}

		public static void MessageReceived(string message)
		{
			OnMessageReceived(null, message);
		}

		public static void Disconnected(string? message = null)
		{
			// A null message becomes string.Empty, so OnDisconnect handlers never receive null
			// even though the parameter allows it.
			OnDisconnect(null, message ?? string.Empty);
		}
	}
}
