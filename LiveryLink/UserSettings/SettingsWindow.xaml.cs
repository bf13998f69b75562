/*
 * Settings window that stays on top and is hidden rather than closed, handing the close to the
 * view model's closing command.
 */
using System.ComponentModel;
using System.Windows;
using LiveryLink.Themes;

namespace LiveryLink.UserSettings
{
    /// <summary>
    /// Interaction logic for SettingsWindow.xaml
    /// </summary>
    public partial class SettingsWindow : Window
    {
        public SettingsWindow()
        {
            InitializeComponent();
            Topmost = true;
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            // Registered here because ThemeManager needs the HwndSource, which exists only once
            // the source is initialized.
            ThemeManager.RegisterThemedWindow(this);
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            Visibility = Visibility.Hidden;
            var viewModel = (Content as SettingsView)?.DataContext as SettingsViewModel
                            ?? throw new InvalidOperationException("There was a problem saving your settings!");
            viewModel.WindowClosingCommand.Execute(null);
            // Cancelling keeps this instance alive while hidden.
            e.Cancel = true;
        }
    }
}
