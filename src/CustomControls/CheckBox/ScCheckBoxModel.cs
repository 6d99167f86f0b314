/*
 * Holds one selection flag for a check box and raises PropertyChanged for ItemSelected on each
 * assignment, so bound views can refresh.
 */
using System.ComponentModel;

namespace GaltaTia.CustomControls.CheckBox
{
    public class ScCheckBoxModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private bool _isSelected { get; set; }

        public ScCheckBoxModel()
        {

        }

        public bool ItemSelected
        {
            get
            {
                return _isSelected;
            }
            set
            {
                _isSelected = value;
                // Fires on every set, even when the value is unchanged.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ItemSelected)));
            }
        }

        public void SetSelectState(bool newState)
        {
            // Goes through the property so listeners are notified.
            ItemSelected = newState;
        }
    }
}
