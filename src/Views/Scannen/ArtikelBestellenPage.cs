/*
 * Lets the user build an in-memory order list of articles by EAN code, typed, scanned into a
 * scanner entry, read from the clipboard or scanned with the camera. Each of these routes ends in
 * ScanningComplete. It checks the connection, offers a replacement article, and calls
 * FillAPIAdvice to load stock and ordered counts. It then loads the newest KPI into the three info
 * labels. Pressing "Toevoegen" runs AddArticleToOrder, which adds, updates or removes the entry in
 * ArtikelBestellen and then calls ResetPage to clear the form. The same list is passed to
 * ArtikelenBestellenListPage, and ResetPage uses its count to enable the list button.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;
using GaltaTia.DataModels;
using ZXing.Mobile;
using Xamarin.Forms.Xaml;
using GaltaTia.ViewModels;
using System.Linq;
using GaltaTia.Interfaces;
using GaltaTia.Services;
using System.Globalization;
namespace GaltaTia.Views.Scannen
{
    /// <summary>
    /// Page for ordering articles; everything is built in code in the constructor, and the article
    /// entries are wired up later through a callback.
    /// </summary>
    public class ArtikelBestellenPage : ScBaseContentPage
    {
        /// <summary>
        /// artikelEntry and scannerartikelEntry are not created here; AddEventsToArtikelEntries
        /// stores them when the view service calls it back.
        /// </summary>
        Entry artikelEntry, scannerartikelEntry, aantalopvoorraadEntry, inbestellingEntry, aantalbestellenEntry;
        Label aantalopvoorraadLabel, inbestellingLabel, aantalbestellenLabel;
        Button scannenButton, volgendeButton, bestellijstButton;
        Image keyboardImage, infoimage, loadingImage;
        StackLayout layout, artikelStack, plusminusbuttonsstack, aantalopvoorraadLayout, inbestellingLayout, aantalbestellenlayout, buttonstack, labelEntryLayout, ArtikelBestellenLayout;
        ScrollView scroll;
        /// <summary>
        /// Always read at indexes 0, 1 and 2, so the view service must supply at least three
        /// labels.
        /// </summary>
        List<Label> infoArticleLabels;
        Grid infoArticleGrid;
        ProductKPI MostRecentKPI;
        /// <summary>
        /// Holds at most one Product per Eancode; NewStockQuantity holds the quantity to order, not
        /// a stock level.
        /// </summary>
        List<Product> ArtikelBestellen;
        /// <summary>
        /// Set on any typing in artikelEntry and cleared on unfocus, so a lookup only starts when
        /// the text was actually edited.
        /// </summary>
        bool artikelchanged = false;
        public ArtikelBestellenPage()
        {
            NavigationPage.SetHasNavigationBar(this, false);

            ArtikelBestellen = new List<Product>();

            layout = new StackLayout()
            {
                BackgroundColor = Color.White,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Spacing = -0.5,
                Padding = 0
            };
            layout.Children.Add(App.Current.viewService.CreateNavigation("Artikelen bestellen", Navigation, BackButtonPressed, true, true));
            // The article entries, keyboard and info images and the info labels used elsewhere on
            // the page are only stored once this callback has run.
            artikelStack = App.Current.viewService.CreateArticleEntryLayout(AddEventsToArtikelEntries);
            aantalopvoorraadLabel = App.Current.viewService.CreateDefaultLabel("Aantal op voorraad");
            // Display only; OnAppearing calls ResetPage, which replaces the initial "1" with "0"
            // before the page is used.
            aantalopvoorraadEntry = new Entry() { Keyboard = Keyboard.Numeric, IsEnabled = false, Text = "1", HorizontalOptions = LayoutOptions.FillAndExpand };
            aantalopvoorraadLayout = new StackLayout() { Orientation = StackOrientation.Vertical, Spacing = 0, Padding = 0 };
            aantalopvoorraadLayout.Children.Add(aantalopvoorraadLabel);
            aantalopvoorraadLayout.Children.Add(aantalopvoorraadEntry);
            inbestellingLabel = App.Current.viewService.CreateDefaultLabel("In bestelling");
            inbestellingEntry = new Entry() { IsEnabled = false, Keyboard = Keyboard.Numeric, Text = "0", HorizontalOptions = LayoutOptions.FillAndExpand };
            inbestellingLayout = new StackLayout() { Orientation = StackOrientation.Vertical, Spacing = 0, Padding = 0 };
            inbestellingLayout.Children.Add(inbestellingLabel);
            inbestellingLayout.Children.Add(inbestellingEntry);
            aantalbestellenLabel = App.Current.viewService.CreateDefaultLabel("Aantal bestellen");
            aantalbestellenEntry = new FocusedEntry(true) { Keyboard = Keyboard.Numeric, Text = "1", HorizontalOptions = LayoutOptions.FillAndExpand };
            // Recomputes the state of the "Toevoegen" button after the user edits the quantity by
            // hand.
            aantalbestellenEntry.Unfocused += (a, c) =>
            {
                CheckIfFormIsFilledIn();
            };
            loadingImage = new Image() { Source = "loading.png", WidthRequest = 20, HeightRequest = 20, IsVisible = false, HorizontalOptions = LayoutOptions.Fill };
            aantalbestellenlayout = new StackLayout() { Orientation = StackOrientation.Horizontal, Spacing = 0, Padding = 0 };
            aantalbestellenlayout.Children.Add(aantalbestellenEntry);
            aantalbestellenlayout.Children.Add(loadingImage);
            // The plus/minus buttons change aantalbestellenEntry and then call
            // CheckIfFormIsFilledIn, just as the Unfocused handler does.
            plusminusbuttonsstack = App.Current.viewService.CreatePlusMinusButtonStack(aantalbestellenEntry, CheckIfFormIsFilledIn);
            volgendeButton = App.Current.viewService.CreateDefaultButton("Toevoegen");
            // Stays disabled until a lookup or CheckIfFormIsFilledIn finds both an article and a
            // quantity.
            volgendeButton.IsEnabled = false;
            volgendeButton.Clicked += (a, c) =>
            {
                AddArticleToOrder();
            };
            bestellijstButton = App.Current.viewService.CreateDefaultButton("Artikellijst");
            bestellijstButton.Clicked += async (a, c) =>
            {
                // Passes the live list instance together with this page, not a copy.
                await Navigation.PushAsync(new ArtikelenBestellenListPage(ArtikelBestellen, this),false);
            };
            scannenButton = App.Current.viewService.CreateDefaultButton("Scannen");
            scannenButton.Clicked += async (a,c) => 
            {
               // The camera result comes back through ScanningComplete, with scanningfromcamera
               // deciding which article entry is shown afterwards.
               await ScannerService.StartScanning(Navigation, "Artikel bestellen",ScanningComplete);
            };
            buttonstack = new StackLayout()
            {
                VerticalOptions = LayoutOptions.End,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Padding = new Thickness(20, 0, 20, 20),
                Spacing = 0
            };
            buttonstack.Children.Add(volgendeButton);
            buttonstack.Children.Add(bestellijstButton);
            buttonstack.Children.Add(scannenButton);
            labelEntryLayout = new StackLayout()
            {
                Padding = new Thickness(20),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Spacing = 0
            };
            labelEntryLayout.Children.Add(artikelStack);
            labelEntryLayout.Children.Add(aantalbestellenLabel);
            labelEntryLayout.Children.Add(aantalbestellenlayout);
            labelEntryLayout.Children.Add(plusminusbuttonsstack);
            labelEntryLayout.Children.Add(aantalopvoorraadLayout);
            labelEntryLayout.Children.Add(inbestellingLayout);
            ArtikelBestellenLayout = new StackLayout()
            {
                Padding = 0,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Spacing = 0
            };
            ArtikelBestellenLayout.Children.Add(labelEntryLayout);
            ArtikelBestellenLayout.Children.Add(buttonstack);
            scroll = new ScrollView() { VerticalOptions = LayoutOptions.FillAndExpand };
            scroll.Content = ArtikelBestellenLayout;
            layout.Children.Add(scroll);
            Content = layout;
        }
        /// <summary>
        /// Callback from CreateArticleEntryLayout: it keeps references to the created controls and
        /// attaches the handlers that start a lookup either on unfocus of the typed entry or on
        /// text arriving in the scanner entry.
        /// </summary>
        private void AddEventsToArtikelEntries(Entry ScannerEntry, Entry ArtikelEntry, Image KeyboardImage, Image InfoImage, List<Label> InfoArticleLabels, Grid InfoArticleGrid)
        {
            keyboardImage = KeyboardImage;
            infoimage = InfoImage;
            infoArticleLabels = InfoArticleLabels;
            infoArticleGrid = InfoArticleGrid;
            scannerartikelEntry = ScannerEntry;
            artikelEntry = ArtikelEntry;
            artikelEntry.TextChanged += (a, c) =>
            {
                artikelchanged = true;
            };
            scannerartikelEntry.TextChanged += (a, c) =>
            {
                // The scanner entry triggers a lookup by itself only on Android releases whose
                // first character is "6"; for example, "6.0.1" matches, while "7.1" and "10" do
                // not.
                var version = Android.OS.Build.VERSION.Release;
                if (scannerartikelEntry.Text != string.Empty && scannerartikelEntry.IsEnabled && UtilityService.keyboardactive == false && version.Substring(0, 1) == "6")
                {
                    ScanningComplete(scannerartikelEntry.Text, "Voorraad", false);
                }
            };
            artikelEntry.Unfocused += (a, c) =>
            {
                // A lookup needs edited, non-empty text in an enabled entry and must not happen
                // while the back button is being handled; otherwise adding is blocked.
                if (artikelchanged == true && !string.IsNullOrEmpty(artikelEntry.Text) && artikelEntry.IsEnabled == true && ViewService.backbuttonpressed == false)
                {
                    ScanningComplete(artikelEntry.Text, "Artikel bestellen",false);
                }
                else
                {
                    volgendeButton.IsEnabled = false;
                }
                // Cleared in both branches so that focusing and leaving the field again without
                // typing does not repeat the lookup.
                artikelchanged = false;
            };
            artikelEntry.Focused += App.Current.utilityService.OnEntryFocusedSelectAll;
            scannerartikelEntry.Focused += App.Current.utilityService.OnEntryFocusedSelectAll;
            keyboardImage.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                Command = new Command(() =>
                {
                    // When keyboard mode is off, any pending edit is dropped before toggling, so
                    // the next unfocus only looks up the article if the text changes again.
                    if(UtilityService.keyboardactive == false)
                    {
                        artikelchanged = false;
                    }
                    App.Current.utilityService.KeyboardPressed(keyboardImage, artikelEntry, scannerartikelEntry);
                }),
                NumberOfTapsRequired = 1
            });                 
            infoimage.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                Command = new Command(() =>
                {
                    // Shows or hides the info grid, turns keyboard mode off and puts focus back on
                    // the article field for the next scan.
                    App.Current.viewService.InfoButtonClicked(infoimage, infoArticleLabels, infoArticleGrid);
                    App.Current.utilityService.KeyboardDisable(keyboardImage, artikelEntry, scannerartikelEntry);
                    App.Current.utilityService.FocusArticleField(artikelEntry, scannerartikelEntry, keyboardImage);
                }),
                NumberOfTapsRequired = 1
            });
        }
        /// <summary>
        /// Returns only whether order advice exists for the code; the advice content is not used
        /// further. The field updates are queued on the main thread, so the result can return
        /// before the stock fields are filled.
        /// </summary>
        protected async Task<bool> FillAPIAdvice(string eancode)
        {
            APIAdvice advice = await App.Current.dallatoApiService.GetOrderAdviceArticle(eancode);
            if (advice == null)
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    artikelEntry.TextColor = Color.Red;
                    scannerartikelEntry.TextColor = Color.Red;
                    volgendeButton.IsEnabled = false;
                    // The text is cleared only after the alert is dismissed, and focus is put back
                    // so the user can enter another code at once.
                    await Application.Current.MainPage.DisplayAlert("Error", "Onbekend artikel", "OK");
                    artikelEntry.Text = "";
                    artikelEntry.Focus();
                    artikelEntry.TextColor = Color.Black;
                    scannerartikelEntry.TextColor = Color.Black;
                });
            }
            else
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    // Stock is fetched separately from the advice; without an answer the stock
                    // fields are left as they are.
                    Product product = await App.Current.dallatoApiService.GetStockByEAN(eancode);
                    if (product == null) return;
                    // Convert.ToInt32 rounds to the nearest whole number with halves going to
                    // even, so 2.5 shows as 2 and 3.5 as 4.
                    int currentstock = Convert.ToInt32(product.NewStockQuantity);
                    artikelEntry.TextColor = Color.Black;
                    scannerartikelEntry.TextColor = Color.Black;
                    artikelEntry.Text = eancode;
                    scannerartikelEntry.Text = eancode;
                    aantalopvoorraadEntry.Text = currentstock.ToString();
                    inbestellingEntry.Text = Convert.ToInt32(product.Ordered).ToString();
                    // A known article with a stock answer is enough to allow adding; the quantity
                    // entry keeps its current value.
                    volgendeButton.IsEnabled = true;
                });
            }
            return advice != null;
        }
        /// <summary>
        /// Adds, updates or removes the list entry for the code in artikelEntry. For example, with
        /// code X already stored at 3, entering 5 updates it to 5 and entering 0 removes it, while
        /// a new code with 0 is never added. decimal.Parse throws on empty or non-numeric text.
        /// </summary>
        private void AddArticleToOrder()
        {
            Product previousproduct = (ArtikelBestellen.Where(a => a.Eancode == artikelEntry.Text).FirstOrDefault());
            if (previousproduct != null)
            {
                previousproduct.NewStockQuantity = decimal.Parse(aantalbestellenEntry.Text, CultureInfo.InvariantCulture);
                if (previousproduct.NewStockQuantity == 0)
                {
                    ArtikelBestellen.Remove(previousproduct);
                }
            }
            else if (decimal.Parse(aantalbestellenEntry.Text, CultureInfo.InvariantCulture) > 0)
            {
                Product product = new Product()
                {
                    Eancode = artikelEntry.Text,
                    NewStockQuantity = decimal.Parse(aantalbestellenEntry.Text, CultureInfo.InvariantCulture),
                };
                ArtikelBestellen.Add(product);
            }
            ResetPage();
        }
        /// <summary>
        /// Returns the form to its empty state after adding or when the page appears; the list
        /// button is enabled only when ArtikelBestellen has items.
        /// </summary>
        private void ResetPage()
        {
            bestellijstButton.IsEnabled = true;
            volgendeButton.IsEnabled = false;
            artikelEntry.Text = "";
            scannerartikelEntry.Text = "";
            aantalopvoorraadEntry.Text = "0";
            inbestellingEntry.Text = "0";
            aantalbestellenEntry.Text = "1";
            volgendeButton.Text = "Toevoegen";
            // Resets the three info labels filled by FillMostRecentKPI to the placeholder shown
            // when no KPI is available.
            infoArticleLabels[0].Text = "-";
            infoArticleLabels[1].Text = "-";
            infoArticleLabels[2].Text = "-";
            if (ArtikelBestellen.Count == 0)
            {
                bestellijstButton.IsEnabled = false;
            }
            else
            {
                bestellijstButton.IsEnabled = true;
            }
        }
        /// <summary>
        /// Shared end point of every input route. When offline it only shows an alert and leaves
        /// the entries as they are; otherwise it locks the inputs, loads data and fills in the
        /// form.
        /// </summary>
        public async void ScanningComplete(string eancode,string page,bool scanningfromcamera)
        {
            bool isconnected = DependencyService.Get<IConnectionManager>().IsConnected();
            if (isconnected == false)
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    artikelEntry.TextColor = Color.Black;
                    scannerartikelEntry.TextColor = Color.Black;
                    volgendeButton.Text = "Toevoegen";
                    await Application.Current.MainPage.DisplayAlert("Error", "U bent niet verbonden met het internet.", "OK");
                });
            }
            else
            {
                List<Entry> entries = new List<Entry>() { artikelEntry, scannerartikelEntry, aantalbestellenEntry };
                List<Button> buttons = new List<Button>() { volgendeButton, scannenButton };
                // Locks the article entries, the quantity entry and both buttons during the
                // lookup; they are unlocked again at the end of the main-thread block.
                App.Current.loadingService.EnableDisableButtonsEntries(true, loadingImage, buttons, entries);
                App.Current.loadingService.ShowLoading(loadingImage);
                // Looked up by the code as scanned, before any replacement is chosen, to decide
                // between updating and adding.
                var previousproduct = ArtikelBestellen.Where(x => x.Eancode == eancode).FirstOrDefault();
                Device.BeginInvokeOnMainThread(async () =>
                {
                    var success = true;
                    // For an article already in the list, the replacement prompt and the KPI
                    // reload are skipped; the stored quantity is shown and the button offers
                    // "Updaten".
                    if (previousproduct != null)
                    {
                        await FillAPIAdvice(eancode);
                        aantalbestellenEntry.Text = previousproduct.NewStockQuantity.ToString();
                        volgendeButton.Text = "Updaten";
                    }
                    else
                    {
                        volgendeButton.Text = "Toevoegen";
                        try
                        {
                            Replacement replacement = await App.Current.dallatoApiService.GetReplacementByEancode(eancode);
                            if (replacement != null)
                            {
                                // Only when the user accepts does the replacement code take over,
                                // and it is then used for the advice, the KPI and the entry texts.
                                if (await App.Current.MainPage.DisplayAlert("Let op", "Dit product heeft een vervanger. Wilt u de vervanger zien?", "Ja", "Nee") == true)
                                {
                                    eancode = replacement.ReplacementEancode;

                                }
                            }
                            success = true;
                            if(eancode != null)
                            {
                                success = await FillAPIAdvice(eancode);
                            }
                            // KPI data is requested only after advice was found for the code.
                            if (success)
                            {
                                List<ProductKPI> kpis = await App.Current.dallatoApiService.GetKPIArticle(eancode, "Afgelopen6WKHJ");
                                Device.BeginInvokeOnMainThread(() =>
                                {
                                    FillMostRecentKPI(kpis);
                                });
                            }
                        }
                        catch (Exception ex)
                        {
                            FillMostRecentKPI(null);
                            await Application.Current.MainPage.DisplayAlert("Error", ex.Message, "OK");
                        }

                    }
                    // After a camera scan the view switches back to the typed article entry with
                    // keyboard mode shown as inactive.
                    if (scanningfromcamera == true)
                    {
                        keyboardImage.Source = "keyboardnotactive.png";
                        artikelEntry.IsVisible = true;
                        scannerartikelEntry.IsVisible = false;
                        artikelchanged = false;
                    }
                    // Both entries show the final code, which can be the replacement code rather
                    // than the one scanned.
                    artikelEntry.Text = eancode;
                    scannerartikelEntry.Text = eancode;
                    if (UtilityService.keyboardactive == false)
                    {
                        // Unfocusing and then refocusing puts the cursor back in the scanner
                        // entry, ready for the next scan.
                        scannerartikelEntry.Unfocus();
                        scannerartikelEntry.Focus();
                    }
                    App.Current.loadingService.EnableDisableButtonsEntries(false, loadingImage, buttons, entries);
                    CheckIfFormIsFilledIn();
                });
            }
        }
        /// <summary>
        /// Checks only that both fields are non-empty; it does not check that the quantity is a
        /// valid number.
        /// </summary>
        private void CheckIfFormIsFilledIn()
        {
            if (!string.IsNullOrEmpty(artikelEntry.Text) && !string.IsNullOrEmpty(aantalbestellenEntry.Text))
            {
                volgendeButton.IsEnabled = true;
            }
            else
            {
                volgendeButton.IsEnabled = false;
            }
        }

        /// <summary>
        /// Picks the newest KPI by year and then by week. For example, week 50 of one year loses to
        /// week 2 of the following year, and within one year week 10 beats week 8. When two KPIs
        /// share a year and week, the first one is kept. A null or empty list leaves all labels at
        /// "-".
        /// </summary>
        private void FillMostRecentKPI(List<ProductKPI> kpis = null)
        {
            MostRecentKPI = null;
            if (kpis != null)
            {
                foreach (ProductKPI kpi in kpis)
                {
                    if (MostRecentKPI == null)
                    {
                        MostRecentKPI = kpi;
                    }
                    else if (kpi.Year > MostRecentKPI.Year)
                    {
                        MostRecentKPI = kpi;
                    }
                    else if (kpi.Week > MostRecentKPI.Week && kpi.Year == MostRecentKPI.Year)
                    {
                        MostRecentKPI = kpi;
                    }
                }
            }
            infoArticleLabels[0].Text = MostRecentKPI != null ? (MostRecentKPI.Description != string.Empty ? MostRecentKPI.Description : "-") : "-";
            // Formats the price with two decimals using the current culture's decimal separator,
            // so 12.5 appears as "€ 12.50" or "€ 12,50".
            infoArticleLabels[1].Text = MostRecentKPI != null ? string.Format("€ {0:0.00}", Convert.ToDecimal(MostRecentKPI.AdvicePrice)) : "-";
            infoArticleLabels[2].Text = MostRecentKPI != null ? (MostRecentKPI.SupplierName != string.Empty ? MostRecentKPI.SupplierName : "-") : "-";
        }
        /// <summary>
        /// Asks for confirmation only when the list still holds items, because leaving the page
        /// discards the list.
        /// </summary>
        private async void BackButtonPressed()
        {
            if (ArtikelBestellen.Count != 0)
            {
                if (await App.Current.MainPage.DisplayAlert("Let op", "Weet u zeker dat u terug wilt gaan? Niet doorgecommuniceerde gegevens gaan verloren.", "Ja", "Nee"))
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
        /// Returning true consumes the hardware back press; leaving the page is handled
        /// asynchronously by BackButtonPressed.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            BackButtonPressed();
            return true;
        }
        /// <summary>
        /// Expects e to be a ClipboardChangedEvent; an empty value is ignored, and any other value
        /// goes through the same path as a typed code.
        /// </summary>
        public override async void NewScanValue(object sender, EventArgs e)
        {
            string value = ((ClipboardChangedEvent)e).Value;
            if(!string.IsNullOrEmpty(value))
            {
                ScanningComplete(value, "Artikel bestellen", false);
            }
        }
        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Focus is set before the reset, so returning from the list page lands in the correct
            // article entry with a cleared form and an up-to-date list button.
            App.Current.utilityService.FocusOnRightArticleEntry(artikelEntry, scannerartikelEntry);
            ResetPage();
        }
    }
}
