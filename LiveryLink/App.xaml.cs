/*
 * Starts the WPF application as a single instance: it claims a named mutex, builds configuration
 * and the dependency-injection container, wires the three global exception hooks, and eagerly
 * creates background services before any window exists. OnStartup then resolves the main window
 * and its view model, runs the startup orchestrator, applies the "-m" launch flag and shows the
 * window. The static ServiceProvider and Dispatch are shared entry points for other code.
 * Exceptions from every hook go through CaptureException to both Serilog and Sentry, and a user
 * notification is added unless the application is already shutting down.
 */
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Threading;
using LiveryLink.Common.Config;
using LiveryLink.Core;
using static LiveryLink.Core.Event;
using LiveryLink.Extensions;
using LiveryLink.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Sentry;
using Serilog;

namespace LiveryLink;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App {
    /// <summary>
    /// Reads WPF's non-public static shutdown flag through reflection; if the property is not found
    /// or returns no bool, this yields false, so notifications are still shown.
    /// </summary>
    private static bool IsShuttingDown {
        get {
            var shutdown = typeof(Application).GetProperty("IsShuttingDown", BindingFlags.NonPublic | BindingFlags.Static)?.GetValue(Current);
            return shutdown is bool b && b;
        }
    }

    /// <summary>
    /// Held in a static field so the mutex stays owned for the life of the process.
    /// </summary>
    private static Mutex _mutex;

    private readonly Version _appVersion;
    private readonly ISettings<AppSettings> _settings;

    public static ServiceProvider ServiceProvider { get; private set; }

    /// <summary>
    /// Order matters: the exception hooks are attached before the container is built, and settings
    /// are handed to Core before the eager services are created.
    /// </summary>
    public App() {
        // A second instance shuts down at once and returns, leaving the fields and ServiceProvider
        // unset.
        if (IsAlreadyRunning()) {
            Shutdown();
            return;
        }

        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        var version = Assembly.GetExecutingAssembly().GetName().Version;
        _appVersion = new Version(version.Major, version.Minor, version.Build);

        var builder = new ConfigurationBuilder();
        builder.AddAppSettings();
        var configuration = builder.Build();

        AppDomain.CurrentDomain.UnhandledException += UnhandledException;
        TaskScheduler.UnobservedTaskException += App_UnobservedTaskException;
        DispatcherUnhandledException += App_DispatcherUnhandledException;

        ServiceProvider = ConfigureServices(configuration);
        _settings = ServiceProvider.GetRequiredService<ISettings<AppSettings>>();
        Core.Settings.Configure(_settings);

        InstantiateEssentialDependencies();
        TerminateUpdater();
    }

    private ServiceProvider ConfigureServices(IConfigurationRoot configuration) {
        ServiceCollection services = new();
        services.AddSerilog(configuration);
        services.AddSentry(configuration);

        Log.Debug("Configuring services");

        services.AddSingleton(_appVersion);
        services.AddAppSettings();
        services.AddStartup();
        services.AddUpdater();
        services.AddDcsServices("livery-link");
        services.AddDefaultSocketsHttpHandler();
        services.AddLiveryServices();
        services.AddNetworkServices();
        services.AddUI();
        services.AddUIServices();

        Log.Debug("Services ready");
        // ValidateOnBuild makes a missing or unconstructible registration fail here, not on first
        // use; ValidateScopes makes resolving a scoped service from the root provider throw.
        return services.BuildServiceProvider(new ServiceProviderOptions {
            ValidateScopes = true,
            ValidateOnBuild = true
        });
    }

    protected override async void OnStartup(StartupEventArgs e) {
        base.OnStartup(e);

        Log.Debug("Loading config");
        Log.Information("Starting Livery Link v{Version}", _appVersion);
        MainWindowViewModel mainWindowViewModel = ServiceProvider.GetRequiredService<MainWindowViewModel>();
        var mainWindow = ServiceProvider.GetRequiredService<MainWindow>();
        mainWindow.DataContext = mainWindowViewModel;

        // A failed startup is logged and shown to the user, but the main window is still shown
        // afterwards.
        try {
            var startup = ServiceProvider.GetRequiredService<StartupOrchestrator>();
            await startup.StartupAsync();
        } catch (Exception ex) {
            CaptureException(ex);
            Notify.Exception(ex);
        }

        var launchArguments = Environment.GetCommandLineArgs();
        foreach (var arg in launchArguments) {
            // The match ignores case, so "-M" also marks the launch as automatic and starts the
            // window minimized.
            if (arg.Equals("-m", StringComparison.OrdinalIgnoreCase)) {
                ServiceProvider.GetRequiredService<IDcsExitHandler>().WasAutoLaunched = true;
                mainWindow.WindowState = WindowState.Minimized;
            }
        }
            
        mainWindow.Show();
        Log.Debug("UI ready");
    }

    /// <summary>
    /// Resolving these forces their construction now, so they exist before the UI appears; the
    /// listener runs on the thread pool and is not awaited.
    /// </summary>
    private void InstantiateEssentialDependencies() {
        ServiceProvider.GetRequiredService<LiveryLink.Services.NotificationService>();
        ServiceProvider.GetRequiredService<SharesAcceptedNotificationConsolidator>();
        ServiceProvider.GetRequiredService<LiveriesReceivedNotificationConsolidator>();
        Task.Run(ServiceProvider.GetRequiredService<DcsListener>().StartListeningAsync);
    }
        
    private static bool IsAlreadyRunning() {
        _mutex = new Mutex(true, "0F2D2CD4-B589-4FE9-81A2-44B6E6E38FB4", out var didNotExist);
        return !didNotExist;
    }

    public static void Dispatch(Action action) {
        // Runs inline when there is no dispatcher or when the caller is already on the UI thread;
        // otherwise it queues the action and returns without waiting.
        if (Current?.Dispatcher == null || Current.Dispatcher.CheckAccess()) {
            action.Invoke();
        } else {
            Current.Dispatcher.InvokeAsync(action);
        }
    }
        
    private void UnhandledException(object sender, UnhandledExceptionEventArgs e) {
        if (e.ExceptionObject is Exception ex) {
            CaptureException(ex);
            return;
        }

        // A thrown object that is not an Exception cannot go through CaptureException, so it is
        // sent to Sentry as a message with the object attached as extra data.
        Log.Error("Unhandled exception: {Exception}", e.ExceptionObject);
        SentrySdk.CaptureMessage("Unhandled exception: {Exception}", s => s.SetExtra("exception", e.ExceptionObject), SentryLevel.Error);
    }

    private void App_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e) {
        CaptureException(e.Exception);
        if (!IsShuttingDown) {
            Notify.Exception(e.Exception);
        }
    }
        
    private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e) {
        CaptureException(e.Exception);
        // Marking it handled stops the exception from ending the application.
        e.Handled = true;
        if (!IsShuttingDown) {
            Notify.Exception(e.Exception);
        }
    }

    private static void CaptureException(Exception exception) {
        Log.Error("Unhandled exception: {Exception}", exception);
        SentrySdk.CaptureException(exception);
    }

    private static void TerminateUpdater() {
        try {
            var updater = Process.GetProcessesByName(Const.UpdaterProcess).FirstOrDefault();
            // Only the first process with that name is killed, and any failure, such as the
            // process having already exited, is ignored.
            updater?.Kill();
        } catch { }
    }
}
