// Stand-in for the Notification.Wpf package (no registry here serves it): toasts and a progress bar,
// each shown in a small borderless WPF window at the bottom right of the screen.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Notification.Wpf.Base.Interfaces.Base;
using Notification.Wpf.Classes;

namespace Notification.Wpf
{
    /// <summary>
    /// This stub has only two notification types. Notification.Wpf also defines Information,
    /// Success and Warning.
    /// </summary>
    public enum NotificationType { Error, Notification }

    public enum NotificationTextTrimType { NoTrim }

    public enum ImagePosition { Left }

    public class NotificationImage
    {
        public ImagePosition Position { get; set; }
        public ImageSource? Source { get; set; }
    }

    public class NotificationContent
    {
        public string? Title { get; set; }
        public string? Message { get; set; }
        public object? Icon { get; set; }
        public Brush? Foreground { get; set; }
        public Brush? Background { get; set; }
        public NotificationTextTrimType TrimType { get; set; }
        public NotificationImage? Image { get; set; }
        public NotificationType Type { get; set; } = NotificationType.Notification;
        public int RowsCount { get; set; } = 2;
    }

    public interface INotificationManager : IProgressManager
    {
        void Show(NotificationContent content, TimeSpan? expirationTime = null, Action? onClick = null);
    }

    public class NotificationManager : INotificationManager
    {
        public void Show(NotificationContent content, TimeSpan? expirationTime = null, Action? onClick = null)
        {
            // This stub ignores Type, TrimType and RowsCount. Notification.Wpf styles a toast by
            // its Type and trims its message to RowsCount rows.
            var text = new StackPanel { Margin = new Thickness(8) };
            text.Children.Add(new TextBlock { Text = content.Title, FontWeight = FontWeights.Bold });
            text.Children.Add(new TextBlock { Text = content.Message, TextWrapping = TextWrapping.Wrap });

            var row = new DockPanel();
            if (content.Image?.Source is not null)
            {
                var image = new Image { Source = content.Image.Source, MaxWidth = 96, MaxHeight = 96 };
                DockPanel.SetDock(image, (Dock)content.Image.Position);
                row.Children.Add(image);
            }
            if (content.Icon is ImageSource icon)
            {
                row.Children.Add(new Image { Source = icon, Width = 24, Height = 24, Margin = new Thickness(8) });
            }
            row.Children.Add(text);

            var window = CreateWindow(row, content.Background ?? Brushes.White, content.Foreground ?? Brushes.Black);
            window.MouseLeftButtonUp += (_, _) =>
            {
                onClick?.Invoke();
                window.Close();
            };
            var timer = new DispatcherTimer { Interval = expirationTime ?? TimeSpan.FromSeconds(5) };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                window.Close();
            };
            window.Show();
            timer.Start();
        }

        public NotifierProgress<(double?, string?, string?, bool?)> ShowProgressBar()
        {
            var title = new TextBlock { FontWeight = FontWeights.Bold };
            var message = new TextBlock { TextWrapping = TextWrapping.Wrap };
            var bar = new ProgressBar { Height = 12, Minimum = 0, Maximum = 100, Margin = new Thickness(0, 6, 0, 0) };
            var panel = new StackPanel { Margin = new Thickness(8), Children = { title, message, bar } };
            var window = CreateWindow(panel, Brushes.White, Brushes.Black);
            window.Show();

            var dispatcher = window.Dispatcher;
            var progress = new NotifierProgress<(double?, string?, string?, bool?)>(report => dispatcher.BeginInvoke(() =>
            {
                bar.Value = report.Item1 ?? 0;
                bar.IsIndeterminate = report.Item1 is null;
                message.Text = report.Item2;
                title.Text = report.Item3;
            }));
            progress.CancelSource.Token.Register(() => dispatcher.BeginInvoke(window.Close));
            return progress;
        }

        private static Window CreateWindow(UIElement content, Brush background, Brush foreground)
        {
            var window = new Window
            {
                Content = content,
                Background = background,
                Foreground = foreground,
                Width = 350,
                SizeToContent = SizeToContent.Height,
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                ShowActivated = false,
                Topmost = true,
            };
            window.Loaded += (_, _) =>
            {
                window.Left = SystemParameters.WorkArea.Right - window.ActualWidth - 8;
                window.Top = SystemParameters.WorkArea.Bottom - window.ActualHeight - 8;
            };
            return window;
        }
    }
}

namespace Notification.Wpf.Classes
{
    /// <summary>
    /// Reports progress to the bar that created it; cancelling its CancelSource closes the bar.
    /// </summary>
    public class NotifierProgress<T> : IProgress<T>, IDisposable
    {
        private readonly Action<T> _report;

        public NotifierProgress(Action<T> report)
        {
            _report = report;
        }

        public CancellationTokenSource CancelSource { get; } = new();

        public void Report(T value)
        {
            if (!CancelSource.IsCancellationRequested) _report(value);
        }

        public void Dispose()
        {
            if (!CancelSource.IsCancellationRequested) CancelSource.Cancel();
        }
    }
}

namespace Notification.Wpf.Base.Interfaces.Base
{
    public interface IProgressManager
    {
        NotifierProgress<(double?, string?, string?, bool?)> ShowProgressBar();
    }
}
