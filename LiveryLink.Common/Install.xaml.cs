/*
 * Code-behind for a WPF user control that only loads its XAML.
 */
using System.Windows.Controls;

namespace LiveryLink.Common;

public partial class Install : UserControl
{
    public Install()
    {
        InitializeComponent();
    }
}
