/*
 * Runs a Xamarin.Forms page that builds an in-memory list of purchased products, keyed by EAN
 * code, from a hardware scanner, typed codes or the camera scanner. ScanningComplete is the common
 * entry point: it records the code, adds the product or raises its quantity through
 * AddArticleToOrder, then reapplies the quantity entry through CheckIfFormIsFilledIn. When the
 * info panel is active, it also loads article KPIs and shows the newest one. The
 * automatic-increment switch decides whether a repeated scan adds one or the quantity is edited by
 * hand. The list is handed to the list page and kept across OnAppearing, which resets only the
 * form fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GaltaTia.Services;
using GaltaTia.ViewModels;
using Xamarin.Forms;

namespace GaltaTia.Views.Scannen
{
    /// <summary>
    /// Holds the list of purchased products and the form state for the product currently being
    /// entered.
    /// </summary>
    public class ArtikelInkopenPage : ContentPage
    {
        #region StandardElements
        private Entry aantalgeteldEntry;
        private Entry artikelEntry;
        private Entry scannerartikelEntry;
        private Button scannenButton;
        private Button bestellijstButton;
        private Image keyboardImage;
        private Image infoImage;
        /// <summary>
        /// Set by any text change in the manual article entry and cleared on unfocus, so only
        /// edited text is submitted when focus leaves.
        /// </summary>
        private bool artikelchanged = false;
        private List<Label> infoArticleLabels;
        private Grid infoArticleGrid;
        #endregion
        /// <summary>
        /// When on, each scan adds one to the product's quantity and the quantity editor is hidden;
        /// when off, scans leave the quantity alone and the editor is shown.
        /// </summary>
        public Switch automatischOphogenSwitch;
        DataModels.ProductKPI MostRecentKPI;
        /// <summary>
        /// Each EAN code appears at most once, because AddArticleToOrder updates an existing entry
        /// instead of adding another.
        /// </summary>
        private List<DataModels.Product> ArtikelInkopen;
        private StackLayout
            aantalGeteldStack,
            plusminusbuttonsstack;

        private Label lastArticleCode;
        /// <summary>
        /// EAN code of the product being edited; while it is empty, AddArticleToOrder changes
        /// nothing.
        /// </summary>
        private string eanCode = string.Empty;

        public ArtikelInkopenPage()
        {
            NavigationPage.SetHasNavigationBar(this, false);
            ArtikelInkopen = new List<DataModels.Product>();

            StackLayout AllElementsStack = new StackLayout
            {
                BackgroundColor = Color.White,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Spacing = -.5,
                Padding = 0
            };
            AllElementsStack.Children.Add(App.Current.viewService.CreateNavigation("Inkopen zonder order", Navigation, BackButtonPressed, true, true));
            StackLayout artikelEntryLayout = App.Current.viewService.CreateArticleEntryLayout(AddEventsToArtikelEntries);

            bestellijstButton = App.Current.viewService.CreateDefaultButton("Artikellijst");
            // The list page receives this same list instance and this page, so changes made there
            // show up here.
            bestellijstButton.Clicked += async (a, c) =>
                await Navigation.PushAsync(new ArtikelenInkopenListPage(ArtikelInkopen, this), false);
            ;

            scannenButton = App.Current.viewService.CreateDefaultButton("Scannen");
            scannenButton.Clicked += async (a, c) =>
                await ScannerService.StartScanning(Navigation, "Inkopen zonder order", ScanningComplete)
            ;

            StackLayout bestelStack = new StackLayout
            {
                VerticalOptions = LayoutOptions.End,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Padding = new Thickness(20, 0, 20, 20),
                Spacing = 0

            };
            bestelStack.Children.Add(bestellijstButton);
            bestelStack.Children.Add(scannenButton);


            Label artikelLabel = App.Current.viewService.CreateDefaultLabelArticle("Laatse Artikel: ");
            lastArticleCode = App.Current.viewService.CreateDefaultLabel("");

            StackLayout lastArticleStack = new StackLayout { Orientation = StackOrientation.Horizontal };
            lastArticleStack.Children.Add(artikelLabel);
            lastArticleStack.Children.Add(lastArticleCode);

            Label ophogenLabel = App.Current.viewService.CreateDefaultLabel("Automatisch ophogen");
            automatischOphogenSwitch = new Switch
            {
                HorizontalOptions = LayoutOptions.End,
                Scale = 1.5,
                Margin = new Thickness(0, 0, 10, 0),
                IsToggled = true
            };
            automatischOphogenSwitch.Toggled += (a, c) =>
            {
                ToggleSwitch(automatischOphogenSwitch.IsToggled);
            };

            Label aantalGeteldLabel = App.Current.viewService.CreateDefaultLabel("Aantal geleverd");
            // Starts at "1", the quantity a newly added product gets.
            aantalgeteldEntry = new FocusedEntry(true) { Keyboard = Keyboard.Numeric, Text = "1", HorizontalOptions = LayoutOptions.FillAndExpand };
            plusminusbuttonsstack = App.Current.viewService.CreatePlusMinusButtonStack(aantalgeteldEntry, CheckIfFormIsFilledIn);
            // A typed quantity is stored as the plus/minus buttons store it.
            aantalgeteldEntry.Unfocused += (a, c) => { if (!string.IsNullOrWhiteSpace(aantalgeteldEntry.Text)) CheckIfFormIsFilledIn(); };
            // Hidden until the switch is turned off; ToggleSwitch shows it and fills in the
            // current product's quantity.
            aantalGeteldStack = new StackLayout { Spacing = 0, Padding = 0, Children = { aantalGeteldLabel, aantalgeteldEntry, plusminusbuttonsstack }, IsVisible = false, Opacity = 0 };

            StackLayout automatischOphogenStack = new StackLayout { Margin = new Thickness(0, 10, 0, 20) };
            automatischOphogenStack.Orientation = StackOrientation.Horizontal;
            automatischOphogenStack.Children.Add(ophogenLabel);
            automatischOphogenStack.Children.Add(automatischOphogenSwitch);

            StackLayout formStack = new StackLayout
            {
                Padding = new Thickness(20),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Spacing = 0,
                Children =
                {
                    artikelEntryLayout,
                    lastArticleStack,
                    automatischOphogenStack,
                    aantalGeteldStack
                }
            };

            StackLayout bottomStack = new StackLayout
            {
                Padding = 0,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Spacing = 0,
                Children =
                {
                    formStack,
                    bestelStack
                }
            };


            ScrollView scroll = new ScrollView { VerticalOptions = LayoutOptions.FillAndExpand };

            scroll.Content = bottomStack;

            AllElementsStack.Children.Add(scroll);

            Content = AllElementsStack;
        }
        /// <summary>
        /// Parses the quantity entry and stores it as the current product's quantity, then returns
        /// focus to the article field. ScanningComplete calls this right after AddArticleToOrder
        /// has written the resulting quantity into the entry, so the stored value and the displayed
        /// value match.
        /// </summary>
        private void CheckIfFormIsFilledIn()
        {
            AddArticleToOrder(decimal.Parse(aantalgeteldEntry.Text));
            App.Current.utilityService.FocusArticleField(artikelEntry, scannerartikelEntry, keyboardImage);
        }

        /// <summary>
        /// Callback from the article entry layout factory, which hands over its entries, images and
        /// info controls. This callback keeps them in fields and wires their events; other methods
        /// use those fields, so the layout must be created before anything uses them.
        /// </summary>
        private void AddEventsToArtikelEntries(Entry ScannerEntry, Entry ArtikelEntry, Image KeyboardImage, Image InfoImage, List<Label> InfoArticleLabels, Grid InfoArticleGrid)
        {
            keyboardImage = KeyboardImage;
            infoImage = InfoImage;
            infoArticleLabels = InfoArticleLabels;
            infoArticleGrid = InfoArticleGrid;
            scannerartikelEntry = ScannerEntry;
            artikelEntry = ArtikelEntry;
            artikelEntry.Focused += App.Current.utilityService.OnEntryFocusedSelectAll;
            artikelEntry.TextChanged += (a, c) =>
            {
                artikelchanged = true;
            };
            // Text arriving in the scanner entry while the keyboard is off is treated as a
            // finished scan. ScanningComplete clears this entry afterwards; that raises the event
            // again with empty text, which this check ignores.
            scannerartikelEntry.TextChanged += (a, c) =>
            {
                if (scannerartikelEntry.Text != String.Empty && scannerartikelEntry.IsEnabled == true && UtilityService.keyboardactive == false)
                {
                    ScanningComplete(scannerartikelEntry.Text, "Voorraad", false);
                }
            };
            // Submits a typed code only when the text changed since the last unfocus and is
            // non-empty, so moving focus without editing does not add the product again.
            artikelEntry.Unfocused += (a, c) =>
            {
                if (artikelchanged == true)
                {
                    if (!string.IsNullOrEmpty(artikelEntry.Text) && artikelEntry.IsEnabled == true)
                    {
                        ScanningComplete(artikelEntry.Text, "Inkopen zonder order", false);
                    }
                }
                artikelchanged = false;
            };
            keyboardImage.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() =>
                {
                    // With the keyboard flag off at tap time, a pending edit is dropped, so a
                    // later unfocus of the manual entry does not submit that text until it changes
                    // again.
                    if (UtilityService.keyboardactive == false)
                        artikelchanged = false;
                    App.Current.utilityService.KeyboardPressed(keyboardImage, artikelEntry, scannerartikelEntry);
                }),
                NumberOfTapsRequired = 1
            });
            infoImage.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() =>
                {
                    // Toggles the info panel, turns the keyboard off and puts focus back on the
                    // article field.
                    App.Current.viewService.InfoButtonClicked(infoImage, infoArticleLabels, infoArticleGrid);
                    App.Current.utilityService.KeyboardDisable(keyboardImage, artikelEntry, scannerartikelEntry);
                    App.Current.utilityService.FocusArticleField(artikelEntry, scannerartikelEntry, keyboardImage);
                }),
                NumberOfTapsRequired = 1
            });
        }
        /// <summary>
        /// Turning the switch on clears the scanner entry and hides the quantity editor. Turning it
        /// off shows the editor with the stored quantity of the current EAN code, or "0" if that
        /// code is not in the list. The plus/minus buttons are enabled only while the switch is
        /// off.
        /// </summary>
        public void ToggleSwitch(bool toggled)
        {
            if (toggled)
            {
                scannerartikelEntry.Text = string.Empty;
                scannerartikelEntry.Focus();
                Device.BeginInvokeOnMainThread(() =>
                {
                    aantalGeteldStack.IsVisible = false;
                    aantalGeteldStack.Opacity = 0;
                });
            }
            else
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    var Article = (ArtikelInkopen.Where(a => a.Eancode == eanCode)).FirstOrDefault();
                    aantalgeteldEntry.Text = Article == null ? "0" : Article.NewStockQuantity.ToString();
                    aantalGeteldStack.Opacity = 1;
                    aantalGeteldStack.IsVisible = true;
                });
            }
            EnablePlusMinusButtons(!toggled);
            App.Current.utilityService.FocusArticleField(artikelEntry, scannerartikelEntry, keyboardImage);
        }

        /// <summary>
        /// Resets both article entries to black text and, when the keyboard is off, unfocuses and
        /// refocuses the scanner entry so the next scan lands there.
        /// </summary>
        private async Task GetAdviceByEancode(string eancode)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                artikelEntry.TextColor = Color.Black;
                scannerartikelEntry.TextColor = Color.Black;
            });
            if (UtilityService.keyboardactive == false)
            {
                scannerartikelEntry.Unfocus();
                scannerartikelEntry.Focus();
            }
        }
        /// <summary>
        /// An amount of -1 means "scan" rather than "typed amount". A new code is added with
        /// quantity 1. For a listed code, a given amount replaces the quantity. A scan adds one
        /// only while the switch is on. Example with the switch on: scanning the same code three
        /// times gives 1, 2, 3. With the switch off, repeated scans keep 1.
        /// </summary>
        private void AddArticleToOrder(decimal amount = -1)
        {
            if (this.eanCode != String.Empty)
            {
                var Artikel = (from a in ArtikelInkopen
                               where a.Eancode == eanCode
                               select a).FirstOrDefault();
                if (Artikel != null)
                {
                    if (Artikel.NewStockQuantity == 0)
                    {
                        // An article set to 0 stays one line: a given amount replaces the 0, and
                        // a rescan counts it as the switch allows.
                        Artikel.NewStockQuantity = amount != -1 ? amount : automatischOphogenSwitch.IsToggled ? 1 : 0;
                        aantalgeteldEntry.Text = Artikel.NewStockQuantity.ToString();
                    }
                    else
                    {
                        // A given amount is stored without updating the entry text, because this
                        // amount already comes from that entry.
                        if (amount != -1)
                        {
                            (from a in ArtikelInkopen
                             where a.Eancode == eanCode
                             select a).FirstOrDefault().NewStockQuantity = amount;
                        }
                        else
                        {
                            var current = (from a in ArtikelInkopen
                                     where a.Eancode == eanCode
                                     select a).FirstOrDefault();
                            if (current != null && automatischOphogenSwitch.IsToggled == true)
                                current.NewStockQuantity++;
                            // Writes the resulting quantity back to the entry, so
                            // CheckIfFormIsFilledIn stores the same value again.
                            aantalgeteldEntry.Text = (from a in ArtikelInkopen
                                                      where a.Eancode == eanCode
                                                      select a).FirstOrDefault().NewStockQuantity.ToString();
                        }
                    }
                }
                else
                {
                    DataModels.Product product = new DataModels.Product
                    {
                        Eancode = this.eanCode,
                        NewStockQuantity = 1
                    };
                    aantalgeteldEntry.Text = "1";
                    this.ArtikelInkopen.Add(product);
                }
            }
        }
        /// <summary>
        /// Shared handler for scanner text, typed codes and camera results. It blocks the buttons
        /// and entries while it runs, updates the list, optionally loads KPIs, and then unblocks
        /// them. The scanningfromcamera flag returns the UI to manual entry mode.
        /// </summary>
        public async void ScanningComplete(string eancode, string page, bool scanningfromcamera)
        {
            this.eanCode = eancode;
            this.lastArticleCode.Text = eanCode;
            List<Entry> entries = new List<Entry> {
                artikelEntry,
                scannerartikelEntry
            };
            List<Button> buttons = new List<Button> {
                bestellijstButton,
                scannenButton
            };
            // Paired with the call passing false near the end of this method, which enables the
            // buttons and entries again.
            App.Current.loadingService.EnableDisableButtonsEntries(true, null, buttons, entries);
            // Called with no amount, so it counts as a scan: new codes start at 1 and listed codes
            // rise by one when the switch is on.
            this.AddArticleToOrder();

            await GetAdviceByEancode(eancode);
            if (scanningfromcamera)
            {
                this.keyboardImage.Source = "keyboardnotactive.png";
                this.artikelEntry.IsVisible = true;
                this.scannerartikelEntry.IsVisible = false;
                this.artikelchanged = false;
            }
            // Clears the scanner entry so the next scan starts from empty text; the empty-text
            // check in its TextChanged handler stops this from being read as another scan.
            this.scannerartikelEntry.Text = "";
            CheckIfFormIsFilledIn();
            // KPI details are loaded only while the info panel is open, and only with a network
            // connection; otherwise an alert is shown.
            if (App.Current.viewService.infoactive)
            {
                if (DependencyService.Get<Interfaces.IConnectionManager>().IsConnected() == true)
                {
                    // The request runs on a background task, and its label updates go back to the
                    // main thread. On failure the labels show "-" and the error message is
                    // displayed.
                    await Task.Run(async () =>
                    {
                        try
                        {

                            var kpis = await App.Current.dallatoApiService.GetKPIArticle(eancode, "Afgelopen6WKHJ");

                            Device.BeginInvokeOnMainThread(() =>
                            {
                                FillMostRecentKPI(kpis);
                            });

                        }
                        catch (Exception e)
                        {
                            Device.BeginInvokeOnMainThread(async () =>
                            {
                                FillMostRecentKPI(null);
                                await Application.Current.MainPage.DisplayAlert("Error", e.Message, "OK");
                            });
                        }
                    });
                }
                else
                {
                    await Application.Current.MainPage.DisplayAlert("Error", "U bent niet verbonden met het internet", "OK");
                }
            }
            if (UtilityService.keyboardactive == false)
            {
                scannerartikelEntry.Unfocus();
                scannerartikelEntry.Focus();
            }
            App.Current.loadingService.EnableDisableButtonsEntries(false, null, buttons, entries);
            // With the switch off, the plus/minus buttons are enabled again after the buttons and
            // entries are unblocked.
            if (this.automatischOphogenSwitch.IsToggled == false)
            {
                EnablePlusMinusButtons(true);
            }
        }
        /// <summary>
        /// The list button is enabled only when at least one product has been added.
        /// </summary>
        private void ButtonValidation()
        {
            if (ArtikelInkopen.Count == 0)
            {
                this.bestellijstButton.IsEnabled = false;
            }
            else
            {
                this.bestellijstButton.IsEnabled = true;
            }
        }

        private void EnablePlusMinusButtons(bool isEnabled)
        {
            foreach (var child in plusminusbuttonsstack.Children)
            {
                child.IsEnabled = isEnabled;
            }
        }
        /// <summary>
        /// Clears the current code, the entries and the three info labels, but keeps the product
        /// list. It also disables the plus/minus buttons until a new scan. The info label list must
        /// hold at least three labels.
        /// </summary>
        private void ResetPage()
        {
            aantalgeteldEntry.Text = "0";
            eanCode = "";
            artikelEntry.Text = "";
            scannerartikelEntry.Text = "";
            infoArticleLabels[0].Text = "-";
            infoArticleLabels[1].Text = "-";
            infoArticleLabels[2].Text = "-";
            this.ButtonValidation();
            EnablePlusMinusButtons(false);
            App.Current.utilityService.FocusArticleField(artikelEntry, scannerartikelEntry, keyboardImage);
        }
        /// <summary>
        /// Picks the newest KPI record and shows its description, advice price and supplier, using
        /// "-" for missing values. Passing null shows "-" in all three labels.
        /// </summary>
        private void FillMostRecentKPI(List<DataModels.ProductKPI> kpis = null)
        {
            MostRecentKPI = null;

            if (kpis != null)
            {
                foreach (DataModels.ProductKPI k in kpis)
                {
                    // Chooses which record is treated as most recent. A record replaces the
                    // current choice when its year is greater, or when the year matches and its
                    // week is greater.
                    if (MostRecentKPI == null ||
                     (k.Year > MostRecentKPI.Year ||
                     ((k.Week > MostRecentKPI.Week) && (k.Year == MostRecentKPI.Year))))
                    {
                        // Example: for records (year 10, week 52), (year 11, week 3) and (year 11,
                        // week 1), the second one is chosen. The third has the same year but a
                        // lower week, so it does not replace it.
                        MostRecentKPI = k;
                    }
                }
            }
            infoArticleLabels[0].Text = MostRecentKPI == null || MostRecentKPI.Description == string.Empty ? "-" : MostRecentKPI.Description;
            // Shows the advice price with two decimals, so 3.5 appears as "€ 3.50", with the
            // decimal separator of the current culture.
            infoArticleLabels[1].Text = MostRecentKPI == null ? "-" : string.Format("€ {0:0.00}", Convert.ToDecimal(MostRecentKPI.AdvicePrice));
            infoArticleLabels[2].Text = MostRecentKPI == null || MostRecentKPI.SupplierName == string.Empty ? "-" : MostRecentKPI.SupplierName;

        }
        /// <summary>
        /// Asks for confirmation before leaving only when the list has products, since those are
        /// lost on leaving; an empty list leaves at once.
        /// </summary>
        private async void BackButtonPressed()
        {
            if (ArtikelInkopen.Count != 0)
            {
                if (await Application.Current.MainPage.DisplayAlert("Let op", "Weet u zeker dat u terug wilt gaan? Niet doorgecommuniceerde gegevens gaan verloren.", "Ja", "Nee"))
                {
                    await Navigation.PopAsync(false);
                }
            }
            else
            {
                await Navigation.PopAsync(false);
            }
        }
        /// <summary>
        /// Returning true stops the default back navigation; BackButtonPressed decides whether to
        /// leave.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            BackButtonPressed();
            return true;
        }
        /// <summary>
        /// Runs on every appearance, including a return from the list page, so the form is reset
        /// while the product list is kept.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            App.Current.utilityService.FocusOnRightArticleEntry(artikelEntry, scannerartikelEntry);
            ResetPage();
        }

    }
}
