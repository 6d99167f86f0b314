/*
 * Shared helpers for Xamarin.Forms pages. They step numeric entries up and down, switch article
 * input between a scanner entry and a keyboard entry, select an entry's text on focus, tell single
 * taps from double taps on list items, and fade in a highlighted label. The input mode lives in
 * the static flags keyboardactive and scannedfromcamera, which every instance and page shares:
 * KeyboardPressed flips the mode, KeyboardDisable resets it, and FocusOnRightArticleEntry and
 * FocusArticleField read it to pick an entry.
 */
using System;
using Xamarin.Forms;
using System.Globalization;
using System.Threading.Tasks;

namespace GaltaTia.Services
{
	public class UtilityService
    {
        /// <summary>
        /// Tap state per instance: 0 when idle, 1 while a first tap waits, and -1 just before the
        /// increment that ends a double tap.
        /// </summary>
        int tapped = 0;

        /// <summary>
        /// Blank text counts as 0, so "" with add becomes "1".
        /// </summary>
        public void PlusMinusTextField(bool add, Entry textfield)
        {
            if (string.IsNullOrWhiteSpace(textfield.Text))
            {
                textfield.Text = "0";
            }
            if (add)
            {
                // ToString uses the current culture, so a comma is turned into a dot to keep the
                // text parseable as invariant next time. For example, "2.5" becomes "3.5".
                textfield.Text = (decimal.Parse(textfield.Text, CultureInfo.InvariantCulture) + 1).ToString().Replace(',', '.');
            }
            else
            {
                textfield.Text = (decimal.Parse(textfield.Text, CultureInfo.InvariantCulture) - 1).ToString().Replace(',', '.');
            }
        }

        /// <summary>
        /// Reads an amount as staff type it: a comma counts as the decimal separator, as the app
        /// writes amounts with a dot. False for empty text or text that is not a number.
        /// </summary>
        public static bool TryParseAmount(string text, out decimal amount)
        {
            return decimal.TryParse(text?.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out amount);
        }

        /// <summary>
        /// Both flags start false, and false means the scanner entry is the active one.
        /// </summary>
        public static bool keyboardactive, scannedfromcamera = false;

        /// <summary>
        /// Branches on the flag before flipping it. True switches to the scanner entry, and false
        /// switches to the keyboard entry. In both cases the text is carried across. Afterwards,
        /// true means the keyboard entry is showing.
        /// </summary>
        public void KeyboardPressed(Image keyboardimage, Entry artikelEntry, Entry scannerartikelEntry)
        {
            if (keyboardactive)
            {
                keyboardimage.Source = "keyboardactive.png";
                artikelEntry.IsVisible = false;
                scannerartikelEntry.IsVisible = true;
                scannerartikelEntry.Text = artikelEntry.Text;
                scannerartikelEntry.Focus();
            }
            else
            {
                keyboardimage.Source = "keyboardnotactive.png";
                artikelEntry.IsVisible = true;
                artikelEntry.Text = scannerartikelEntry.Text;
                scannerartikelEntry.IsVisible = false;
                artikelEntry.Focus();
            }
            keyboardactive = !keyboardactive;
        }

        public void KeyboardDisable(Image keyboardimage, Entry artikelEntry, Entry scannerartikelEntry)
        {
            keyboardimage.Source = "keyboardactive.png";
            artikelEntry.IsVisible = false;
            scannerartikelEntry.IsVisible = true;
            // Copies text only when it is non-empty and differs from the scanner entry's text.
            if (artikelEntry.Text != string.Empty && artikelEntry.Text != scannerartikelEntry.Text && artikelEntry.Text != null)
            {
                scannerartikelEntry.Text = artikelEntry.Text;
            }
            scannerartikelEntry.Focus();
            // Ends in the same state as KeyboardPressed leaves after switching to the scanner
            // entry.
            keyboardactive = false;
        }

        public void FocusOnRightArticleEntry(Entry artikelEntry, Entry scannerartikelEntry)
        {
            // After a camera scan, visibility and focus stay as they are for this one call,
            // because the flag is cleared below in every case.
            if (!scannedfromcamera)
            {
                scannerartikelEntry.IsVisible = keyboardactive == false;
                artikelEntry.IsVisible = keyboardactive == true;

                if (keyboardactive == true)
                {
                    artikelEntry.Focus();
                }
                else
                {
                    scannerartikelEntry.Focus();
                }
            }
            scannedfromcamera = false;
        }

        public void OnEntryFocusedSelectAll(object sender, FocusEventArgs e)
        {
            var entry = sender as Entry;

            if (entry != null)
            {
                // The selection spans the whole text, or is zero when Text is null.
                Device.BeginInvokeOnMainThread(() =>
                {
                    entry.CursorPosition = 0;
                    entry.SelectionLength = entry.Text == null ? 0 : entry.Text.Length;
                });
            }
        }

        /// <summary>
        /// A double tap calls only doubleTapped, with the second tap's args. A single tap calls
        /// singleTapped 300 ms later, with its own args.
        /// </summary>
        public void TapOrDoubleTapEvent(ItemTappedEventArgs args, Action<ItemTappedEventArgs> singleTapped, Action<ItemTappedEventArgs> doubleTapped)
        {
            if (tapped == 0)
            {
                // The first tap waits 300 ms. A second tap in that window sets the counter to -1
                // and then to 0, so this check finds 0 and skips the single-tap action. The
                // continuation runs on the main thread, as the taps do.
                Task.Delay(300).ContinueWith((t) =>
                {
                    if (tapped == 1)
                    {
                        singleTapped(args);
                        tapped = 0;
                    }
                }, TaskScheduler.FromCurrentSynchronizationContext());
            }
            else
            {
                doubleTapped(args);
                tapped = -1;
            }
            tapped++;
        }

        /// <summary>
        /// Bolds the label and fades it in over one second.
        /// </summary>
        public void HighlightLabel(Label label)
        {
            label.FontAttributes = FontAttributes.Bold;

            label.Opacity = 0;

            label.FadeTo(1, 1000, Easing.CubicInOut).ContinueWith((t) =>
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    // The bold is kept while another FadeTo on this label still runs, so a repeat
                    // call keeps the label bold until its own fade ends.
                    if (!label.AnimationIsRunning("FadeTo"))
                    {
                        label.FontAttributes = FontAttributes.None;
                    }
                });

            });
        }

        public void FocusArticleField(Entry artikelEntry, Entry scannerartikelEntry, Image keyboardimage)
        {
            // Uses the same rule as FocusOnRightArticleEntry: the keyboard entry when the flag is
            // true, otherwise the scanner entry.
            if (keyboardactive)
            {
                artikelEntry.Unfocus();
                artikelEntry.Focus();
            }
            else
            {
                scannerartikelEntry.Unfocus();
                scannerartikelEntry.Focus();
            }
        }
    }
}
