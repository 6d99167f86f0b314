/*
 * Wraps an inner entry, MyEntry, in a view that checks numeric input against a bindable upper
 * limit. Every text change reruns CheckValueValidity, which shows a toast and red text when the
 * number exceeds MaxValue.
 */
using System;
using System.Threading.Tasks;
using Plugin.Toast;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace GaltaTia.CustomControls.Entry
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ScEntry : ContentView
    {
        #region BindableProperties

        public static readonly BindableProperty ScPlaceholder =
           BindableProperty.Create("PlaceHolder", typeof(string), typeof(ScEntry), string.Empty, BindingMode.TwoWay);

        public static readonly BindableProperty ScText =
          BindableProperty.Create("Text", typeof(string), typeof(ScEntry), string.Empty, BindingMode.TwoWay);

        /// <summary>
        /// Defaults to double.MaxValue, so no limit applies until one is set.
        /// </summary>
        public static readonly BindableProperty MaxValueProperty =
          BindableProperty.Create("MaxValue", typeof(double), typeof(ScEntry), double.MaxValue, BindingMode.TwoWay);

        #endregion

        public string PlaceHolder
        {
            get { return (string)GetValue(ScPlaceholder); }
            set { SetValue(ScPlaceholder, value); MyEntry.Placeholder = value; }
        }

        /// <summary>
        /// Reads and writes the inner entry directly, not the ScText bindable property.
        /// </summary>
        public string Text { get { return MyEntry.Text; } set { MyEntry.Text = value; } }

        public double MaxValue { get { return (double)GetValue(MaxValueProperty); } set { SetValue(MaxValueProperty, value); } }



        public ScEntry()
        {
            InitializeComponent();

            MyEntry.TextChanged += (object sender, TextChangedEventArgs e) =>
            {
                CheckValueValidity();
            };
        }

        public void HandleTappedEntry(object sender, EventArgs e)
        {
            MyEntry.Focus();
            MyEntry.CursorPosition = 0;
            // Cursor 0 plus the full length selects all text; null text selects nothing.
            MyEntry.SelectionLength = MyEntry.Text != null ? MyEntry.Text.Length : 0;
        }

        public async void CustomFocus()
        {
            // Waits half a second before focusing; being async void, it cannot be awaited.
            await Task.Delay(500);
            MyEntry.Focus();
            MyEntry.CursorPosition = 0;
            MyEntry.SelectionLength = MyEntry.Text != null ? MyEntry.Text.Length : 0;
        }

        private void CheckValueValidity()
        {
            // A failed parse leaves value at 0, so empty or non-numeric text passes. With MaxValue
            // 100, text "150" triggers the toast and red text.
            double.TryParse(this.Text, out double value);

            if (value > this.MaxValue)
            {
                // Repeats on every change while the value stays over the limit.
                CrossToastPopUp.Current.ShowToastMessage($"limiet = {MaxValue}");
                MyEntry.TextColor = Color.Red;
            }
            else
            {
                MyEntry.TextColor = Color.Black;
            }
        }
    }

}
