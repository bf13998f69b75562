/*
 * Pairs a text label with a value, so a list can show one and hand back the other.
 */
namespace LiveryLink.Common
{
    public class ListItemModel
    {
        public string DisplayName { get; set; }
        public object SelectedValue { get; set; }

        /// <summary>
        /// With one argument, the same string serves as both label and value.
        /// </summary>
        public ListItemModel(string name)
        {
            DisplayName = name;
            SelectedValue = name;
        }

        public ListItemModel(string displayName, object selectedValue)
        {
            SelectedValue = selectedValue;
            DisplayName = displayName;
        }
    }
}
