/*
 * A list cell that binds its two icons, label and status to the item's IsChecked, IsNotChecked,
 * Object and Text. On appearing, it dims and disables rows whose status isn't "Pickbaar", shows
 * the unlock button only for a "locked" status and colours a "Geraapt" status green.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace GaltaTia.CustomControls.GenericRadioButton
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class GenericRadioButtonCell : ViewCell
    {
        public GenericRadioButtonCell()
        {
            InitializeComponent();
            checkedIcon.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsChecked"));
            notCheckedIcon.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsNotChecked"));
            text.SetBinding(Label.TextProperty, new Binding("Object"));
            status.SetBinding(Label.TextProperty, new Binding("Text"));
        }

        public bool Clickable
        {
            // Exact, case-sensitive match against the bound status text.
            get { return status.Text == "Pickbaar"; }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Non-clickable rows are drawn at 30% opacity.
            var opacity = Clickable ? 1.0 : 0.3;
            rowLayout.IsEnabled = Clickable;
            text.Opacity = opacity;
            status.Opacity = opacity;
            checkedIcon.Opacity = opacity;
            notCheckedIcon.Opacity = opacity;
            // Unlike the other checks, this one lowercases first, so "Locked" also shows the
            // button; otherwise the button is fully transparent but still takes up space in the
            // layout.
            unlockButton.Opacity = status.Text.ToLower() == "locked" ? 1 : 0;

            if (status.Text == "Geraapt")
            {
                status.TextColor = Color.Green;
            }
        }
    }
}
