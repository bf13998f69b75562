/*
 * Code-behind for a WPF user control that only loads its XAML.
 */
using System.Windows.Controls;

namespace LiveryLink.Common;

public partial class Copy : UserControl
{
    public Copy()
    {
        InitializeComponent();
    }
}
