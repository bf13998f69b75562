/*
 * Backs the main window: it tracks the link server's connection state, sizes the window limits by
 * whether the livery browser holds any liveries, and walks the user through installing or removing
 * the DCS mod. When DCS is running, the mod work is either done by killing DCS or deferred to the
 * exit handler. Livery installs from a URL or from a local archive share the CanUserInstall flag,
 * so only one runs at a time. The starting window size is read from Settings.Instance, and
 * SaveWindowDimensions writes the current Width and Height back through the injected settings.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LiveryLink.Browser;
using LiveryLink.Common.Config;
using LiveryLink.Common.Exceptions;
using LiveryLink.Common.Extensions;
using LiveryLink.Common.UI;
using LiveryLink.Core;
using LiveryLink.Core.DcsMod;
using static LiveryLink.Core.Event;
using LiveryLink.Core.Installer;
using LiveryLink.Services;
using Serilog;
using AppSettings = LiveryLink.Core.AppSettings;

namespace LiveryLink;

public partial class MainWindowViewModel : ObservableObject
{
    public string Title => $"Livery Link v{_version}";

    public LiveryBrowserViewModel Browser { get; }

    /// <summary>
    /// Width and Height are read from the static settings during field initialization, which runs
    /// before the constructor body.
    /// </summary>
    [ObservableProperty] private int _width = Settings.Instance.WindowWidth;
    [ObservableProperty] private int _height = Settings.Instance.WindowHeight;
    [ObservableProperty] private int _maxHeight;
    [ObservableProperty] private int _minHeight;
    [ObservableProperty] private int _maxWidth;
    
    /// <summary>
    /// Evaluated once per instance, so attaching a debugger after the view model is built does not
    /// reveal the debug controls.
    /// </summary>
    [ObservableProperty] private Visibility _debugVisibility = Debugger.IsAttached ? Visibility.Visible : Visibility.Collapsed;
    
    private readonly Version _version;
    [ObservableProperty] private bool _isConnected;
    [ObservableProperty] private string _connectedText;

    private readonly ISettings<AppSettings> _settings;
    private readonly WindowService _windowService;
    private readonly LinkClientProvider _linkClientProvider;
    private readonly DcsFolderDetector _dcsFolderDetector;
    private readonly IDcsExitHandler _dcsExitHandler;
    private readonly DcsClient _dcsClient;
    private readonly IDcsModInstaller _modInstaller;
    private readonly ILiveryInstallService _liveryInstallService;
    private readonly IServiceProvider _serviceProvider;

    [ObservableProperty] private bool _canUserInstall;
    [ObservableProperty] private string _downloadUrlTextBox;
    /// <summary>
    /// One of the two sample URLs is picked once per instance and stays for the window's lifetime.
    /// </summary>
    [ObservableProperty] private string _downloadUrlTextBoxPlaceholder = GetRandomUrlPlaceholder();

    public MainWindowViewModel(
        ISettings<AppSettings> settings, 
        WindowService windowService, 
        DcsClient dcsClient,
        DcsFolderDetector dcsFolderDetector,
        IDcsExitHandler dcsExitHandler,
        ILiveryBrowser liveryBrowser,
        LinkClientProvider linkClientProvider,
        IDcsModInstaller modInstaller,
        ILiveryInstallService liveryInstallService,
        IServiceProvider serviceProvider, 
        Version version)
    {
        // These handlers subscribe to static events, so the events keep a reference to this
        // instance for as long as they stay subscribed.
        LiveryLink.Core.Event.Browser.OnLiveryAdded += Browser_OnLiveryAdded;
        LiveryLink.Core.Event.Browser.OnLiveriesLoaded += Browser_OnLiveriesLoaded;

        Server.OnConnect += Server_OnConnect;
        Server.OnDisconnect += Server_OnDisconnect;

        _version = version;
        _settings = settings;
        _windowService = windowService;
        _linkClientProvider = linkClientProvider;
        _dcsFolderDetector = dcsFolderDetector;
        _dcsExitHandler = dcsExitHandler;
        _serviceProvider = serviceProvider;
        _modInstaller = modInstaller;
        _liveryInstallService = liveryInstallService;
        _dcsClient = dcsClient;
        // The cast requires the injected browser to be a LiveryBrowserViewModel; any other
        // ILiveryBrowser implementation throws InvalidCastException here.
        Browser = (LiveryBrowserViewModel)liveryBrowser;
        
        // Sets the size limits before any livery event arrives; with an empty browser this gives
        // the compact 450 by 120 layout.
        UpdateWindowDimensions();

        CanUserInstall = true;
        ConnectedText = "Idle";
    }

    private void Browser_OnLiveryAdded(object sender, EventArgs e)
    {
        UpdateWindowDimensions();
    }

    private void Browser_OnLiveriesLoaded(object sender, EventArgs e)
    {
        UpdateWindowDimensions();
    }

    /// <summary>
    /// Switches between two layouts. With at least one livery, the maximum is the primary screen's
    /// bounds (800 by 600 if no primary screen is reported) and the minimum height is 270. With
    /// none, the window is pinned to 120 high and at most 450 wide.
    /// </summary>
    public void UpdateWindowDimensions()
    {
        if (Browser.AllLiveries.Count > 0)
        {
            MaxWidth = System.Windows.Forms.Screen.PrimaryScreen?.Bounds.Width ?? 800;
            MaxHeight = System.Windows.Forms.Screen.PrimaryScreen?.Bounds.Height ?? 600;
            MinHeight = 270;
        }
        else
        {
            MaxWidth = 450;
            MaxHeight = 120;
            MinHeight = 120;
        }
    }

    [RelayCommand]
    private void OpenOptions()
    {
        _windowService.ShowSettingsWindow(); 
    }

    /// <summary>
    /// The event argument is shown as the peer name; null or empty gives plain "Connected".
    /// </summary>
    private void Server_OnConnect(object sender, string e)
    {
        IsConnected = true;
        ConnectedText = string.IsNullOrEmpty(e) ? "Connected" : "Connected to " + e;
    }

    /// <summary>
    /// A non-empty argument is treated as the reason for the disconnect and surfaced as an error
    /// notification.
    /// </summary>
    private void Server_OnDisconnect(object sender, string e)
    {
        IsConnected = false;
        ConnectedText = "Disconnected";
        if (!string.IsNullOrEmpty(e))
            Notify.Error(e);
    }

    [RelayCommand]
    private async Task PromptToInstallMod()
    {
        // The directory of the running executable is needed for the location check below; a null
        // process path aborts the command with an exception.
        var executingPath = Path.GetDirectoryName(Environment.ProcessPath)
                            ?? throw new InvalidOperationException("Process Path could not be determined! This should never happen.");

        // check the executing path and make sure it's not within the DCS "Saved Games" folder, as this can cause Weird Issues™
        if ((executingPath + Path.DirectorySeparatorChar).StartsWith(Settings.Instance.DcsSavedGamesFolder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || 
            executingPath.Equals(Settings.Instance.DcsLiveriesFolder, StringComparison.OrdinalIgnoreCase))
        {
            // Both paths get a trailing separator before the prefix test, so with a saved games
            // folder of D:\Games\DCS, running from D:\Games\DCS\Tools is rejected, but running
            // from D:\Games\DCS.openbeta is not.
            MessageBox.Show($"It looks like you are running Livery Link from inside your \"Saved Games\" folder." +
                            $"{Environment.NewLine}{Environment.NewLine}" +
                            $"Please use a different folder before installing the mod!", "Invalid Livery Link Location!",
                MessageBoxButton.OK, MessageBoxImage.Error);

            return;
        }

        // The dialog offers Yes/No/Cancel only while DCS is running; otherwise it offers
        // OK/Cancel.
        MessageBoxButton buttons;
        var message = $"The Livery Link DCS mod will now be installed.";

        var dcsProcess = _dcsClient.GetProcess();
        // A process object can exist after DCS has exited, so HasEnded decides whether DCS counts
        // as running.
        if (dcsProcess != null && !dcsProcess.HasEnded())
        {
            Log.Debug("Install Mod: DCS is running");
            // DCS is running
            message += $"{Environment.NewLine}{Environment.NewLine}" +
                       $"DCS must be closed first. Do you want to exit DCS now?";
            buttons = MessageBoxButton.YesNoCancel;
        }
        else
        {
            buttons = MessageBoxButton.OKCancel;
        }

        // OK can only come from the OK/Cancel dialog, and Yes or No only from the Yes/No/Cancel
        // one. Closing either dialog returns Cancel.
        switch (MessageBox.Show(message, "Install DCS Mod?", buttons, MessageBoxImage.Question))
        {
            case MessageBoxResult.Cancel:
                Log.Debug("Install Mod: User cancelled");
                return;

            case MessageBoxResult.OK:
                Log.Debug("Install Mod: User accepted");
                await _modInstaller.InstallMod();
                break;

            case MessageBoxResult.Yes:
                // Exit DCS and install the mod
                Log.Debug("Install Mod: Killing DCS");

                // The flag is set before the kill, so the exit handler already has the request
                // when DCS goes away.
                _dcsExitHandler.InstallMod = true;
                _dcsClient.Kill();
                break;

            case MessageBoxResult.No:
                Log.Debug("Install Mod: Waiting for DCS to exit");
                Notify.Info("The mod will be installed when DCS exits.");
                // DCS keeps running; the install happens only when the exit handler sees the flag
                // after DCS exits.
                _dcsExitHandler.InstallMod = true;
                break;
        }
    }

    [RelayCommand]
    private void PromptToRemoveMod()
    {
        MessageBoxButton buttons;
        var message = $"The Livery Link DCS mod will now be removed.";

        var dcsProcess = _dcsClient.GetProcess();
        if (dcsProcess != null && !dcsProcess.HasEnded())
        {
            Log.Debug("Remove Mod: DCS is running");
            // DCS is running
            message += $"{Environment.NewLine}{Environment.NewLine}" +
                       $"DCS must be closed first. Do you want to exit DCS now?";
            buttons = MessageBoxButton.YesNoCancel;
        }
        else
        {
            buttons = MessageBoxButton.OKCancel;
        }

        switch (MessageBox.Show(message, "Remove DCS Mod?", buttons, MessageBoxImage.Warning))
        {
            // Any result not listed, such as None, leaves the mod untouched.
            default:
                return;
            case MessageBoxResult.Cancel:
                Log.Debug("Remove Mod: User cancelled");
                return;

            case MessageBoxResult.OK:
                Log.Debug("Remove Mod: User accepted");
                // RemoveMod is called synchronously here, unlike the awaited install path.
                _modInstaller.RemoveMod();
                return;

            case MessageBoxResult.Yes:
                Log.Debug("Remove Mod: Killing DCS");

                _dcsExitHandler.RemoveMod = true;
                _dcsClient.Kill();
                break;

            case MessageBoxResult.No:
                Log.Debug("Remove Mod: Waiting for DCS to exit");
                Notify.Info("The mod will be removed when DCS exits.");
                _dcsExitHandler.RemoveMod = true;
                break;
        }
    }
    
    /// <summary>
    /// True while CanUserInstall has been cleared by a running URL or file install.
    /// </summary>
    public bool IsManualInstallInProgress => !CanUserInstall;

    private static string GetRandomUrlPlaceholder()
    {
        var generator = new Random();
        var placeholders = new string[]
        {
            "https://www.digitalcombatsimulator.com/en/files/123456/",
            "https://drive.google.com/file/d/51p3xDQN_h-LKJHMz3A9l7wzCbAqqiiO"
        };

        return placeholders[generator.Next(placeholders.Length)];
    }

    /// <summary>
    /// CanExecute gets the command parameter as url, but also checks the bound text box, so both
    /// must be set.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanDownloadAndInstall))]
    private async Task DownloadAndInstall(string url)
    {
        try
        {
            // Cleared before the await so CanDownloadAndInstall returns false and the command
            // stays disabled while the download runs.
            this.CanUserInstall = false;
            this.DownloadAndInstallCommand.NotifyCanExecuteChanged();
            await _liveryInstallService.DownloadAndInstall(url);
            this.DownloadAndInstallCommand.NotifyCanExecuteChanged();
        }
        finally
        {
            // Restored in finally, so a failed download does not leave installs blocked.
            this.CanUserInstall = true;
        }
    }

    [RelayCommand]
    public async Task BrowseForLiveryToInstall()
    {
        using var dialog = new System.Windows.Forms.OpenFileDialog();
        // Falls back to the Desktop folder when no Downloads folder path is returned.
        dialog.InitialDirectory = _dcsFolderDetector.GetDownloadsFolderPath() ?? Environment.GetFolderPath(Environment.SpecialFolder.Desktop);

        // The archive filter is listed first, so it is the default; the All files entry lets any
        // file type be chosen.
        dialog.Filter = $"All archives|*.zip;*.7z;*.rar|All files|*.*";

        var result = dialog.ShowDialog();
        if (result != System.Windows.Forms.DialogResult.OK)
            return;

        // The dialog's result is checked again on disk; a missing file raises
        // InvalidLiveryException instead of reaching the installer.
        if (!File.Exists(dialog.FileName))
            throw new InvalidLiveryException("Livery archive was not found!");

        await InstallFromFile(dialog.FileName);
    }

    public async Task InstallFromFile(string file)
    {
        // A second request while an install is running is dropped silently rather than queued.
        if (!this.CanUserInstall)
            return;

        try
        {
            this.CanUserInstall = false;
            this.DownloadAndInstallCommand.NotifyCanExecuteChanged();
            await _liveryInstallService.InstallFromFile(file);
        }
        finally
        {
            this.CanUserInstall = true;
            this.DownloadAndInstallCommand.NotifyCanExecuteChanged();
        }
    }

    private bool CanDownloadAndInstall(string url)
    {
        if (string.IsNullOrWhiteSpace(DownloadUrlTextBox))
            return false;

        if (!CanUserInstall)
            return false;

        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            return false;

        if (!_liveryInstallService.AllowedDownloadHosts.Contains(uri.Host, new CaseInsensitiveIEqualityComparer()))
            return false;

        return true;
    }

    [RelayCommand]
    private void OpenAboutWindow()
    {
        _windowService.ShowAboutWindow();
    }
    
    /// <summary>
    /// Persists the current size so the next launch starts with it.
    /// </summary>
    public void SaveWindowDimensions()
    {
        _settings.Instance.WindowWidth = Width;
        _settings.Instance.WindowHeight = Height;
        _settings.Save();
    }
}
