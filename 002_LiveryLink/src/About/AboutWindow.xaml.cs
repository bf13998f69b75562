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
            // Ampersands are escaped so the shell does not split the URL at them.
            var psi = new ProcessStartInfo(e.Uri.ToString().Replace("&", "^&"))
            {
                UseShellExecute = true
            };

            Process.Start(psi);
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            ThemeManager.RegisterThemedWindow(this);
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Closing only hides the window, so the same instance can be shown again.
            this.Visibility = Visibility.Hidden;
            e.Cancel = true;
        }
    }

}
