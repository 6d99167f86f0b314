using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace GaltaTia.CustomControls.CheckBox
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ScCheckBox : ContentView
    {

        public ScCheckBoxModel Item { get; set; }

        public static readonly BindableProperty CheckBoxIsChecked =
            BindableProperty.Create(nameof(IsChecked), typeof(bool), typeof(ScCheckBox), false, BindingMode.TwoWay);

        /// <summary>
        /// Defaults true, the inverse of CheckBoxIsChecked, so the unchecked image shows initially.
        /// </summary>
        public static readonly BindableProperty CheckBoxNotChecked =
            BindableProperty.Create(nameof(NotChecked), typeof(bool), typeof(ScCheckBox), true, BindingMode.TwoWay);

        /// <summary>
        /// Initializes a new instance of the <see cref="ScCheckBox"/> class.
        /// </summary>
        public ScCheckBox(bool Tappable)
        {
            InitializeComponent();

            this.Item = new ScCheckBoxModel();

            // Source is this control, not BindingContext, so each image's visibility follows the
            // control's own properties.
            this.isCheckedImage.SetBinding(ScCheckBox.IsVisibleProperty, new Binding("IsChecked", source: this));
            this.notCheckedImage.SetBinding(ScCheckBox.IsVisibleProperty, new Binding("NotChecked", source: this));

			// When false, no tap handler is attached and the box only displays state.
			if (Tappable == true)
			{
                var tapGestureRecognizer = new TapGestureRecognizer()
                {
                    NumberOfTapsRequired = 1
                };
                tapGestureRecognizer.Tapped += CheckboxTapped;
                // Attached to the layout holding both images, so a tap on either toggles.
                this.parent.GestureRecognizers.Add(tapGestureRecognizer);
			}
        
        }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="ScCheckBox"/> is checked.
        /// </summary>
        /// <value><c>true</c> if is checked; otherwise, <c>false</c>.</value>
        public bool IsChecked
        {
            get
            {
                return (bool)GetValue(CheckBoxIsChecked);
            }
            set
            {
                SetValue(CheckBoxIsChecked, value);
            }
        }

    public bool NotChecked
    {
        get
        {
            return (bool)GetValue(CheckBoxNotChecked);
        }
        set
        {
            SetValue(CheckBoxNotChecked, value);
        }
    }

    /// <summary>
    /// This block of code will serve when tapping the check box. The value of "Checked" will be updated.
    /// </summary>
    public void CheckboxTapped(object sender, EventArgs e)
    {
        // Pass the pre-toggle value negated, so the item records the state the box is about to
        // show.
        this.Item.SetSelectState(!IsChecked);
        this.IsChecked = !IsChecked;
        // Must run after the line above: it reads the new IsChecked, keeping NotChecked its
        // inverse so exactly one image shows.
        this.NotChecked = !IsChecked;
    }


}
}
