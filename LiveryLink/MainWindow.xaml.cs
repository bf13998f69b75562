/*
 * Applies the theme once the window has its native handle. Closing the window saves its size and
 * shuts the whole app down. Dropping an archive file on the window installs it.
 */
using System.ComponentModel;
using System.Windows;
using LiveryLink.Themes;

namespace LiveryLink;

public partial class MainWindow : Window
{
    private readonly IShutdownOrchestrator _shutdownOrchestrator;

    public MainWindow(IShutdownOrchestrator shutdownOrchestrator)
    {
        _shutdownOrchestrator = shutdownOrchestrator;
        InitializeComponent();
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // Placed in OnSourceInitialized, after the base call, because the window's native handle
        // exists by then.
        ThemeManager.RegisterThemedWindow(this);
    }

    /// <summary>
    /// The app runs until an explicit Shutdown, so closing the window saves its size and shuts down.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        (DataContext as MainWindowViewModel)?.SaveWindowDimensions();
        base.OnClosing(e);
        _shutdownOrchestrator.Shutdown();
    }

    private async void Window_Drop(object sender, DragEventArgs e)
    {
        if (DataContext is not MainWindowViewModel viewModel || !e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            return;
        }

        // Only the first dropped file is used. Files that are not archives are ignored.
        var file = ((string[])e.Data.GetData(DataFormats.FileDrop))[0];
        if (file.IsArchiveFile())
        {
            await viewModel.InstallFromFile(file);
        }
    }
}
