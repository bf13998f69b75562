using System.Collections.Concurrent;
using System.Net;
using LiveryLink.Core;
using LiveryLink.Core.FileSystem;
using LiveryLink.Core.Handlers;
using LiveryLink.Core.Installer;
using LiveryLink.Core.Manifests;
using LiveryLink.Core.Tracing;
using LiveryLink.Network;
using LiveryLink.SharingServer;
using Serilog.Core;
using Xunit;

namespace LiveryLink.Tests;

/// <summary>
/// Players connected through LinkClient to the stand-in sharing server on 127.0.0.1, each client
/// joined to its handler as LinkClientProvider joins them.
/// </summary>
public sealed class SharingTests : IDisposable
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);
    private readonly int _port;
    private readonly List<LinkClient> _clients = [];
    private StandInServer? _server;

    public SharingTests()
    {
        TestEnvironment.ConfigureSettings();
        // A free port per test keeps servers from clashing.
        _port = TestEnvironment.FreePort();
    }

    /// <summary>
    /// The defaults accept any client version.
    /// </summary>
    private StandInServer StartServer(string minClientVersion = "0.0", string serverVersion = "1.0.0")
    {
        _server = new StandInServer(_port, new Version(minClientVersion), new Version(serverVersion));
        _server.Start();
        return _server;
    }

    private (LinkClient Client, Player Player) Connect(string name, params LiveryManifest[] activeLiveries)
    {
        var player = new Player();
        // The client needs the handler and the handler needs the client, so Client is set after
        // both exist.
        var handler = new LinkClientHandler(player, player, new LiverySelectionWatcherFactory(), new ClientTracer(), TestEnvironment.AppVersion, Logger.None);
        var client = new LinkClient(IPAddress.Loopback, _port, TestEnvironment.AppVersion, name, handler, player, new DcsClient(), new ClientTracer());
        handler.Client = client;
        // Liveries stored under the unit are sent with the handshake.
        if (activeLiveries.Length > 0) handler.ActiveLiveries["F-16C_50"] = activeLiveries;
        _clients.Add(client);
        // The connection is not awaited. Tests poll IsHandshakeValid instead.
        client.ConnectAsync();
        return (client, player);
    }

    /// <summary>
    /// Polls every 50 ms and fails the test once Timeout passes.
    /// </summary>
    private static async Task WaitFor(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow + Timeout;
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out");
            await Task.Delay(50);
        }
    }

    private static EagleDynamicsLiveryManifest Livery(int id, string name)
        => new() { Id = id, Name = name, Version = "v1", Unit = "F-16C_50" };

    [Fact]
    public async Task Handshake_liveries_reach_the_other_player_who_queues_the_new_ones_and_the_sharer_is_told()
    {
        StartServer();
        var accepted = new TaskCompletionSource<string>();
        EventHandler<string> onAccepted = (_, recipient) => accepted.TrySetResult(recipient);
        Event.Notify.OnSharesAccepted += onAccepted;
        try
        {
            var (bob, bobPlayer) = Connect("Bob");
            // Bob already has id 1 at v1, so only Alice's second livery is new to him.
            bobPlayer.Installed.Add((1, "v1"));
            // Bob must finish his handshake before Alice connects, so he is there to receive her
            // liveries.
            await WaitFor(() => bob.IsHandshakeValid);

            Connect("Alice", Livery(1, "Viper"), Livery(2, "Aggressor"));

            var queued = await bobPlayer.Queued.Task.WaitAsync(Timeout);
            var share = Assert.Single(queued);
            Assert.Equal(2, share.Id);
            Assert.Equal("Aggressor", share.Name);
            Assert.Equal(LiverySource.UserFiles, share.Source);
            // The sharer is told the recipient's name.
            Assert.Equal("Bob", await accepted.Task.WaitAsync(Timeout));
        }
        finally
        {
            Event.Notify.OnSharesAccepted -= onAccepted;
        }
    }

    [Fact]
    public async Task Slotted_unit_liveries_are_sent_when_the_server_requests_them()
    {
        var server = StartServer();
        var (bob, bobPlayer) = Connect("Bob");
        var (alice, alicePlayer) = Connect("Alice");
        await WaitFor(() => bob.IsHandshakeValid && alice.IsHandshakeValid);
        var folder = Path.Combine(Settings.Instance.DcsLiveriesFolder!, "F-16C_50", "Viper");
        Directory.CreateDirectory(folder);
        // The folder exists on disk and its manifest is registered under the same path.
        alicePlayer.Manifests[folder] = Livery(3, "Viper") with { Path = folder };

        Assert.True(server.Command("slot Alice F-16C_50"));
        // The request must wait until the slot has set the unit's liveries, or there is nothing to
        // send.
        await WaitFor(() => alice.Handler.ActiveLiveries.ContainsKey("F-16C_50"));
        Assert.True(server.Command("request Alice F-16C_50"));

        Assert.Equal(3, Assert.Single(await bobPlayer.Queued.Task.WaitAsync(Timeout)).Id);
    }

    [Theory]
    [InlineData("9.0", "1.0.0", "v9.0 or newer")]
    [InlineData("0.0", "0.27.0", "Minimum version: 0.28.0")]
    public async Task Server_that_refuses_this_client_or_is_too_old_disconnects_with_the_reason(string minClientVersion, string serverVersion, string reason)
    {
        StartServer(minClientVersion, serverVersion);
        var disconnected = new TaskCompletionSource<string>();
        EventHandler<string> onDisconnect = (_, message) => disconnected.TrySetResult(message);
        Event.Server.OnDisconnect += onDisconnect;
        try
        {
            var (client, _) = Connect("Alice");
            Assert.Contains(reason, await disconnected.Task.WaitAsync(Timeout));
            await WaitFor(() => !client.IsConnected);
            Assert.True(client.ServerForcedDisconnect);
            Assert.False(client.IsHandshakeValid);
        }
        finally
        {
            Event.Server.OnDisconnect -= onDisconnect;
        }
    }

    public void Dispose()
    {
        // Only clients still connected are disconnected, and the server is disposed after them.
        foreach (var client in _clients.Where(c => c.IsConnected))
        {
            client.DisconnectAndStop();
        }
        _server?.Dispose();
    }

    /// <summary>
    /// One player's installed liveries and install queue.
    /// </summary>
    private sealed class Player : ILiveryBrowser, ILiveryInstallService
    {
        /// <summary>
        /// Pairs of (Id, Version): a share already installed at the same version is not new.
        /// </summary>
        public HashSet<(int?, string?)> Installed { get; } = [];
        public ConcurrentDictionary<string, LiveryManifest> Manifests { get; } = new();
        /// <summary>
        /// Completes with the first batch only. Later batches are ignored.
        /// </summary>
        public TaskCompletionSource<LiveryShare[]> Queued { get; } = new();

        public IEnumerable<string> Modules => [];
        public LiveryManifest? GetLiveryManifest(string path, string unit) => Manifests.GetValueOrDefault(path);
        public IEnumerable<LiveryShare> GetNewOrOutdatedShares(IEnumerable<LiveryShare> shares) => shares.Where(s => !Installed.Contains((s.Id, s.Version)));
        public Task LoadLiveries(bool refreshWindow = false) => Task.CompletedTask;

        public string[] AllowedDownloadHosts => [];
        public Task DownloadAndInstall(string url) => Task.CompletedTask;
        public Task DownloadAndInstall(LiveryShare share, params string[] liveryNames) => Task.CompletedTask;
        public Task InstallFromFile(string file) => Task.CompletedTask;
        public void Enqueue(IEnumerable<LiveryShare> shares) => Queued.TrySetResult(shares.ToArray());
    }
}
