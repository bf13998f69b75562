/*
 * Answers each message the server sends. Handshake and Version messages check versions both ways
 * and either mark the connection valid or force a disconnect. Share messages are filtered to new
 * or outdated liveries, queued for install and acknowledged. Slot messages record which units the
 * player has taken, and Request messages are answered from that record. ActiveLiveries is the
 * state these paths share: TakeUnit and each unit's folder watcher fill it, and Request reads it.
 * Client starts as null and must be set before the first message arrives, because most branches
 * use it.
 */
using System.Collections.Concurrent;
using LiveryLink.Core.FileSystem;
using LiveryLink.Core.Installer;
using LiveryLink.Core.Tracing;
using LiveryLink.Network;
using Serilog;

namespace LiveryLink.Core.Handlers;

/// <summary>
/// The client's half of the sharing protocol: answers each message the server sends.
/// </summary>
public class LinkClientHandler
{
    private readonly ILiveryBrowser _browser;
    private readonly ILiveryInstallService _installService;
    private readonly ILiverySelectionWatcherFactory _watcherFactory;
    private readonly IClientTracer _tracer;
    private readonly Version _appVersion;
    private readonly ILogger _logger;
    /// <summary>
    /// Holds one watcher per unit, with unit names compared ignoring case. This class never removes
    /// a watcher, so a unit taken again keeps the watcher it already has.
    /// </summary>
    private readonly ConcurrentDictionary<string, ILiverySelectionWatcher> _watchers = new(StringComparer.OrdinalIgnoreCase);

    public LinkClientHandler(ILiveryBrowser browser, ILiveryInstallService installService, ILiverySelectionWatcherFactory watcherFactory, IClientTracer tracer, Version appVersion, ILogger logger)
    {
        _browser = browser;
        _installService = installService;
        _watcherFactory = watcherFactory;
        _tracer = tracer;
        _appVersion = appVersion;
        _logger = logger;
    }

    /// <summary>
    /// Set after construction. Until it is set, any message that touches the client throws.
    /// </summary>
    public ILinkClient Client { get; set; } = null!;

    /// <summary>
    /// The shareable liveries of each unit the player has taken.
    /// </summary>
    public ConcurrentDictionary<string, LiveryManifest[]> ActiveLiveries { get; } = new(StringComparer.OrdinalIgnoreCase);

    public void HandleMessage(NetworkMessage message)
    {
        switch (message.Type)
        {
            case MessageType.Handshake:
                HandleHandshake(message.GetContent<HandshakeContent>()!);
                break;
            // A Version message reuses HandshakeContent and reads only its Version, which is the
            // lowest client version the server accepts. For example, app 1.2.0 against a minimum
            // of 1.3.0 is rejected and disconnected, while equal versions pass.
            case MessageType.Version:
                var minClientVersion = message.GetContent<HandshakeContent>()!.Version;
                if (_appVersion < minClientVersion) Reject(minClientVersion);
                break;
            case MessageType.Share:
                var share = message.GetContent<ShareContent>()!;
                // Only liveries the browser reports as new or outdated are kept. When none remain,
                // nothing is queued and no Received reply is sent.
                var shares = _browser.GetNewOrOutdatedShares(share.Liveries).ToArray();
                if (shares.Length == 0) break;
                _installService.Enqueue(shares);
                // The reply names the original sender and lists only the filtered liveries that
                // were queued.
                Client.SendAsync(new NetworkMessage { Type = MessageType.Received, Content = new ShareContent { Sender = share.Sender, Liveries = shares } });
                break;
            case MessageType.Received:
                Event.Notify.SharesAccepted(message.GetContent<ShareContent>()!.Sender!);
                break;
            // The answer reflects whatever RefreshActiveLiveries last stored for the unit. A unit
            // never taken gives an empty list instead of an error.
            case MessageType.Request:
                var unit = message.GetContent<LiveryShare>()!.Unit!;
                Client.SendAsync(new NetworkMessage
                {
                    Type = MessageType.Share,
                    Content = new ShareContent { Sender = Client.PlayerName, Liveries = ActiveLiveries.GetValueOrDefault(unit, []).ToShares().ToArray() }
                });
                break;
            case MessageType.Slot:
                TakeUnit(message.GetContent<LiveryShare>()!.Unit!);
                break;
            default:
                _logger.Warning("Unhandled message type {MessageType}", message.Type);
                break;
        }
    }

    /// <summary>
    /// The checks run in a fixed order: a failed handshake first, then the server's version, and
    /// only then success. IsHandshakeValid is set only on the success path.
    /// </summary>
    private void HandleHandshake(HandshakeContent content)
    {
        // A failed handshake carries only the minimum client version.
        if (content.ServerName is null)
        {
            Reject(content.Version);
            return;
        }

        // For example, a server on 1.0 with MinServerVersion 1.1 is disconnected. A server on
        // exactly 1.1 passes.
        if (content.Version < Client.MinServerVersion)
        {
            Disconnect($"The server runs Livery Link v{content.Version}, which is too old to share liveries.{Environment.NewLine}Minimum version: {Client.MinServerVersion}");
            return;
        }

        Client.IsHandshakeValid = true;
        _tracer.Connected(content, Client.PlayerName);
        Event.Server.Connected(content.ServerName);
    }

    private void Reject(Version minClientVersion)
        => Disconnect($"This server needs Livery Link v{minClientVersion} or newer to share liveries. Please update Livery Link.");

    private void Disconnect(string reason)
    {
        _logger.Warning("Disconnected by the server: {Reason}", reason);
        // Set before the event is raised and the client stops, so it already holds when
        // Disconnected listeners run.
        Client.ServerForcedDisconnect = true;
        Event.Server.Disconnected(reason);
        Client.DisconnectAndStop();
    }

    private void TakeUnit(string unit)
    {
        // Refreshing first fills ActiveLiveries at once, instead of waiting for a change in the
        // folder.
        RefreshActiveLiveries(unit);
        // The factory runs only for a unit with no watcher yet. Its Changed handler refreshes just
        // that unit.
        _watchers.GetOrAdd(unit, u =>
        {
            var watcher = _watcherFactory.Create(u);
            watcher.Changed += (_, _) => RefreshActiveLiveries(u);
            return watcher;
        });
    }

    private void RefreshActiveLiveries(string unit)
    {
        var unitFolder = Path.Combine(Settings.Instance.DcsLiveriesFolder!, unit);
        // Each subfolder of the unit folder is asked for a manifest. Folders without one are
        // dropped by OfType, and only shareable ones are kept. A missing unit folder gives an
        // empty array. The whole array is replaced at once, so a reader sees either the old list
        // or the new one.
        ActiveLiveries[unit] = Directory.Exists(unitFolder)
            ? Directory.EnumerateDirectories(unitFolder)
                .Select(path => _browser.GetLiveryManifest(path, unit))
                .OfType<LiveryManifest>()
                .Where(m => m.CanShare)
                .ToArray()
            : [];
    }
}
