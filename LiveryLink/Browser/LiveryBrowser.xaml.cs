/*
 * Code-behind for the livery browser view; it only loads its XAML content.
 */
using System.Windows;
using System.Windows.Controls;

using LiveryLink.Core;

namespace LiveryLink.Browser
{
    public partial class LiveryBrowser : UserControl
    {
        public LiveryBrowser()
        {
            InitializeComponent();
        }
    }
}
