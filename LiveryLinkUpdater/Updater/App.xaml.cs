/*
 * Starts the updater as a WPF application. The constructor reads the assembly version and builds
 * configuration from embedded JSON resources: the base file, then an optional overlay chosen by
 * the LIVERYLINK_ENVIRONMENT variable. It then resolves the settings from a small service
 * container, publishes them through Settings, and sets up Serilog and Sentry in that order.
 * OnStartup allows one instance through a named mutex, builds the UpdaterViewModel and runs one
 * update as chosen by the command line. Unhandled dispatcher and task exceptions are logged, sent
 * to Sentry and shown to the user unless the application is shutting down. On exit the Sentry
 * session is ended and flushed.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Threading;
using LiveryLink.Common;
using LiveryLink.Common.Exceptions;
using LiveryLink.Core;
using LiveryLink.Core.DcsMod;
using LiveryLink.Updater.Extensions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Notification.Wpf;
using Sentry;
using Sentry.Serilog;
using Serilog;

namespace LiveryLink.Updater;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
    public IConfiguration Configuration { get; private set; }
    private const string MutexName = "B2A686A9-9E54-4589-8649-D43113F6FE90";
    private static Mutex? _mutex;
    private readonly Version _appVersion;
    private readonly string? _env;
    private readonly ServiceProvider _serviceProvider;
    private readonly Common.Config.ISettings<AppSettings> _settings;

    /// <summary>
    /// Reads a non-public static property of Application through reflection; if the property is not
    /// found or does not yield a bool, it reports false, so error notifications are still shown.
    /// </summary>
    private static bool IsShuttingDown
    {
        get
        {
            if (typeof(Application).GetProperty("IsShuttingDown", BindingFlags.Static | BindingFlags.NonPublic)?.GetValue(Current, null) is bool isShuttingDown)
            {
                return isShuttingDown;
            }

            return false;
        }
    }

    public App()
    {
        Exit += App_Exit;

        var assembly = Assembly.GetExecutingAssembly();
        var version = assembly.GetName().Version!;
        _appVersion = new Version(version.Major, version.Minor, version.Build);
        // Must be set before BuildConfiguration runs, because that method reads it to pick the
        // overlay resource.
        _env = Environment.GetEnvironmentVariable("LIVERYLINK_ENVIRONMENT");
        var config = BuildConfiguration(assembly);
        _serviceProvider = ConfigureServices(config);
        _settings = _serviceProvider.GetRequiredService<Common.Config.ISettings<AppSettings>>();
        // Settings are published before Sentry is initialised, because the BeforeSend callback
        // reads Settings.Instance for every event.
        Settings.Configure(_settings);
        Configuration = config;
        AddSerilog(Configuration);
        AddSentry(Configuration);
    }

    private ServiceProvider ConfigureServices(IConfigurationRoot configuration)
    {
        var services = new ServiceCollection();

        services.AddAppSettings();

        // ValidateOnBuild makes a broken registration fail here, in the constructor, rather than
        // at the first resolve.
        return services.BuildServiceProvider(new ServiceProviderOptions
        {
            ValidateScopes = true,
            ValidateOnBuild = true
        });
    }

    /// <summary>
    /// The mutex is kept in a static field and never released or disposed, so the name stays held
    /// until the process exits; a second updater sees createdNew false and shuts down at once.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        _mutex = new Mutex(true, MutexName, out var createdNew);

        if (!createdNew)
        {
            Current.Shutdown();
            return;
        }

        base.OnStartup(e);
        // Trigger initial load
        _ = DcsConfig.GetPilotDetails();
        SentryConfig.ConfigureScope();
        var notifier = new NotificationManager();
        var modInstaller = new EmbeddedDcsModInstaller(_appVersion);
        var dcsClient = new DcsClient();
        var coordinator = new UpdaterViewModel(_appVersion, notifier, modInstaller, dcsClient);

        var args = Environment.GetCommandLineArgs();

        // args[0] is the program path. "-e" takes the update zip path from the next argument and
        // skips the online check; "-s" checks silently, with no progress bar and no "up to date"
        // notice. Any other first argument runs no update.
        if (args.Length > 1)
        {
            var arg = args[1];

            switch (arg)
            {
                case "-e":
                    await coordinator.Update(args[2]);
                    break;
                case "-s":
                    await coordinator.Update(isSilent: true);
                    break;
            }
        }
        else
        {
            await coordinator.Update();
        }
    }

    public IConfigurationRoot BuildConfiguration(Assembly assembly)
    {
        var builder = new ConfigurationBuilder();

        // Throws if the base settings resource is missing; the overlay below does the same when an
        // environment is named but its file is not embedded.
        using var data = assembly.GetManifestResourceStream("LiveryLink.Updater.appsettings.json") ?? throw new InvalidConfigurationException("Could not load application settings!");
        // The resource stream is disposed when this method returns, so its content is copied into
        // a memory stream first. Because that stream's Dispose only rewinds it, it stays readable
        // if the configuration provider disposes it.
        var stream = new NeverClosingMemoryStream();
        data.CopyTo(stream);
        stream.Position = 0;
        builder.AddJsonStream(stream);

        // The overlay is added after the base file, so any key it defines overrides the same key
        // from appsettings.json.
        if (_env != null)
        {
            using var environment = assembly.GetManifestResourceStream($"LiveryLink.Updater.appsettings.{_env}.json") ?? throw new InvalidConfigurationException("Could not load application settings!");
            stream = new NeverClosingMemoryStream();
            environment.CopyTo(stream);
            stream.Position = 0;
            builder.AddJsonStream(stream);
        }

        return builder.Build();
    }

    private void AddSerilog(IConfiguration configuration)
    {
        // The file log rolls daily and keeps one file of up to 1 GiB. The Sentry sink sends only
        // Fatal entries as events but records Debug and above as breadcrumbs attached to later
        // events.
        Log.Logger = new LoggerConfiguration()
            .WriteTo.File("Logs/Updater.log", restrictedToMinimumLevel: Serilog.Events.LogEventLevel.Information, outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u4}] {Message:lj}{NewLine}{Exception}", rollingInterval: RollingInterval.Day, retainedFileCountLimit: 1, fileSizeLimitBytes: 1024L * 1024 * 1024 /* 1 Gigabyte */)
            .WriteTo.Sentry(o =>
            {
                o.Dsn = configuration["Sentry:Dsn"];
                o.Environment = Debugger.IsAttached ? "debug" : "production";
                o.MinimumEventLevel = Serilog.Events.LogEventLevel.Fatal;
                o.MinimumBreadcrumbLevel = Serilog.Events.LogEventLevel.Debug;
            })
            .CreateLogger();
    }

    private void AddSentry(IConfiguration configuration)
    {
        SentrySdk.Init(o =>
        {
            o.Dsn = configuration["Sentry:Dsn"];
            o.Environment = Debugger.IsAttached ? "debug" : "production";
            o.IsGlobalModeEnabled = true;
            o.TracesSampleRate = 1.0;
            // When no debugger is attached, exceptions of types derived from LiveryLinkException
            // are dropped; IsSubclassOf is false for LiveryLinkException itself, so that exact
            // type is still sent. Every event that is kept gets the user options as a context, and
            // each entry of the exception's Data dictionary is copied as an extra keyed by its
            // string form.
            o.SetBeforeSend((sentryEvent, _) =>
            {
                if (!Debugger.IsAttached)
                {
                    if (sentryEvent.Exception?.GetType()?.IsSubclassOf(typeof(LiveryLinkException)) ?? false)
                    {
                        return null;
                    }
                }

                sentryEvent.Contexts["User Options"] = Settings.Instance.ForSentry();

                if (sentryEvent.Exception == null)
                {
                    return sentryEvent;
                }

                foreach (var key in sentryEvent.Exception.Data.Keys)
                {
                    sentryEvent.SetExtra($"{key}", sentryEvent.Exception.Data[key]);
                }

                return sentryEvent;
            });
        });

        SentrySdk.ConfigureScope(s =>
        {
            if (DcsConfig.Pilot != null)
            {
                // "anonymous" is true only when DeveloperDiagnostics is Anonymous, and then the
                // anonymised callsign is sent.
                var anonymous = Settings.Instance.DeveloperDiagnostics == SendTelemetry.Anonymous;
                s.SetTag("anonymous", anonymous.ToString());
                var id = DcsConfig.Pilot.Guid?.ToString();
                var username = anonymous ? DcsConfig.Pilot.CallsignAnonymised : DcsConfig.Pilot.Callsign;

                // A new user is created only when none has a username yet and a callsign is
                // available; otherwise the existing user's fields are overwritten, which can set
                // Username to null.
                if (s.User.Username == null && username != null)
                {
                    s.User = new SentryUser
                    {
                        Id = id,
                        Username = username
                    };
                }
                else
                {
                    s.User.Id = id;
                    s.User.Username = username;
                }
            }
        });
        // The session started here is ended in App_Exit. Both exception handlers are attached only
        // after Sentry is ready, so every capture they make has a configured client.
        SentrySdk.StartSession();
        DispatcherUnhandledException += App_DispatcherUnhandledException;
        TaskScheduler.UnobservedTaskException += App_UnobservedTaskException;
    }

    /// <summary>
    /// On the UI thread the action runs inline; from any other thread Invoke blocks the caller
    /// until the UI thread has run it.
    /// </summary>
    public static void Dispatch(Action action)
    {
        if (Current.Dispatcher.CheckAccess())
        {
            action();
        }
        else
        {
            Current.Dispatcher.Invoke(() => action());
        }
    }

    private void UnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        if (e.ExceptionObject is Exception exception)
        {
            CaptureException(exception);
        }
        else
        {
            Log.Error("Unhandled exception: {Exception}", e.ExceptionObject);
            SentrySdk.CaptureMessage("Unhandled exception: {Exception}", s => s.SetExtra("exception", e.ExceptionObject), SentryLevel.Error);
        }
    }

    /// <summary>
    /// Fires for faulted tasks whose exception was never observed. The exception is reported but
    /// not marked observed here.
    /// </summary>
    private void App_UnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        CaptureException(e.Exception);

        if (!IsShuttingDown)
        {
            Event.Notify.Exception(e.Exception);
        }
    }

    private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        CaptureException(e.Exception);
        // Marking the exception handled keeps the application running instead of letting WPF
        // terminate it.
        e.Handled = true;

        if (!IsShuttingDown)
        {
            Event.Notify.Exception(e.Exception);
        }
    }

    private static void CaptureException(Exception exception)
    {
        Log.Error("Unhandled exception: {Exception}", exception);
        SentrySdk.CaptureException(exception);
    }

    private void App_Exit(object sender, ExitEventArgs e)
    {
        Log.Information("Shutting down...");
        SentrySdk.EndSession();
        // Waits up to two seconds for queued Sentry events to be sent before the process exits.
        SentrySdk.Flush(TimeSpan.FromSeconds(2));
    }
}

/// <summary>
/// A memory stream whose Dispose, sync or async, only rewinds to the start and keeps the buffer, so
/// the stream can be read again after a consumer disposes it.
/// </summary>
internal sealed class NeverClosingMemoryStream : MemoryStream
{
    protected override void Dispose(bool disposing)
    {
        Seek(0, SeekOrigin.Begin);
    }

    public override ValueTask DisposeAsync()
    {
        Seek(0, SeekOrigin.Begin);
        return default;
    }
}
