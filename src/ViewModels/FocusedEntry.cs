using Xamarin.Forms;

namespace GaltaTia.ViewModels
{
    /// <summary>
    /// An entry that, when selectAllOnFocus is set, selects its whole text on focus, so a typed
    /// quantity replaces the old one.
    /// </summary>
    public class FocusedEntry : Entry
    {
        public FocusedEntry(bool selectAllOnFocus)
        {
            if (selectAllOnFocus)
            {
                Focused += App.Current.utilityService.OnEntryFocusedSelectAll;
            }
        }
    }
}
