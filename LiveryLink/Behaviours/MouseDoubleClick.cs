/*
 * Attached property that runs a bound ICommand when its element is double-clicked with the left
 * button. Setting the property hooks a MouseLeftButtonDown handler. On a second click the handler
 * reads the command back from the element and runs it with a null parameter if CanExecute allows.
 */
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
            // Elements that are not FrameworkElements accept the value but never get a handler.
            if (d is FrameworkElement element)
            {
                // The handler is removed before it is added, so however often the property
                // changes, one double-click runs the command once.
                element.MouseLeftButtonDown -= Element_MouseLeftButtonDown;
                element.MouseLeftButtonDown += Element_MouseLeftButtonDown;
            }
        }

        private static void Element_MouseLeftButtonDown(object sender, MouseButtonEventArgs args)
        {
            if (args.ClickCount == 2)
            {
                // Read at click time, so a replaced command takes effect without rehooking, and a
                // null value does nothing.
                var command = GetCommand((DependencyObject)sender);
                if (command != null && command.CanExecute(null))
                {
                    command.Execute(null);
                }
            }
        }
    }
}
