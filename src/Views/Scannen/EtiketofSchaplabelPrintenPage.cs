/*
 * Lets the user collect EAN codes with label quantities into a print list, by camera scan, scanner
 * text input, clipboard scan events or typed entry. Every code route ends in ScanningComplete,
 * which stores the code in eanCode and calls AddToPrintList. A scan of a listed code adds one,
 * while the plus/minus buttons and the quantity entry set an absolute quantity through
 * PlusMinusEvent, and a quantity of 0 removes the row. GetProduct matches codes against the list
 * despite leading zeros and UPC-A/UPC-E forms. OnAppearing clears only the current code and
 * entries, so the list survives each reappearance, and leaving with rows asks for confirmation.
 */
using GaltaTia.Services;
using GaltaTia.ViewModels;
using GaltaTia.ViewModels.Carousel;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using Xamarin.Forms;

namespace GaltaTia.Views.Scannen
{
    public class EtiketofSchaplabelPrintenPage : ScBaseContentPage
    {
        StackLayout layout;
        Entry artikelEntry, scannerartikelEntry, aantalEntry;
        Image keyboardImage;
        Label  aantalLabel;
        Button printlijstButton, scannenButton;
        /// <summary>
        /// These are the rows to print. The same instance is handed to EtiketofSchaplabelListPage,
        /// and its Count decides whether the Printlijst button is enabled.
        /// </summary>
        ObservableCollection<EtiketofSchaplabelListRow> printLines;
        StackLayout aantalLayout, plusminusbuttonLayout, artikelLayout, buttonlayout, labelentryLayout, printenLayout;
        ScrollView scroll;
        /// <summary>
        /// This is the code currently being edited. Empty means no article, which disables the
        /// plus/minus buttons and makes AddToPrintList only refresh them.
        /// </summary>
        string eanCode;
        /// <summary>
        /// This is set by any text change in the typed article entry and cleared on unfocus, so
        /// only an edited code is submitted when that entry loses focus.
        /// </summary>
        bool artikelchanged;

        public EtiketofSchaplabelListRow savedrow;

        public EtiketofSchaplabelPrintenPage()
        {
            NavigationPage.SetHasNavigationBar(this, false);

            layout = new StackLayout
            {
                BackgroundColor = Color.White,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Spacing = -0.5,
                Padding = 0
            };

            layout.Children.Add(App.Current.viewService.CreateNavigation("Label printen", Navigation, BackButtonPressed, true, true));

            printLines = new ObservableCollection<EtiketofSchaplabelListRow>();

            // artikelEntry, scannerartikelEntry and keyboardImage are assigned only in
            // AddEventsToArtikelEntries, which is passed here as a callback, so they stay null
            // until the factory invokes it.
            artikelLayout = App.Current.viewService.CreateSimpleArticleEntryLayout(AddEventsToArtikelEntries);

            aantalLabel = App.Current.viewService.CreateDefaultLabel("Aantal");

            aantalEntry =  new  Entry
            {
                Keyboard = Keyboard.Numeric,
                Text = "0",
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            plusminusbuttonLayout = App.Current.viewService.CreatePlusMinusButtonStack(aantalEntry, PlusMinusEvent);
            // A typed quantity is stored as the plus/minus buttons store it.
            aantalEntry.Unfocused += (a, c) => { if (!string.IsNullOrWhiteSpace(aantalEntry.Text)) PlusMinusEvent(); };

            aantalLayout = new StackLayout
            {
                Spacing = 0,
                Padding = 0,
                Children =
                {
                    aantalLabel,
                    aantalEntry,
                    plusminusbuttonLayout
                }
            };

            printlijstButton = App.Current.viewService.CreateDefaultButton("Printlijst");
            // The button starts disabled because the list is empty; buttonValidation switches it
            // on once a row exists.
            printlijstButton.IsEnabled = false;
            printlijstButton.Clicked += async (a, c) =>
            {
                await Navigation.PushAsync(new EtiketofSchaplabelListPage(printLines), false);
            };

            scannenButton = App.Current.viewService.CreateDefaultButton("Scannen");
            scannenButton.Clicked += async (a, c) =>
            {
                   await ScannerService.StartScanning(Navigation, "EtiketofSchaplabelPrintenPage", ScanningComplete);
            };

            buttonlayout =  new  StackLayout
            {
                VerticalOptions = LayoutOptions.End,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Padding = new Thickness(20, 0, 20, 20),
                Spacing = 0,
                Children =
                {
                printlijstButton,
                scannenButton
                }
            };
            labelentryLayout =  new  StackLayout
            {
                Padding = new Thickness(20),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Spacing = 0,
                Children =
                {
                artikelLayout,
                aantalLayout
                }
            };
            printenLayout =  new  StackLayout
            {
                Padding = 0,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Spacing = 0,
                Children =
                {
                labelentryLayout,
                buttonlayout
                }
            };

            scroll = new ScrollView
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                Content = printenLayout
            };

            layout.Children.Add(scroll);

            Content = layout;
        }

