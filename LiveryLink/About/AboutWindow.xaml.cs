/*
 * Code-behind for the About window: links open through the shell, the window registers with the
 * theme manager, and closing only hides it so the same instance can be shown again.
 */
namespace LiveryLink.About
{
    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Windows;
    using System.Windows.Navigation;
    using LiveryLink.Themes;

    /// <summary>
    /// Interaction logic for AboutWindow.xaml
    /// </summary>
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            this.InitializeComponent();
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // The shell opens the URL as it is; no command interpreter reads it.
            var psi = new ProcessStartInfo(e.Uri.ToString())
            {
                UseShellExecute = true
            };

            Process.Start(psi);
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // Called after the base method, so the window's native handle already exists when the
            // theme manager receives it.
            ThemeManager.RegisterThemedWindow(this);
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            this.Visibility = Visibility.Hidden;
            e.Cancel = true;
        }
    }

}
