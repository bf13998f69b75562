/*
 * Extension methods that register the application's services on an IServiceCollection, in groups:
 * settings and startup, updater, DCS integration, the livery pipeline, networking, UI, logging and
 * Sentry. Many HttpClient registrations resolve a SocketsHttpHandler from the container as their
 * primary handler. That handler is registered only by AddDefaultSocketsHttpHandler, so those
 * clients can be built only if that method is also called. AddSerilog and AddSentry also set
 * process-wide state: AddSerilog replaces the static Log.Logger, and AddSentry initialises
 * SentrySdk and starts a session as soon as they run.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using Honeycomb.Serilog.Sink;
using LiveryLink.About;
using LiveryLink.Browser;
using LiveryLink.Common;
using LiveryLink.Common.Config;
using LiveryLink.Common.Exceptions;
using LiveryLink.Common.Hashing;
using LiveryLink.Common.Logging;
using LiveryLink.Common.UI;
using LiveryLink.Core;
using LiveryLink.Core.DcsMod;
using LiveryLink.Core.FileSystem;
using LiveryLink.Core.Handlers;
using LiveryLink.Core.Installer;
using LiveryLink.Core.Installer.Downloading;
using LiveryLink.Core.Installer.Extraction;
using LiveryLink.Core.Installer.Scraping;
using LiveryLink.Core.Logging;
using LiveryLink.Core.Manifests;
using LiveryLink.Core.Tracing;
using LiveryLink.Core.Updater;
using LiveryLink.Dialogs;
using LiveryLink.Importer;
using LiveryLink.Importer.DcsLm;
using LiveryLink.Logging;
using LiveryLink.Network;
using LiveryLink.Services;
using LiveryLink.UserSettings;
using AngleSharp.Html.Parser;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Notification.Wpf;
using Sentry;
using Serilog;
using Serilog.Events;

namespace LiveryLink.Extensions
{
    internal static class ServiceCollectionExtensions
    {
        public static IServiceCollection AddAppSettings(this IServiceCollection services)
        {
            // The settings instance is created during registration, not by the container. Every
            // resolve returns this one object, which reads and writes the relative path
            // config.json.
            services.AddSingleton<ISettings<AppSettings>>(new FileSettings<AppSettings>("config.json"));

            return services;
        }

        public static IServiceCollection AddStartup(this IServiceCollection services)
        {
            services.AddSingleton<IEnvironment, LiveryLinkEnvironment>();
            services.AddSingleton<StartupOrchestrator>();
            services.AddSingleton<IShutdownOrchestrator, ShutdownOrchestrator>();

            return services;
        }

        public static IServiceCollection AddUpdater(this IServiceCollection services)
        {
            services.AddSingleton<IUpdateService, UpdateService>();
            services.AddSingleton<IUpdateChecker, UpdateChecker>();

            // This registers a named client under the UpdateChecker type name. Its primary handler
            // is the shared SocketsHttpHandler singleton.
            services.AddHttpClient(nameof(UpdateChecker))
                .ConfigurePrimaryHttpMessageHandler(sp => sp.GetRequiredService<SocketsHttpHandler>());

            return services;
        }

        public static IServiceCollection AddDcsServices(this IServiceCollection services,
            string namedPipeName)
        {
            // The listener is built here with the given pipe name, so that name is fixed for the
            // container's lifetime.
            services.AddSingleton(new DcsListener(namedPipeName));
            services.AddSingleton<DcsClient>();
            services.AddSingleton<DcsFolderDetector>();

            services.AddSingleton<IDcsExitHandler, DcsExitHandler>();

            // The installer is transient, so each resolve gets a new instance.
            services.AddTransient<IDcsModInstaller, EmbeddedDcsModInstaller>();

            services.AddSingleton<IModuleDetector, ModuleDetector>();

            services.AddSingleton<ILiverySelectionWatcherFactory, LiverySelectionWatcherFactory>();

            return services;
        }

        /// <summary>
        /// A single shared handler instance; every HttpClient from the factory, the default client
        /// included, reuses it as its primary handler, so they share one connection pool and this
        /// connect logic. Their handlers never expire, since the factory would dispose the shared
        /// handler with an expired one.
        /// </summary>
        public static IServiceCollection AddDefaultSocketsHttpHandler(this IServiceCollection services) =>
            services.ConfigureHttpClientDefaults(b => b.ConfigurePrimaryHttpMessageHandler(sp => sp.GetRequiredService<SocketsHttpHandler>())
                    .SetHandlerLifetime(Timeout.InfiniteTimeSpan))
                .AddSingleton(new SocketsHttpHandler
            {
                ConnectCallback = async (context, cancellationToken) =>
                {
                    // Resolution asks only for IPv4 addresses, so connections through this handler
                    // are attempted only over IPv4.
                    var entry = await Dns.GetHostEntryAsync(context.DnsEndPoint.Host, AddressFamily.InterNetwork, cancellationToken);

                    // NoDelay turns off Nagle's algorithm, so small writes such as request headers
                    // are sent immediately instead of being buffered.
                    var socket = new Socket(SocketType.Stream, ProtocolType.Tcp)
                    {
                        NoDelay = true
                    };

                    try
                    {
                        // Given an address list, ConnectAsync tries the addresses in turn until
                        // one connects. A host with several IPv4 records therefore gets a
                        // fallback.
                        await socket.ConnectAsync(entry.AddressList, context.DnsEndPoint.Port, cancellationToken);
                        // Passing true makes the stream own the socket, so disposing the stream
                        // that the handler returns also closes the socket.
                        return new NetworkStream(socket, true);
                    }
                    catch
                    {
                        // If the connect fails or is cancelled, no stream owns the socket yet. It
                        // must be disposed here before the exception is rethrown, or it would
                        // leak.
                        socket.Dispose();
                        throw;
                    }
                }
            });

        public static IServiceCollection AddLiveryServices(this IServiceCollection services)
        {
            services.AddSingleton<ILiveryTracer, LiveryTracer>();
            services.AddSingleton<ILiveryInstallService, LiveryInstallService>();

            services.AddSingleton<LiveryScraperProvider>();
            // Both scrapers register as typed clients for ILiveryScraper, each using the shared
            // primary handler.
            services.AddHttpClient<ILiveryScraper, EagleDynamicsLiveryScraper>()
                .ConfigurePrimaryHttpMessageHandler(sp => sp.GetRequiredService<SocketsHttpHandler>());
            services.AddHttpClient<ILiveryScraper, GoogleDriveLiveryScraper>()
                .ConfigurePrimaryHttpMessageHandler(sp => sp.GetRequiredService<SocketsHttpHandler>());

            services.AddSingleton<StringHasher>();
            services.AddSingleton<LiveryDownloaderProvider>();
            // Downloaders are keyed by manifest type, so a downloader is picked by the runtime
            // type of the manifest. A keyed downloader gets the default HttpClient, which shares
            // the handler set up in AddDefaultSocketsHttpHandler.
            services.AddKeyedTransient<ILiveryDownloader, GoogleDriveLiveryDownloader>(typeof(GoogleDriveLiveryManifest));
            services.AddHttpClient<ILiveryDownloader, GoogleDriveLiveryDownloader>()
                .ConfigurePrimaryHttpMessageHandler(sp => sp.GetRequiredService<SocketsHttpHandler>());
            services.AddKeyedTransient<ILiveryDownloader, EagleDynamicsLiveryDownloader>(typeof(EagleDynamicsLiveryManifest));
            services.AddHttpClient<ILiveryDownloader, EagleDynamicsLiveryDownloader>()
                .ConfigurePrimaryHttpMessageHandler(sp => sp.GetRequiredService<SocketsHttpHandler>());

            services.AddSingleton<LiveryExtractorProvider>();
            // Three extractors share one interface. Resolving IEnumerable<ILiveryExtractor> yields
            // all three in this registration order.
            services.AddTransient<ILiveryExtractor, LiveryExtractorZip>();
            services.AddTransient<ILiveryExtractor, LiveryExtractorRar>();
            services.AddTransient<ILiveryExtractor, LiveryExtractor7Zip>();

            services.AddTransient<IDescriptionFileModifier, DescriptionFileModifier>();
            services.AddTransient<ILiveryInstaller, LiveryInstaller>();

            services.AddTransient<ILiveryImporter, LiveryImporter>();

            // The parser is transient, so each consumer gets its own HtmlParser instance.
            services.AddTransient<HtmlParser>();

            return services;
        }

        public static IServiceCollection AddNetworkServices(this IServiceCollection services)
        {
            services.AddSingleton<LinkClientProvider>();
            // These are scoped, so each DI scope gets one LinkClientHandler and one ClientTracer,
            // shared within that scope.
            services.AddScoped<LinkClientHandler>();
            services.AddScoped<IClientTracer, ClientTracer>();
            return services;
        }

        public static IServiceCollection AddUI(this IServiceCollection services)
        {
            services.AddSingleton<MainWindow>();
            services.AddSingleton<AboutWindow>();
            services.AddSingleton<SettingsWindow>();
            services.AddSingleton<SettingsView>();
            services.AddSingleton<SettingsViewModel>();
            services.AddSingleton<AboutViewModel>();
            // The modal window is transient, but its view model is a singleton. Selection, options
            // and IsOkClicked therefore carry over from one window to the next.
            services.AddTransient<ListBoxModalWindow>();

            services.AddSingleton<MainWindowViewModel>();
            services.AddSingleton<ILiveryBrowser, LiveryBrowserViewModel>();
            services.AddSingleton<ThumbnailDownloader>();
            services.AddSingleton<ListBoxModalViewModel>();

            return services;
        }

        public static IServiceCollection AddUIServices(this IServiceCollection services)
        {
            // Both services are constructed here and given the IServiceCollection being built, not
            // a built provider.
            services.AddSingleton(new WindowService(services));
            services.AddSingleton<IDialogService>(new DialogService(services));
            services.AddSingleton<NotificationService>();
            services.AddSingleton<SharesAcceptedNotificationConsolidator>();
            services.AddSingleton<LiveriesReceivedNotificationConsolidator>();
            services.AddSingleton<INotificationManager, NotificationManager>();
            services.AddSingleton<AircraftImageConverter>();
            services.AddSingleton<AircraftImageDetector>();

            return services;
        }

        public static IServiceCollection AddSerilog(this IServiceCollection services,
            IConfiguration configuration)
        {
            // This logger sends Debug and above to Honeycomb. If Honeycomb:ApiKey is missing from
            // configuration, the key falls back to an empty string.
            var honeycombLogger = new LoggerConfiguration()
                .MinimumLevel.Debug()
                .WriteTo.HoneycombSink(
                    "Livery Link",
                    configuration["Honeycomb:ApiKey"] ?? string.Empty,
                    apiEndpoint: "https://api.honeycomb.io/"
                ).CreateLogger();

            // Only Fatal events become Sentry events. Debug and above are kept as breadcrumbs
            // attached to later events. The environment is fixed once, here, by whether a debugger
            // is attached.
            var sentryLogger = new LoggerConfiguration()
                .WriteTo.Sentry(o =>
                {
                    o.Dsn = configuration["Sentry:Dsn"];
                    o.Environment = Debugger.IsAttached ? "debug" : "production";
                    o.MinimumEventLevel = LogEventLevel.Fatal;
                    o.MinimumBreadcrumbLevel = LogEventLevel.Debug;
                })
                .CreateLogger();

            // The filter drops events whose SourceContext is a string starting with
            // System.Net.Http.HttpClient, such as the per-client handler categories. Events with
            // no SourceContext, or a non-string one, pass through.
            var fileLogger = new LoggerConfiguration()
                .Filter.ByExcluding(l =>
                {
                    if (l.Properties.TryGetValue("SourceContext", out var property) && property is ScalarValue scalarValue)
                    {
                        if (scalarValue.Value is string sourceContext)
                        {
                            return sourceContext.StartsWith("System.Net.Http.HttpClient");
                        }
                    }
                    return false;
                })
                .WriteTo.File(
                    "Logs/LiveryLink.log",
                    restrictedToMinimumLevel: LogEventLevel.Information,
                    outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u4}] {Message:lj}{NewLine}{Exception}",
                    fileSizeLimitBytes: 1073741824,
                    retainedFileCountLimit: 7,
                    rollingInterval: RollingInterval.Day)
                .CreateLogger();

            // The root logger is Verbose so that each sub-logger applies its own minimum level.
            // The Conditional sinks check Settings for every event, so changes to LogToFile or
            // DeveloperDiagnostics take effect without rebuilding the logger. Before Settings is
            // configured, events reach none of the three sinks. SessionId is a new GUID per
            // process, formatted as 32 hex digits.
            Log.Logger = new LoggerConfiguration()
                .Enrich.With<AppVersionEnricher>()
                .Enrich.With<MessagePropertyEnricher>()
                .Enrich.With<CallsignEnricher>()
                .Enrich.WithProperty("SessionId", Guid.NewGuid().ToString("N"))
                .MinimumLevel.Verbose()
                .MinimumLevel.Override("Microsoft.Extensions.Http.DefaultHttpClientFactory", LogEventLevel.Warning)
                .WriteTo.Conditional(l => Settings.IsConfigured && Settings.Instance.LogToFile, c => c.Logger(fileLogger))
                .WriteTo.Conditional(l => Settings.IsConfigured && Settings.Instance.DeveloperDiagnostics != SendTelemetry.None, c => c.Logger(honeycombLogger))
                .WriteTo.Conditional(l => Settings.IsConfigured && Settings.Instance.DeveloperDiagnostics != SendTelemetry.None, c => c.Logger(sentryLogger))
                .Destructure.With<LiveryManifestDestructuringPolicy>()
                .Destructure.With<DcsLmLiveryManifestDestructuringPolicy>()
                .CreateLogger();

            // The factory returns Log.Logger as it is at resolve time, not a captured copy.
            services.AddSingleton<ILogger>(_ => Log.Logger);

            return services;
        }

        public static IServiceCollection AddSentry(this IServiceCollection services,
            IConfiguration configuration)
        {
            // Initialisation is process-wide. Global mode shares one scope across all threads, and
            // a sample rate of 1.0 traces every transaction.
            SentrySdk.Init(o =>
            {
                o.Dsn = configuration["Sentry:Dsn"];
                o.Environment = Debugger.IsAttached ? "debug" : "production";
                o.IsGlobalModeEnabled = true;
                o.TracesSampleRate = 1.0;
                o.SetBeforeSend((sentryEvent, _) =>
                {
                    // Without a debugger, an event whose exception type derives from
                    // LiveryLinkException is dropped by returning null. IsSubclassOf is false for
                    // LiveryLinkException itself, so that exact type is still sent. With a
                    // debugger attached, nothing is dropped here.
                    if (!Debugger.IsAttached)
                    {
                        if (sentryEvent?.Exception?.GetType().IsSubclassOf(typeof(LiveryLinkException)) ?? false)
                        {
                            return null;
                        }
                    }

                    // Every event that is sent carries the user's settings as a context.
                    sentryEvent!.Contexts["User Options"] = Settings.Instance.ForSentry();

                    if (sentryEvent.Exception is null)
                    {
                        return sentryEvent;
                    }

                    // Each entry in Exception.Data is copied into the event's extras, with its key
                    // converted to text by interpolation.
                    foreach (var key in sentryEvent.Exception.Data.Keys)
                    {
                        sentryEvent.SetExtra($"{key}", sentryEvent.Exception.Data[key]);
                    }

                    return sentryEvent;
                });
            });

            // This starts a session for the current process.
            SentrySdk.StartSession();

            return services;
        }
    }
}