        void PlusMinusEvent()
        {
            // The text is parsed with the current culture, and a negative value is clamped to 0;
            // for a listed code this removes its row.
            string value = decimal.Parse(aantalEntry.Text) < 0 ? "0" : aantalEntry.Text;
            AddToPrintList(decimal.Parse(value));
        }

        /// <summary>
        /// An empty code only refreshes the buttons. Because eanCode is still overwritten with it,
        /// the plus/minus buttons become disabled.
        /// </summary>
        public void ScanningComplete(string eancode, string page, bool scanningfromcamera)
        {
            eanCode = eancode;
            if (eancode == "")
            {
                buttonValidation();
                return;
            }
            // With no amount the call passes -1, so a listed code gets one more label and a new
            // code starts at 1.
            AddToPrintList();

            // When either entry already shows the scanned code, both are set to it so the typed
            // and scanner fields agree.
            if (artikelEntry.Text == eancode || scannerartikelEntry.Text == eancode)
            {
                artikelEntry.Text = eancode;
                scannerartikelEntry.Text = eancode;
                scannerartikelEntry.Unfocus();
            }

            // A camera scan switches to typed-entry mode: the article entry is shown and the
            // scanner entry hidden. artikelchanged is cleared so earlier text changes are not
            // resubmitted when the article entry loses focus.
            if (scanningfromcamera)
            {
                keyboardImage.Source = "keyboardnotactive.png";
                artikelEntry.IsVisible = true;
                UtilityService.keyboardactive = true;
                scannerartikelEntry.IsVisible = false;
                artikelchanged = false;
            }

            // In scanner mode, focus is cycled off and back onto the scanner entry so it is ready
            // for the next scan.
            if (!UtilityService.keyboardactive)
            {
                scannerartikelEntry.Unfocus();
                scannerartikelEntry.Focus();
            }
        }

