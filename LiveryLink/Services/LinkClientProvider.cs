using System.Net;
using System.Threading.Tasks;
using LiveryLink.Core;
using static LiveryLink.Core.Event;
using LiveryLink.Core.Handlers;
using LiveryLink.Dcs.Messages;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using System;
using LiveryLink.Core.Tracing;
using LiveryLink.Core.DcsMod;

namespace LiveryLink.Services;

/// <summary>
/// Starts or restarts the single server connection when the game reports joining a server, and
/// stops it on disconnect.
/// </summary>
public sealed class LinkClientProvider
{
    private readonly Version _appVersion;
    private readonly IServiceProvider _serviceProvider;
    private readonly ILiveryBrowser _browser;

    [Obsolete("We can't keep this property, because LinkClientProvider is a singleton and we need to be able to create multiple clients for testing purposes.")]
    public ILinkClient? Client { get; private set; }

    public LinkClientProvider(IServiceProvider serviceProvider, Version appVersion, ILiveryBrowser browser)
    {
        _serviceProvider = serviceProvider;
        _appVersion = appVersion;
        _browser = browser;

        Event.Dcs.OnConnect += Dcs_OnConnect;
        Event.Dcs.OnDisconnect += Dcs_OnDisconnect;
    }

    public async Task ConnectAsync(IPAddress ipAddress, int port, string playerName)
    {
        // An existing client is stopped first, so at most one connection is active. The property
        // is reassigned even if the wait is interrupted.
        if (Client?.IsConnected == true)
        {
            Client.DisconnectAndStop();

            // Let WebSocket close completely before we try to start a new one.
            //
            await Task.Delay(1000);
        }
        else
        {
            // A client still connecting or waiting to reconnect is stopped too.
            Client?.DisconnectAndStop();
        }

        try
        {
            // Exceptions thrown inside the unawaited ConnectAsync are not caught by this block;
            // only failures in creating the client reach it.
            Client = CreateClient(ipAddress, port, playerName);

            // DO NOT await this Task.
            Client.ConnectAsync();
        }
        catch (Exception e)
        {
            Log.Error("{ErrorMessage}", e.Message);
            Sentry.SentrySdk.CaptureException(e);

            Notify.Error("An error occured while connecting to the server.");
        }
    }

    public void DisconnectAndStop()
    {
        Client?.DisconnectAndStop();
    }

    private void Dcs_OnConnect(object? sender, ConnectToServerMessage message)
    {
        // The handler returns at once; the delay and reconnect run in the background. Exceptions
        // from the background task are not observed.
        Task.Run(async () =>
        {
            // Wait for DCS to start up so our Export.lua can bind to our local server.
            //
            await Task.Delay(3000);

            await ConnectAsync(message.IPAddress, message.Port, message.PlayerName);
        });
    }

    private void Dcs_OnDisconnect(object? sender, EventArgs e)
    {
        Client?.DisconnectAndStop();
    }

    /// <summary>
    /// Each call produces a new client and handler. The scope is disposed on return, so scoped
    /// services held by the client must not rely on disposal of the scope.
    /// </summary>
    public ILinkClient CreateClient(IPAddress address, int port, string playerName)
    {
        // DcsClient does not allow for dependency injection because it holds state, so we need to use a scope to create one.
        using var scope = _serviceProvider.CreateScope();

        var dcsClient = scope.ServiceProvider.GetRequiredService<DcsClient>();
        var linkClientHandler = scope.ServiceProvider.GetRequiredService<LinkClientHandler>();
        var tracer = scope.ServiceProvider.GetRequiredService<IClientTracer>();

        linkClientHandler.Client = new LinkClient(address, port, _appVersion, playerName, linkClientHandler, _browser, dcsClient, tracer);

        return linkClientHandler.Client;
    }
}
