/*
 * Code-behind for a livery view. When files are dropped, the first one becomes the view model's
 * thumbnail if it passes the texture-file check.
 */
using System.Windows;
using System.Windows.Controls;

namespace LiveryLink.Browser
{
    public partial class Livery : UserControl
    {
        public Livery()
        {
            InitializeComponent();
        }

        private async void Livery_Drop(object sender, DragEventArgs e)
        {
            var vm = (LiveryViewModel)DataContext;
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                var files = (string[])e.Data.GetData(DataFormats.FileDrop);
                // Files beyond the first are ignored.
                var filePath = files[0];
                if (!filePath.IsValidTextureFile())
                {
                    return;
                }
                await vm.SetThumbnail(filePath);
            }
        }
    }

}