        void AddEventsToArtikelEntries(Entry ScannenEntry, Entry ArtikelEntry, Image KeyboardImage)
        {
            keyboardImage = KeyboardImage;
            scannerartikelEntry = ScannenEntry;
            artikelEntry = ArtikelEntry;

            artikelEntry.Focused += App.Current.utilityService.OnEntryFocusedSelectAll;
            scannerartikelEntry.Focused += App.Current.utilityService.OnEntryFocusedSelectAll;

            artikelEntry.TextChanged += (a, c) =>
            {
                artikelchanged = true;
            };

            scannerartikelEntry.TextChanged += (a, c) =>
            {
                // Text arriving in the scanner entry is submitted only when it is non-empty, the
                // entry is enabled, the keyboard is off and the Android release string begins with
                // "6". On other releases this handler submits nothing.
                var os = Android.OS.Build.VERSION.Release;
                if (scannerartikelEntry.Text != string.Empty && scannerartikelEntry.IsEnabled && !UtilityService.keyboardactive && os.Substring(0, 1) == "6")
                {
                    ScanningComplete(scannerartikelEntry.Text, "Voorraad",false);
                }
            };

            artikelEntry.Unfocused += (a, c) =>
            {
                // A typed code is submitted on leaving the entry only if it was edited since the
                // last submission, is non-empty and the entry is enabled.
                if (artikelchanged && !string.IsNullOrEmpty(artikelEntry.Text) && artikelEntry.IsEnabled)
                {
                    ScanningComplete(artikelEntry.Text, "EtiketofSchaplabelPrintenPage",false);
                }

                artikelchanged = false;
            };

            // setup the tap action
            keyboardImage.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() =>
                {
                    // Before toggling out of scanner mode, artikelchanged is cleared so text
                    // already in the typed entry is not submitted on its next unfocus unless it is
                    // edited again.
                    if (!UtilityService.keyboardactive)
                    {
                        artikelchanged = false;
                    }
                    App.Current.utilityService.KeyboardPressed(keyboardImage, artikelEntry, scannerartikelEntry);
                }),
                NumberOfTapsRequired = 1
            });
        }

        /// <summary>
        /// An amount of -1 means a scan: a listed code gets one more label, and any other amount
        /// sets the listed code's quantity to exactly that value. For example, a row at "2" scanned
        /// again becomes "3", and the quantity entry shows 3. Every path except an empty code ends
        /// in buttonValidation.
        /// </summary>
        void AddToPrintList(decimal amount = -1)
        {
            if (eanCode == "")
            {
                buttonValidation();
                return;
            }

            EtiketofSchaplabelListRow line = GetProduct(eanCode);

            if (line != null)
            {

                if (amount != -1)
                {
                    // The quantity entry is not updated here because this value was read from it.
                    line.aantal = amount.ToString();
                }
                else
                {
                    decimal aantal = decimal.Parse(line.aantal, CultureInfo.InvariantCulture);
                    aantal += 1;
                    line.aantal = aantal.ToString();
                    aantalEntry.Text = line.aantal;
                }


                // A quantity that parses as 0 removes the row, for example after entering 0 or a
                // negative value in the quantity entry.
                if (decimal.Parse(line.aantal, CultureInfo.InvariantCulture) == 0)
                {
                    printLines.Remove(line);
                }
            }
            else
            {
                // An unknown code is only added as a new row with quantity 1 when it comes from a
                // scan (-1) or from plus/minus with a value of 1 or less, but not 0. Any other
                // value for a code not in the list resets the entry to 0 and adds nothing.
                if (amount != 0 && amount <= 1)
                {
                    aantalEntry.Text = "1";
                    EtiketofSchaplabelListRow newline = new EtiketofSchaplabelListRow
                    {
                        eancode = eanCode,
                        aantal = "1" //eerst ff direct op 1 zetten 
                    };
                    printLines.Add(newline);
                }
                else
                {
                    aantalEntry.Text = "0";
                }
            }
            buttonValidation();
        }


        /// <summary>
        /// Returns the first list row for the code, trying looser matches only while nothing has
        /// matched. The order is the code as given, then left-padded to 13 and then 8 digits, then
        /// the 13-digit form without its first five zeros, and last its UPC-A or UPC-E counterpart.
        /// For "12345" it tries "12345", "0000000012345", "00012345", "00012345" again, then
        /// GetUPC_A("00012345"). It returns null when all fail.
        /// </summary>
        EtiketofSchaplabelListRow GetProduct(string Eancode)
        {
            EtiketofSchaplabelListRow row = printLines.Where(x => x.eancode == Eancode).FirstOrDefault();
            if (row == null && Eancode.Length < 13)
            {
                row = printLines.Where(x => x.eancode == Eancode.PadLeft(13, '0')).FirstOrDefault();
            }
            if (row == null && Eancode.Length < 8)
            {
                row = printLines.Where(x => x.eancode == Eancode.PadLeft(8, '0')).FirstOrDefault();
            }
            if (row == null && Eancode.PadLeft(13, '0').StartsWith("00000"))
            {
                row = printLines.Where(x => x.eancode == Eancode.PadLeft(13, '0').Substring(5)).FirstOrDefault();
            }

            // Check conversion from UPC-A (or EAN-13) to UPC-E
            // UPC-E is a compression of UPC-A ('EAN-8')
            // https://www.gs1.org/pos/BarcodeSummary_Gu.html#b17
            if (row == null)
            {
                var upc = string.Empty;
                // Codes of 8 digits or fewer, and 13-digit forms with five leading zeros cut to 8,
                // are expanded as UPC-E. All others are compressed as UPC-A.
                if (Eancode.Length <= 8)
                {
                    upc = GetUPC_A(Eancode.PadLeft(8, '0'));
                }
                else if (Eancode.PadLeft(13, '0').StartsWith("00000"))
                {
                    upc = GetUPC_A(Eancode.PadLeft(13, '0').Substring(5));
                }
                else
                {
                    upc = GetUPC_E(Eancode.PadLeft(13, '0'));
                }

                // An empty result means no conversion applies, so there is nothing more to search.
                if (!string.IsNullOrEmpty(upc))
                {
                    row = printLines.Where(x => x.eancode == upc).FirstOrDefault();
                }
            }
            return row;
        }

        /// <summary>
        /// Compresses only UPC-A codes whose digits 3 to 7 are "10000": it keeps digits 1, 2, 8, 9
        /// and 10, inserts "1", ends with digit 11 and pads to 8. For example, "0012100003456"
        /// loses its leading 0 to give "012100003456", which becomes "1234516" and is padded to
        /// "01234516". Any other input gives an empty string.
        /// </summary>
        private string GetUPC_E(string UPC_A_Or_Ean13)
        {
            if (UPC_A_Or_Ean13.Length == 13 && UPC_A_Or_Ean13.First() == '0')
            {
                UPC_A_Or_Ean13 = UPC_A_Or_Ean13.Substring(1, 12);
            }

            if (UPC_A_Or_Ean13.Length == 12 && UPC_A_Or_Ean13.Substring(3, 5) == "10000")
            {
                string result = UPC_A_Or_Ean13[1].ToString()
                              + UPC_A_Or_Ean13[2].ToString()
                              + UPC_A_Or_Ean13[8].ToString()
                              + UPC_A_Or_Ean13[9].ToString()
                              + UPC_A_Or_Ean13[10].ToString()
                              + "1"
                              + UPC_A_Or_Ean13[11].ToString();
                while (result.Length < 8) result = "0" + result;
                return result;
            }
            return String.Empty;
        }

        /// <summary>
        /// Reverses GetUPC_E for the same pattern: a 7-digit code whose sixth digit is "1" gets
        /// "10000" after its first two digits and is padded to 13. For example, "01234516" gives
        /// "1234516", then "12100003456", padded to "0012100003456", which GetUPC_E turns back into
        /// "01234516".
        /// </summary>
        private string GetUPC_A(string UPC_E_Or_Ean8)
        {
            if (UPC_E_Or_Ean8.Length == 8 && UPC_E_Or_Ean8.First() == '0')
            {
                UPC_E_Or_Ean8 = UPC_E_Or_Ean8.Substring(1, 7);
            }

            if (UPC_E_Or_Ean8.Length == 7 && UPC_E_Or_Ean8.Substring(5, 1) == "1")
            {
                string result = UPC_E_Or_Ean8[0].ToString()
                              + UPC_E_Or_Ean8[1].ToString()
                              + "10000"
                              + UPC_E_Or_Ean8[2].ToString()
                              + UPC_E_Or_Ean8[3].ToString()
                              + UPC_E_Or_Ean8[4].ToString()
                              + UPC_E_Or_Ean8[6].ToString();
                while (result.Length < 13) result = "0" + result;
                return result;
            }
            return String.Empty;
        }

        /// <summary>
        /// Ending with buttonValidation disables the plus/minus buttons for the cleared code.
        /// </summary>
        void ResetPage()
        {
            eanCode = string.Empty;
            artikelEntry.Text = "";
            scannerartikelEntry.Text = "";
            aantalEntry.Text = "0";

            buttonValidation();
        }

        void buttonValidation()
        {
            // Printlijst needs at least one row, and the plus/minus buttons need a current code.
            printlijstButton.IsEnabled = (printLines.Count != 0);
            foreach (var child in plusminusbuttonLayout.Children)
            {
                child.IsEnabled = eanCode != string.Empty;
            }
        }

        /// <summary>
        /// A scan delivered as a clipboard change is handled like any other scan. Afterwards the
        /// scanner entry loses focus and the keyboard is disabled, even when the code was empty.
        /// </summary>
        public async override void NewScanValue(object sender, EventArgs e)
        {
            string code = ((Interfaces.ClipboardChangedEvent)e).Value;
            if (!string.IsNullOrEmpty(code))
            {
                ScanningComplete(code, "EtiketofSchaplabelPrintenPage",false);
            }


            scannerartikelEntry.Unfocus();
            App.Current.utilityService.KeyboardDisable(keyboardImage, artikelEntry, scannerartikelEntry);
        }

        async void BackButtonPressed()
        {
            // With an empty list the page closes directly; otherwise it closes only after the user
            // confirms that unsent data will be lost.
            if (printLines.Count == 0)
            {
                await Navigation.PopAsync(false);
            }
            else if (await Application.Current.MainPage.DisplayAlert("Waarschuwing", "Weet u zeker dat u terug wilt gaan? Nog niet doorgecommuniceerde gegevens gaan verloren.", "Ja", "Nee"))
            {
                await Navigation.PopAsync(false);
            }
        }

        protected override bool OnBackButtonPressed()
        {
            BackButtonPressed();
            // Returning true stops the default back navigation, and BackButtonPressed pops the
            // page itself after its check.
            return true;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // This runs on every appearance, including the return from the print list page, so the
            // user starts with no selected code.
            ResetPage();
        }
    }
}
