/*
 * View model for a modal list picker. The Ok command is enabled only while an option is selected.
 * Ok and Cancel both record the outcome in IsOkClicked and then raise RequestClose, so a listener
 * can close the dialog and read the result.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LiveryLink.Common;

namespace LiveryLink.Dialogs
{
    public partial class ListBoxModalViewModel : ObservableObject
    {
        public event EventHandler? RequestClose;

        [ObservableProperty, NotifyCanExecuteChangedFor(nameof(OkCommand))]
        private ListItemModel? selectedOption;

        [ObservableProperty]
        private ListItemModel[]? options;

        [ObservableProperty]
        private bool isOkClicked;

        [RelayCommand(CanExecute = nameof(CanExecuteOk))]
        private void Ok()
        {
            // This is set before RequestClose is raised, so handlers already see the outcome when
            // they run.
            IsOkClicked = true;
            RequestClose?.Invoke(this, EventArgs.Empty);
        }

        public bool CanExecuteOk => SelectedOption is not null;

        [RelayCommand]
        private void Cancel()
        {
            IsOkClicked = false;
            RequestClose?.Invoke(this, EventArgs.Empty);
        }
    }
}
