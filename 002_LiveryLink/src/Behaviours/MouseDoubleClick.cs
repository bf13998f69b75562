namespace LiveryLink.Behaviours
{
    using System.Windows;
    using System.Windows.Input;

    public static class MouseDoubleClick
    {
        public static readonly DependencyProperty CommandProperty =
            DependencyProperty.RegisterAttached(
                "Command",
                typeof(ICommand),
                typeof(MouseDoubleClick),
                new PropertyMetadata(null, OnCommandChanged));

        public static ICommand GetCommand(DependencyObject obj)
        {
            return (ICommand)obj.GetValue(CommandProperty);
        }

        public static void SetCommand(DependencyObject obj, ICommand value)
        {
            obj.SetValue(CommandProperty, value);
        }

        private static void OnCommandChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is FrameworkElement element)
            {
                // A new handler is added on every change of the property, and none is ever
                // removed, so setting it twice runs the command twice.
                element.MouseLeftButtonDown += (sender, args) =>
                {
                    // Only the second click of a double-click runs the command.
                    if (args.ClickCount == 2)
                    {
                        var command = GetCommand(element);
                        // The command is always called with a null parameter.
                        if (command != null && command.CanExecute(null))
                        {
                            command.Execute(null);
                        }
                    }
                };
            }
        }
    }
}
