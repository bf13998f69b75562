/*
 * Shows a modal aircraft picker whose view model comes from a service provider, either passed in
 * directly or built from a service collection.
 */
using LiveryLink.Dialogs;
using Microsoft.Extensions.DependencyInjection;
using LiveryLink.Common;

namespace LiveryLink.Services;

public sealed class DialogService(ServiceProvider serviceProvider) : IDialogService
{
    private ServiceProvider ServiceProvider { get; } = serviceProvider;

    public DialogService(IServiceCollection services) : this(services.BuildServiceProvider())
    {
    }

    public ListItemModel? ShowAircraftSelectionModal(string title, ListItemModel[] aircraftNames)
    {
        var vm = ServiceProvider.GetRequiredService<ListBoxModalViewModel>();
        vm.Options = aircraftNames;

        var modal = new ListBoxModalWindow
        {
            Title = $"Select Aircraft: {title}",
            DataContext = vm,
        };

        App.Dispatch(() => modal.ShowDialog());

        // When IsOkClicked is false, null is returned even if an option was selected.
        if (!vm.IsOkClicked)
        {
            return null;
        }

        return vm.SelectedOption;
    }
}
