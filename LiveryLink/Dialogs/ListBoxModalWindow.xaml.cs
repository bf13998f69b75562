/*
 * Dialog window that closes itself when its ListBoxModalViewModel raises RequestClose. It
 * subscribes whenever such a view model becomes its DataContext. It registers with ThemeManager
 * once its native window source exists.
 */
using System;
using System.Windows;
using LiveryLink.Themes;

namespace LiveryLink.Dialogs
{
    public partial class ListBoxModalWindow : Window
    {
        public ListBoxModalWindow()
        {
            InitializeComponent();
            this.DataContextChanged += ListBoxModalWindow_DataContextChanged;
        }

        private void ListBoxModalWindow_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue is ListBoxModalViewModel viewModel)
            {
                viewModel.RequestClose += ViewModel_RequestClose;
            }
        }

        private void ViewModel_RequestClose(object sender, EventArgs e)
        {
            this.Close();
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // Registration waits for OnSourceInitialized, the point where the window's native
            // source has been created.
            ThemeManager.RegisterThemedWindow(this);
        }
    }
}
