namespace LiveryLink.Browser
{
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for Module.xaml
    /// </summary>
    public partial class Module : UserControl
    {
        public Module()
        {
            // Loads the markup for this control.
            this.InitializeComponent();
        }
    }
}
