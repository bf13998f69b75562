/*
 * Contract for a modal that picks one aircraft item from given choices.
 */
namespace LiveryLink.Services
{
    using LiveryLink.Common;

    public interface IDialogService
    {
        ListItemModel ShowAircraftSelectionModal(string title, ListItemModel[] aircraftNames);
    }
}
