/*
 * Code-behind for a WPF user control that only loads its XAML.
 */
using System.Windows.Controls;

namespace LiveryLink.Common;

public partial class GearIcon : UserControl
{
    public GearIcon()
    {
        InitializeComponent();
    }
}
