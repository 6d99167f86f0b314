/*
 * Shows and edits the stock of one article. An EAN code that is typed, scanned by camera or
 * received as a scanner value goes through ScanningComplete to GetStockByEancode. That method
 * fetches stock, status, recent KPIs and a possible replacement from the API on a background
 * thread, then hands the results to FillProductStatusData and FillProductData, which queue their
 * UI updates on the main thread. The loaded Product is kept in the product field and is the
 * baseline that StockChanged and hasValuesChanged compare the entries against.
 * AllFieldsFilledInCheck decides whether Communiceren is enabled, and AddStockCorrection copies
 * the entries into product and sends it as a stock correction. SetPageToDefault clears the form
 * after an unknown code, a failed lookup or a successful send, and the constructor calls it once
 * every control exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using GaltaTia.DataModels;
using System.Globalization;
using System.Collections.ObjectModel;
using GaltaTia.ViewModels;
using GaltaTia.Services;
using GaltaTia.Interfaces;
using System.ComponentModel;

namespace GaltaTia.Views.Scannen
{
    public class VoorraadPage : ScBaseContentPage
    {
        StackLayout layout;
        /// <summary>
        /// Both are assigned in AddEventsToArtikelEntries, not in the constructor, and every lookup
        /// writes the same code into both of them.
        /// </summary>
        Entry artikelEntry, scannerartikelEntry;
        Entry aantalopvoorraadEntry, minvoorraadEntry, maxvoorraadEntry;
        Entry inbestellingEntry, statusEntry;
        Label aantalopvoorraadLabel, minvoorraadLabel, maxvoorraadLabel;
        Label inbestellingLabel, statusLabel, dervingredenLabel;
        Switch voorraadartikelSwitch;
        Image keyboardImage, infoImage, loadingImage;
        Label voorraadartikelLabel;
        /// <summary>
        /// The text of the picked item is copied into product.Reason when a correction is sent.
        /// </summary>
        private Picker dervingredenPicker;
        List<string> DervingredenList;
        /// <summary>
        /// These are the KPI info labels: index 0 holds the description, 1 the advice price and 2
        /// the supplier. SetPageToDefault and FillMostRecentKPI index them directly, so the list
        /// must hold at least three labels.
        /// </summary>
        List<Label> infoartikelLabels;
        Grid infoartikelGrid;
        Button labelprintenButton, communiceerButton, scannenButton;
        StackLayout artikelLayout, aantalopvoorraadLayout, minvoorraadLayout, maxvoorraadLayout, inbestellingLayout;
        StackLayout voorraadartikelLayout, dervingredenLayout, entrylabelLayout, buttonLayout, voorraadpageLayout;
        StackLayout statusLayout;
        ScrollView scroll;
        /// <summary>
        /// The article last shown by FillProductData, or built in AddStockCorrection when none was
        /// loaded. It is null until then. SetPageToDefault does not clear it, so after a reset it
        /// still holds the last article.
        /// </summary>
        Product product;
        /// <summary>
        /// Holds the code last passed to ScanningComplete.
        /// </summary>
        string eanCode = String.Empty;
        /// <summary>
        /// Set only by FillMostRecentKPI, which resets it to null at the start of each call.
        /// </summary>
        ProductKPI MostRecentKPI;
        /// <summary>
        /// Set by any text change of artikelEntry and cleared on unfocus, or when the soft keyboard
        /// is about to open. A lookup on unfocus needs it set.
        /// </summary>
        bool artikelchanged;
        /// <summary>
        /// Holds the answer of the last CheckIfExpired call.
        /// </summary>
        bool isExpired;

        /// <summary>
        /// Builds the layout from top to bottom and wires the handlers. The order matters: the
        /// article entries are stored only when CreateArticleEntryLayout calls back into
        /// AddEventsToArtikelEntries, and SetPageToDefault at the end writes to nearly every
        /// control.
        /// </summary>
        public VoorraadPage()
        {
            NavigationPage.SetHasNavigationBar(this, false);
            eanCode = String.Empty;

            layout = new StackLayout
            {
                BackgroundColor = Color.White,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Spacing = -0.5,
                Padding = 0
            };

            // Add nav bar
            layout.Children.Add(App.Current.viewService.CreateNavigation("Voorraad", Navigation, BackButtonPressed, true, true));

            // The callback passed here stores the entries, images, info labels and grid in fields.
            // The handlers attached right below use artikelEntry and scannerartikelEntry, so those
            // fields must be set by the time this call returns.
            artikelLayout = App.Current.viewService.CreateArticleEntryLayout(AddEventsToArtikelEntries);
            artikelLayout.Margin = new Thickness(0, -12, 0, 0);

            // When artikelentry is changed
            artikelEntry.TextChanged += (a, c) => {
                artikelchanged = true;
            };

            scannerartikelEntry.TextChanged += (a, c) => {
                // A scan on text change happens only on Android releases whose version string
                // starts with "6". For example "6.0.1" passes, while "10" gives "1" and does not.
                // The entry must also be enabled and non-empty, and the soft keyboard must be off.
                var release = Android.OS.Build.VERSION.Release;
                if (scannerartikelEntry.Text != string.Empty && scannerartikelEntry.IsEnabled && !UtilityService.keyboardactive && release.Substring(0, 1) == "6")
                {
                    ScanningComplete(scannerartikelEntry.Text, "Voorraad");
                }
            };

            // Event when unfocused
            artikelEntry.Unfocused += (a, c) => {
                // A lookup starts only for a changed, non-empty, enabled entry, and not while the
                // back button is being handled. In every other case the send button is turned off.
                if (artikelchanged && !string.IsNullOrEmpty(artikelEntry.Text) && artikelEntry.IsEnabled && ViewService.backbuttonpressed == false)
                {
                    ScanningComplete(artikelEntry.Text, "Voorraad");
                }
                else
                    communiceerButton.IsEnabled = false;
                artikelchanged = false;
            };

            // Check if stock is filled in
            aantalopvoorraadLabel = App.Current.viewService.CreateDefaultLabel("Op voorraad");
            // Starts disabled. ScanningComplete enables it after a camera scan, and it is in the
            // entry lists handed to the loading service around lookups and sends.
            aantalopvoorraadEntry = new Entry { Keyboard = Keyboard.Numeric, Text = "0", Margin = new Thickness(0, -12, 0, 0), HorizontalOptions = LayoutOptions.FillAndExpand, IsEnabled = false };
            aantalopvoorraadEntry.Unfocused += (a, c) => {
                AllFieldsFilledInCheck();
            };
            aantalopvoorraadEntry.Focused += App.Current.utilityService.OnEntryFocusedSelectAll;
            aantalopvoorraadEntry.TextChanged += (a, c) =>
            {
                // Runs on every text change, including changes made in code by FillProductData and
                // SetPageToDefault, so the reason picker follows the current stock text.
                StockChanged();
            };

            loadingImage = new Image
            {
                Source = "loading.png",
                WidthRequest = 20,
                HeightRequest = 20,
                IsVisible = false,
                HorizontalOptions = LayoutOptions.End
            };
            // Add the entry layout
            aantalopvoorraadLayout = new StackLayout
            {
                Spacing = 0,
                Padding = 0,
                Orientation = StackOrientation.Horizontal,
                Children =
                {
                    aantalopvoorraadEntry,
                    loadingImage
                }
            };

            // Check if minimal stock is filled in
            minvoorraadLabel = App.Current.viewService.CreateDefaultLabel("Minimale voorraad");
            // Unlike the stock entry, the minimum and maximum entries are editable from the start.
            // Leaving either of them runs MinimalMaximalCheck.
            minvoorraadEntry = new Entry { Keyboard = Keyboard.Numeric, Text = "0", Margin = new Thickness(0, -12, 0, 0), HorizontalOptions = LayoutOptions.FillAndExpand };
            minvoorraadEntry.Unfocused += (a, c) =>
            {
                MinimalMaximalCheck();
            };
            minvoorraadEntry.Focused += App.Current.utilityService.OnEntryFocusedSelectAll;
            // Add the entry layout
            minvoorraadLayout = new StackLayout
            {
                Spacing = 0,
                Padding = 0,
                Children =
                {
                    minvoorraadLabel,
                    minvoorraadEntry
                }
            };

            // Check if maximum stock is filled in
            maxvoorraadLabel = App.Current.viewService.CreateDefaultLabel("Maximale Voorraad");
            maxvoorraadEntry = new Entry { Keyboard = Keyboard.Numeric, Text = "0", Margin = new Thickness(0, -12, 0, 0), HorizontalOptions = LayoutOptions.FillAndExpand };
            maxvoorraadEntry.Unfocused += (a, c) =>
            {
                MinimalMaximalCheck();
            };
            maxvoorraadEntry.Focused += App.Current.utilityService.OnEntryFocusedSelectAll;
            // Add the entry layout
            maxvoorraadLayout = new StackLayout
            {
                Spacing = 0,
                Padding = 0,
                Children =
                {
                    maxvoorraadLabel,
                    maxvoorraadEntry
                }
            };

            // Entry for stock ordered
            inbestellingLabel = App.Current.viewService.CreateDefaultLabel("In bestelling");
            // Read-only. FillProductData fills it with the ordered quantity as a whole number, and
            // SetPageToDefault sets it back to "0".
            inbestellingEntry = new Entry { IsEnabled = false, Keyboard = Keyboard.Numeric, Text = "0", Margin = new Thickness(0, -12, 0, 0), HorizontalOptions = LayoutOptions.FillAndExpand };
            inbestellingEntry.Focused += App.Current.utilityService.OnEntryFocusedSelectAll;
            // Add the entry layout
            inbestellingLayout = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                Spacing = 0,
                Padding = 0,
                Children =
                {
                    inbestellingLabel,
                    inbestellingEntry
                }
            };

            // Entry for stock status
            statusLabel = App.Current.viewService.CreateDefaultLabel("Status");
            // Read-only. FillProductStatusData sets it from ProductStatus.Status; SetPageToDefault
            // does not clear it.
            statusEntry = new Entry { IsEnabled = false, Text = "", Margin = new Thickness(0, -12, 0, 0), HorizontalOptions = LayoutOptions.FillAndExpand };
            statusEntry.Focused += App.Current.utilityService.OnEntryFocusedSelectAll;
            // Add the entry layout
            statusLayout = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                Spacing = 0,
                Padding = 0,
                Children =
                {
                    statusLabel,
                    statusEntry
                }
            };

            // Switch for voorraadartikel
            voorraadartikelLabel = App.Current.viewService.CreateDefaultLabel("Voorraad artikel");
            voorraadartikelSwitch = new Switch();
            voorraadartikelSwitch.Toggled += (a, c) => {
                // Switching the stock flag off while the article entry is disabled re-enables
                // Communiceren. Switching it on changes no button here.
                if (artikelEntry.IsEnabled == false)
                    if (voorraadartikelSwitch.IsToggled == false)
                        communiceerButton.IsEnabled = true;
            };

            voorraadartikelSwitch.HorizontalOptions = LayoutOptions.End;
            voorraadartikelSwitch.Scale = 1.5;
            voorraadartikelSwitch.Margin = new Thickness(0, 0, 10 , 0);

            // Two-way bound to Stockproduct of the page's binding context. FillProductData and
            // SetPageToDefault also set IsToggled directly, which writes through to that property.
            voorraadartikelSwitch.SetBinding(Switch.IsToggledProperty, "Stockproduct", mode: BindingMode.TwoWay);
            voorraadartikelLayout = new StackLayout
            {
                Margin = new Thickness(0, 5),
                Orientation = StackOrientation.Horizontal,
                Children =
                {
                    voorraadartikelLabel,
                    voorraadartikelSwitch
                    
                }

            };

            // Picker for Dervingreden
            dervingredenLabel = App.Current.viewService.CreateDefaultLabel("Reden");
            // The picker only becomes visible once the stock entry differs from the loaded stock,
            // so a reason is asked for only with a stock change.
            DervingredenList = new List<string>() { "Voorraad correctie", "Breuk", "Diefstal", "Eigen gebruik", "Over datum", "Tester", "Na Inventarisatie" };
            dervingredenPicker = new Picker { Title = "Voorraad correctie reden:", HorizontalOptions = LayoutOptions.FillAndExpand, FontSize = 16, Margin = new Thickness(0, -12, 0, 0), ItemsSource = DervingredenList };
            // Starts hidden; StockChanged decides when it shows.
            dervingredenLayout = new StackLayout
            {
                IsVisible = false,
                Margin = new Thickness(0, 0),
                Orientation = StackOrientation.Vertical,
                Children =
                {
                    dervingredenLabel,
                    dervingredenPicker
                }
            };

            // Add all the labelsentries to the layout
            entrylabelLayout = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Spacing = 0,
                Padding = new Thickness(20, 20),
                Children =
                {
                    artikelLayout,
                    aantalopvoorraadLabel,
                    aantalopvoorraadLayout,
                    minvoorraadLayout,
                    maxvoorraadLayout,
                    inbestellingLayout,
                    statusLayout,
                    voorraadartikelLayout,
                    dervingredenLayout
                }
            };

            // Create buttons
            labelprintenButton = App.Current.viewService.CreateDefaultButton("Label printen");
            // Only FillProductData enables this button, after it has set product, so the click
            // handler can read product.Eancode.
            labelprintenButton.IsEnabled = false;
            labelprintenButton.Clicked += (a, c) => {
                // The label is for the article shown, which may be the replacement of the scanned one.
                PrintSchaplabel(product.Eancode);
            };
            communiceerButton = App.Current.viewService.CreateDefaultButton("Communiceren");
            // FillProductData, AllFieldsFilledInCheck and the switch handler turn this button on.
            // SetPageToDefault, failed checks and an empty article entry turn it off.
            communiceerButton.IsEnabled = false;
            communiceerButton.Clicked += (a, c) => {
                AddStockCorrection();
            };
            scannenButton = App.Current.viewService.CreateDefaultButton("Scannen");
            // Its enabled state follows NewPage of the binding context, as the visibility of the
            // keyboard and info images does.
            scannenButton.SetBinding(VisualElement.IsEnabledProperty, "NewPage");
            scannenButton.Clicked += async (a, c) => {
                // The scanner service calls ScanningComplete back with the scanned code.
                await ScannerService.StartScanning(Navigation, "Voorraad", ScanningComplete);
            };

            // Add all the buttons to the layout
            buttonLayout = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.End,
                Padding = new Thickness(20, 0, 20, 20),
                Spacing = 0,
                Children =
                {
                    labelprintenButton,
                    communiceerButton,
                    scannenButton
                }
            };

            // Add entries and buttonlayout to voorraadpagelayout
            voorraadpageLayout = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Padding = 0,
                Spacing = 0,
                Children =
                {
                   entrylabelLayout,
                   buttonLayout
                }
            };

            // Create scrollview
            scroll = new ScrollView
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                Content = voorraadpageLayout
            };

            // Add scrollview to mainlayout
            layout.Children.Add(scroll);

            Content = layout;

            // Runs last because it writes to the entries, picker, info labels and buttons, which
            // all exist only from this point.
            SetPageToDefault();
        }

        /// <summary>
        /// Get the stock from the API
        /// </summary>
        private async Task GetStockByEancode(string eancode)
        {
            // Disable buttons and fields
            communiceerButton.IsEnabled = false;
            // Both buttons stay off until FillProductData succeeds, or until the offline branch
            // re-runs AllFieldsFilledInCheck for Communiceren.
            labelprintenButton.IsEnabled = false;

            //Get Entries
            List<Entry> entries = new List<Entry>() { aantalopvoorraadEntry, scannerartikelEntry, artikelEntry, minvoorraadEntry, maxvoorraadEntry };
            List<Button> buttons = new List<Button>() { scannenButton };

            // Locks the listed entries and the scan button while the lookup runs. The matching
            // call with false at the end of the method releases them.
            App.Current.loadingService.EnableDisableButtonsEntries(true, loadingImage, buttons, entries);

            // Start waiting
            App.Current.loadingService.ShowLoading(loadingImage);
            // In case of the internet connection is on
            if (DependencyService.Get<IConnectionManager>().IsConnected())
            {
                // Make the API call with AWAIT to wait for result
                // Perform an action in the background
                await Task.Run(async () => {
                    // Results are held in locals and reach the controls only through lambdas
                    // queued with BeginInvokeOnMainThread, directly or inside the Fill methods.
                    Product p;
                    ProductStatus ps;
                    List<ProductKPI> k;
                    Replacement replacement;

                    try
                    {
                        // Wait for API call
                        p = await App.Current.dallatoApiService.GetStockByEAN(eancode);
                        ps = await App.Current.dallatoApiService.GetProductStatusByEAN(eancode);
                        k = null;
                        k = await App.Current.dallatoApiService.GetKPIArticle(eancode, "Afgelopen6WKHJ");
                        // In case of product could not be found
                        if (p == null || ps == null)
                            Device.BeginInvokeOnMainThread(async () => {
                                // The red text stays only while the alert is open.
                                // SetPageToDefault then empties both entries and turns them black
                                // again.
                                artikelEntry.TextColor = Color.Red;
                                scannerartikelEntry.TextColor = Color.Red;
                                await Application.Current.MainPage.DisplayAlert("Error", "Product niet bekend", "OK");
                                SetPageToDefault();
                            });
                        else
                        {
                            // The status comes from the scanned code, and the replacement branch
                            // does not fetch it again, so the status field keeps describing the
                            // scanned article.
                            await FillProductStatusData(ps);
                            // Check for replacement
                            replacement = await App.Current.dallatoApiService.GetReplacementByEancode(p.Eancode);

                            if (replacement != null)
                            {
                                // This lambda is queued, not awaited. Task.Run and the release at
                                // the end of the method can therefore finish while the dialog is
                                // still open, which is why the Yes branch locks and releases the
                                // fields again itself.
                                Device.BeginInvokeOnMainThread(async () => {
                                    bool answer = await Application.Current.MainPage.DisplayAlert("Let op", "Dit product heeft een vervanger. Wilt u de vervanger zien?", "Ja", "Nee");

                                    // Yes shows the replacement's stock and KPIs in place of the
                                    // scanned article. No shows the scanned article with the data
                                    // already fetched.
                                    if (answer)
                                    {
                                        App.Current.loadingService.EnableDisableButtonsEntries(true, loadingImage, buttons, entries);
                                        App.Current.loadingService.ShowLoading(loadingImage);
                                        // This lambda is outside the try/catch above, so an
                                        // unknown replacement is reported here as an unknown
                                        // article is.
                                        try
                                        {
                                            Product replacementproduct = await App.Current.dallatoApiService.GetStockByEAN(replacement.ReplacementEancode);
                                            if (replacementproduct == null) throw new Exception("Product niet bekend");
                                            // KPIs are requested for the replacement's own EAN, so
                                            // the info labels describe the article that is shown.
                                            List<ProductKPI> kpis = await App.Current.dallatoApiService.GetKPIArticle(replacementproduct.Eancode, "Afgelopen6WKHJ");
                                            await FillProductData(replacementproduct, kpis);
                                            CheckIfExpired(replacementproduct);
                                        }
                                        catch (Exception e)
                                        {
                                            // Empties the info labels first, so no KPI data of an
                                            // earlier article stays visible after the reset.
                                            FillMostRecentKPI(null);
                                            SetPageToDefault();
                                            await Application.Current.MainPage.DisplayAlert("Error", e.Message, "OK");
                                        }
                                        // Releases the fields whether or not the replacement
                                        // loaded.
                                        App.Current.loadingService.EnableDisableButtonsEntries(false, loadingImage, buttons, entries);
                                    }
                                    else
                                    {
                                        await FillProductData(p, k);
                                        CheckIfExpired(p);
                                    }
                                });
                            }
                            else
                            {
                                // Without a replacement the scanned article is shown at once.
                                // CheckIfExpired then runs on this background thread.
                                await FillProductData(p, k);
                                CheckIfExpired(p);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // Any failure in the background work is reported on the main thread, after
                        // the KPI labels are cleared and the page is reset.
                        Device.BeginInvokeOnMainThread(async () => { FillMostRecentKPI(null); SetPageToDefault(); await Application.Current.MainPage.DisplayAlert("Error", e.Message, "OK"); });
                    }
                });
            }
            // Show popup when there is no internetconnection
            else
            {
                // Set the textcolor back to black
                artikelEntry.TextColor = Color.Black;
                // Offline, the entered code stays and nothing is loaded. If no product was loaded
                // before, AllFieldsFilledInCheck can still enable Communiceren, and
                // AddStockCorrection then builds a Product from the article text.
                scannerartikelEntry.TextColor = Color.Black;
                // Set the text to Connect
                communiceerButton.Text = "Communiceren";
                AllFieldsFilledInCheck();
                // Printing needs a loaded product, so it stays off while offline.
                labelprintenButton.IsEnabled = false;

                await Application.Current.MainPage.DisplayAlert("Error", "U bent niet verbonden met het internet.", "OK");
            }

            // Runs once Task.Run has finished, but UI updates queued by the background work may
            // still be pending at this point.
            App.Current.loadingService.EnableDisableButtonsEntries(false, loadingImage, buttons, entries);
        }

        /// <summary>
        /// Event handlers artikelEntries settings
        /// </summary>
        private void AddEventsToArtikelEntries(Entry ScannerEntry, Entry ArtikelEntry, Image KeyboardImage, Image InfoImage, List<Label> InfoArticleLabels, Grid InfoArticleGrid)
        {
            // Stores the controls the view service created so the rest of the page can reach them.
            // This must happen before the constructor's handlers touch artikelEntry and
            // scannerartikelEntry.
            keyboardImage = KeyboardImage;
            infoImage = InfoImage;
            infoartikelLabels = InfoArticleLabels;
            infoartikelGrid = InfoArticleGrid;
            scannerartikelEntry = ScannerEntry;
            artikelEntry = ArtikelEntry;

            // Event for hardware & softwarebutton
            scannerartikelEntry.Focused += App.Current.utilityService.OnEntryFocusedSelectAll;

            // When artikelentry is changed
            artikelEntry.TextChanged += (a, c) => {
                artikelchanged = true;
            };

            artikelEntry.Focused += App.Current.utilityService.OnEntryFocusedSelectAll;

            // Event when unfocused
            artikelEntry.Unfocused += (a, c) => {
                // Follows the same lookup rule as the constructor's unfocus handler, except that
                // whitespace-only text counts as empty here.
                if (artikelchanged && !string.IsNullOrWhiteSpace(artikelEntry.Text) && artikelEntry.IsEnabled && ViewService.backbuttonpressed == false)
                {
                    ScanningComplete(artikelEntry.Text, "Voorraad");
                }
                // Sending needs an article code, so a blank entry turns Communiceren off.
                if (string.IsNullOrWhiteSpace(artikelEntry.Text))
                    communiceerButton.IsEnabled = false;
                artikelchanged = false;
            };

            // Visible only while NewPage of the binding context is true.
            keyboardImage.SetBinding(VisualElement.IsVisibleProperty, "NewPage");
            keyboardImage.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                Command = new Command(() => {
                    // When the keyboard is closed, set the focus
                    if (UtilityService.keyboardactive == false)
                        artikelchanged = false;

                    // The utility service switches between the keyboard entry and the scanner
                    // entry. Clearing the flag just before the keyboard opens keeps an earlier
                    // change from starting a lookup on the next unfocus.
                    App.Current.utilityService.KeyboardPressed(keyboardImage, artikelEntry, scannerartikelEntry);
                }),
                NumberOfTapsRequired = 1
            });

            infoImage.SetBinding(VisualElement.IsVisibleProperty, "NewPage");
            infoImage.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                Command = new Command(() => {
                    // Toggles the KPI info grid, then turns the soft keyboard off and puts the
                    // focus back on the article field.
                    App.Current.viewService.InfoButtonClicked(infoImage, infoartikelLabels, infoartikelGrid);
                    App.Current.utilityService.KeyboardDisable(keyboardImage, artikelEntry, scannerartikelEntry);
                    // Focus voorraad artikelentry
                    App.Current.utilityService.FocusArticleField(artikelEntry, scannerartikelEntry, keyboardImage);
                }),
                NumberOfTapsRequired = 1
            });
        }

        /// <summary>
        /// Queues all UI updates on the main thread and returns a task that is already complete.
        /// When a caller's await ends, the fields may therefore not be filled yet.
        /// </summary>
        private async Task FillProductData(Product p, List<ProductKPI> k)
        {
            Device.BeginInvokeOnMainThread(() => {
                // Set the articleentry textcolor back to black
                artikelEntry.TextColor = Color.Black;
                scannerartikelEntry.TextColor = Color.Black;
                // Enable the connect
                communiceerButton.IsEnabled = true;
                // Set the button text to connect
                communiceerButton.Text = "Communiceren";
                // Enable the print barcode button
                labelprintenButton.IsEnabled = true;
                // Save the searched product
                product = p;

                // Get employee name
                User u = App.Current.databaseService.GetUser();
                // The local user's name is stored on the product so that a later stock correction
                // carries it.
                product.Employee = u.Username;

                // Fill in the articleentry with correct Eancode
                artikelEntry.Text = p.Eancode;
                // Fill in the articleentry with correct Eancode
                scannerartikelEntry.Text = p.Eancode;
                // Fill in the the articleentries
                aantalopvoorraadEntry.Text = Convert.ToInt32(product.NewStockQuantity).ToString();

                if (minvoorraadEntry != null)
                {
                    // Convert.ToInt32 rounds a decimal to the nearest whole number, with halves
                    // going to even: 2.5 shows as 2 and 3.5 as 4. StockChanged and
                    // hasValuesChanged compare the entries against this same rounded text.
                    minvoorraadEntry.Text = Convert.ToInt32(product.Minimum).ToString();
                    maxvoorraadEntry.Text = Convert.ToInt32(product.Maximum).ToString();
                    // Setting IsToggled raises Toggled and writes the value to the bound
                    // Stockproduct property.
                    voorraadartikelSwitch.IsToggled = product.StockProduct;
                }

                // Setting the entry texts above raises their TextChanged handlers, so StockChanged
                // runs against the new product and finds no difference.
                inbestellingEntry.Text = Convert.ToInt32(product.Ordered).ToString();
                // Get the updated KPI data
                FillMostRecentKPI(k);
            });
        }

        /// <summary>
        /// Compares the text of each entry with the loaded value, rounded as FillProductData shows
        /// it. The comparison is on text, so "05" against a Minimum of 5 counts as a change.
        /// </summary>
        private bool hasValuesChanged()
        {
            // It is called only after the article text is non-empty. Without a loaded product,
            // for example offline, the entries count as changed.
            if (product == null ||
                minvoorraadEntry.Text != Convert.ToInt32(product.Minimum).ToString() ||
                maxvoorraadEntry.Text != Convert.ToInt32(product.Maximum).ToString() ||
                aantalopvoorraadEntry.Text != Convert.ToInt32(product.NewStockQuantity).ToString() ||
                voorraadartikelSwitch.IsToggled != product.StockProduct)
            {
                return true;
            }
            else return false;
        }

        /// <summary>
        /// Queues the status text on the main thread; the returned task is already complete.
        /// </summary>
        private async Task FillProductStatusData(ProductStatus ps)
        {
            Device.BeginInvokeOnMainThread(() => {
                statusEntry.Text = ps.Status;
            });
        }

        /// <summary>
        /// Asks the API without awaiting whether the article can still be delivered, and stores the
        /// answer in isExpired. The alert is not awaited, so the focus moves back to the article
        /// entry while the alert is shown.
        /// </summary>
        private void CheckIfExpired(Product product)
        {
            isExpired = App.Current.dallatoApiService.GetProduct(product.Eancode);

            if (isExpired)
            {
                Device.BeginInvokeOnMainThread(() => {
                    App.Current.MainPage.DisplayAlert("Let op", "Dit artikel is niet meer leverbaar.", "OK");
                    // Get focus on right artilce entry
                    App.Current.utilityService.FocusOnRightArticleEntry(artikelEntry, scannerartikelEntry);
                });
            }
        }


        /// <summary>
        /// Eventhandlers for all the entry's and switches
        /// </summary>
        private void StockChanged()
        {
            // Show reasonbox; without a loaded product there is no stock to differ from.
            if (product != null && aantalopvoorraadEntry.Text != Convert.ToInt32(product.NewStockQuantity).ToString())
                dervingredenLayout.IsVisible = true;
            else
                dervingredenLayout.IsVisible = false;
        }

        /// <summary>
        /// Check minimal and maximal inputvalue's
        /// </summary>
        private void MinimalMaximalCheck()
        {
            // Both fields must be non-blank. If either is blank, nothing is checked and the send
            // button keeps its current state.
            if (!string.IsNullOrWhiteSpace(minvoorraadEntry.Text) && !string.IsNullOrWhiteSpace(maxvoorraadEntry.Text))
            {
                // The warning is skipped when the maximum is 0 or less, so min 5 with max 0 gives
                // no warning. AllFieldsFilledInCheck still blocks sending for that pair. The values
                // are read as they are sent; text that is not a number gives no warning.
                if (UtilityService.TryParseAmount(minvoorraadEntry.Text, out decimal minimum)
                    && UtilityService.TryParseAmount(maxvoorraadEntry.Text, out decimal maximum)
                    && minimum > maximum && maximum > 0)
                    Plugin.Toast.CrossToastPopUp.Current.ShowToastMessage("Minimale voorraad kan niet groter zijn dan maximale voorraad.");
                // Recomputes Communiceren whether or not the toast was shown.
                AllFieldsFilledInCheck();
            }
        }

        /// <summary>
        /// Resets the entries, switch, picker, info labels and buttons, then focuses the article
        /// entry that is in use. It leaves product and statusEntry as they are.
        /// </summary>
        private void SetPageToDefault()
        {
            artikelEntry.Text = string.Empty;
            artikelEntry.TextColor = Color.Black;
            scannerartikelEntry.Text = string.Empty;
            scannerartikelEntry.TextColor = Color.Black;
            // With the selection cleared, the next correction copies no newly picked reason.
            dervingredenPicker.SelectedItem = null;
            // Setting the text raises StockChanged.
            aantalopvoorraadEntry.Text = "0";
            inbestellingEntry.Text = "0";
            // Also raises Toggled and writes false to the bound Stockproduct property.
            voorraadartikelSwitch.IsToggled = false;
            dervingredenLayout.IsVisible = false;
            // Requires the info label list to hold at least three labels.
            infoartikelLabels[0].Text = "-";
            infoartikelLabels[1].Text = "-";
            infoartikelLabels[2].Text = "-";

            if (minvoorraadEntry != null)
            {
                minvoorraadEntry.Text = "0";
                maxvoorraadEntry.Text = "0";
            }

            communiceerButton.IsEnabled = false;
            labelprintenButton.IsEnabled = false;
            communiceerButton.Text = "Communiceren";

            // Get focus on right article entry
            App.Current.utilityService.FocusOnRightArticleEntry(artikelEntry, scannerartikelEntry);
        }

        /// <summary>
        /// Picks the newest KPI row, by year first and then by week, and shows its description,
        /// advice price and supplier. A missing row or an empty text shows "-".
        /// </summary>
        private void FillMostRecentKPI(List<ProductKPI> kpis = null)
        {
            MostRecentKPI = null;
            if (kpis != null)
                foreach (var k in kpis)
                {
                   // A later year wins whatever its week. Example: with 2023 week 40 held, 2024
                   // week 10 and 2024 week 45 both replace it.
                   if(MostRecentKPI == null || k.Year > MostRecentKPI.Year || (k.Week > MostRecentKPI.Week && k.Year == MostRecentKPI.Year))
                        MostRecentKPI = k;
                }

            infoartikelLabels[0].Text = MostRecentKPI == null || MostRecentKPI.Description == string.Empty ? "-" : MostRecentKPI.Description; 
            // The advice price gets two decimals with the current culture's separator, so 12.5
            // shows as "€ 12,50" under a Dutch culture.
            infoartikelLabels[1].Text = MostRecentKPI == null ? "-" : string.Format("€ {0:0.00}", (Convert.ToDecimal(MostRecentKPI.AdvicePrice)));
            infoartikelLabels[2].Text = MostRecentKPI == null || MostRecentKPI.SupplierName == string.Empty ? "-" : MostRecentKPI.SupplierName;

        }


        /// <summary>
        /// Function to get scan information
        /// </summary>
        protected async void ScanningComplete(string eancode, string page, bool scannedfromcamera = false)
        {
            // Kept in a field so the code last scanned or entered stays available after the call.
            eanCode = eancode;

            // Get entries
            List<Entry> entries = new List<Entry>() { artikelEntry, scannerartikelEntry, aantalopvoorraadEntry };
            // Communiceren is left to the lookup, which enables it only for a found product.
            List<Button> buttons = new List<Button>() { scannenButton };

            // Disable INPUT until we are done
            App.Current.loadingService.EnableDisableButtonsEntries(true, loadingImage, buttons, entries);

            // Show loading
            App.Current.loadingService.ShowLoading(loadingImage);

            // A camera scan switches to the typed article entry and enables the stock entry, which
            // starts disabled.
            if (scannedfromcamera)
            {
                // Disable keyboard
                keyboardImage.Source = "keyboardnotactive.png";
                artikelEntry.IsVisible = true;
                scannerartikelEntry.IsVisible = false;
                artikelchanged = false;
                aantalopvoorraadEntry.IsEnabled = true;
            }

            // Fill in the scannedvalue with the Eancode
            artikelEntry.Text = eancode;
            // Setting both texts raises their TextChanged handlers, which set artikelchanged.
            scannerartikelEntry.Text = eancode;

            // Show results
            await GetStockByEancode(eancode);

            //Adjust for first time using stream scanning
            if (!UtilityService.keyboardactive)
            {
                scannerartikelEntry.Unfocus();
                scannerartikelEntry.Focus();
            }

            // Enable input fields
            App.Current.loadingService.EnableDisableButtonsEntries(false, loadingImage, buttons, entries);
        }

        /// <summary>
        /// Eventhandler all fields filled in check
        /// </summary>
        protected void AllFieldsFilledInCheck()
        {
            // Starts as enabled and turns off on any failed rule. The rules are: a blank stock or
            // article text, article text red from an unknown code, or a minimum and maximum that
            // are blank, not numbers, or with the minimum above the maximum. For a known code,
            // minimum 3 and maximum 10 enable Communiceren, and minimum 5 with maximum 0 disables
            // it. The stock text is only checked for being blank here; AddStockCorrection parses
            // it.
            bool valueschanged = true;

            if (String.IsNullOrWhiteSpace(aantalopvoorraadEntry.Text) || artikelEntry.TextColor == Color.Red || String.IsNullOrWhiteSpace(artikelEntry.Text))
                valueschanged = false;

            if (minvoorraadEntry != null)
            {
                // The values are read as AddStockCorrection reads them: a comma is the decimal
                // separator, and text that is not a number cannot be sent.
                if (String.IsNullOrWhiteSpace(minvoorraadEntry.Text) || String.IsNullOrWhiteSpace(maxvoorraadEntry.Text)
                    || !UtilityService.TryParseAmount(minvoorraadEntry.Text, out decimal minimum)
                    || !UtilityService.TryParseAmount(maxvoorraadEntry.Text, out decimal maximum)
                    || minimum > maximum)
                    valueschanged = false;
            }

            // This method is the single place that sets Communiceren from the field values. It
            // runs when the stock entry is left, after MinimalMaximalCheck, and offline.
            communiceerButton.IsEnabled = valueschanged;
        }
        /// <summary>
        /// Function to send the printschaprequest
        /// </summary>
        protected async void PrintSchaplabel(string eancode)
        {
            // Builds one row for the given EAN with a count of "1" and pushes the label list page
            // with it, without animation.
            ObservableCollection<EtiketofSchaplabelListRow> prints = new ObservableCollection<EtiketofSchaplabelListRow>
            {
                new EtiketofSchaplabelListRow { eancode = eancode, aantal = "1" }
            };
            await Navigation.PushAsync(new EtiketofSchaplabelListPage(prints), false);
        }

        /// <summary>
        /// Function to send the stockcorrection request
        /// </summary>
        protected async void AddStockCorrection()
        {
            // Without a loaded product, for example after an offline lookup, a new Product is
            // built from the article text and the local user's name and default shop.
            if (product == null)
            {
                User u = App.Current.databaseService.GetUser();
                product = new Product()
                {
                    Eancode = artikelEntry.Text,
                    Employee = u.Username,
                    BranchIdentifier = u.DefaultShop
                };
            }
            // A comma counts as the decimal separator. Values that are not numbers are not sent.
            if (!UtilityService.TryParseAmount(aantalopvoorraadEntry.Text, out decimal stock)
                || !UtilityService.TryParseAmount(minvoorraadEntry.Text, out decimal minimum)
                || !UtilityService.TryParseAmount(maxvoorraadEntry.Text, out decimal maximum))
            {
                // With the button off, a new edit has to run AllFieldsFilledInCheck again before
                // the user can retry.
                communiceerButton.IsEnabled = false;
                return;
            }
            // The stock is written to product before the checks below, so it stays on product even
            // when the send is skipped.
            product.NewStockQuantity = stock;

            // Get entries
            List<Entry> entries = new List<Entry>() { artikelEntry, scannerartikelEntry, aantalopvoorraadEntry, minvoorraadEntry, maxvoorraadEntry };
            List<Button> buttons = new List<Button>() { communiceerButton, scannenButton, labelprintenButton };

            // The minimum, maximum and stock flag are copied next to the stock. The reason is
            // copied only when one is picked; otherwise product keeps any Reason it already held.
            if (voorraadartikelSwitch != null)
            {
                product.Minimum = minimum;
                product.Maximum = maximum;
                product.StockProduct = voorraadartikelSwitch.IsToggled;
            }
            if (dervingredenPicker.SelectedItem != null)
                product.Reason =  dervingredenPicker.SelectedItem.ToString();
            
    

            // Check if field is active
            if (artikelEntry.IsEnabled)
            {
                // Disable entries and buttons
                if (voorraadartikelSwitch != null)
                    voorraadartikelSwitch.IsEnabled = false;
                // Locks the entries and all three buttons while sending.
                App.Current.loadingService.EnableDisableButtonsEntries(true, null, buttons, entries);

                // In case of the internet connection is on
                if (DependencyService.Get<IConnectionManager>().IsConnected())
                {
                    try
                    {
                        List<Product> products = new List<Product>() { product };
                        // The API takes a list, and one product is sent. On success the page
                        // resets, which also turns off Communiceren and Label printen.
                        await App.Current.dallatoApiService.SendStockCorrection(products);
                        Plugin.Toast.CrossToastPopUp.Current.ShowToastMessage("Voorraad van artikel is aangepast.");
                        SetPageToDefault();

                    }
                    catch (Exception e)
                    {
                        // The alert is not awaited, so the release below runs while the alert is
                        // shown. The entries keep their values, so the send can be tried again.
                        App.Current.MainPage.DisplayAlert("Error", e.Message, "OK");
                    }
                }
                // Show popup when there is no internetconnection
                else
                {
                    // Set the textcolor back to black
                    artikelEntry.TextColor = Color.Black;
                    scannerartikelEntry.TextColor = Color.Black;
                    // Set the text to Connect
                    communiceerButton.Text = "Communiceren";
                    // Offline, the entries stay as they are and Communiceren is recomputed from
                    // them, as in GetStockByEancode.
                    AllFieldsFilledInCheck();
                    labelprintenButton.IsEnabled = false;

                    await Application.Current.MainPage.DisplayAlert("Error", "U bent niet verbonden met het internet.", "OK");
                }

                // Enable the switch after communication to server
                if (voorraadartikelSwitch != null)
                    voorraadartikelSwitch.IsEnabled = true;
                // Stop waiting
                App.Current.loadingService.EnableDisableButtonsEntries(false, null, new List<Button>() { scannenButton }, entries);
            }
            else
            {
                communiceerButton.IsEnabled = false;
            }
        }

        /// <summary>
        /// Leaves at once when no code is entered or the entries match the loaded product.
        /// Otherwise it asks before unsent edits are lost. With no product loaded, any entered code
        /// counts as changed, so the question is asked.
        /// </summary>
        private async void BackButtonPressed()
        {
            if (artikelEntry.Text == string.Empty || !hasValuesChanged())
                await Navigation.PopAsync(false);
            else
            if (await Application.Current.MainPage.DisplayAlert("Waarschuwing", "Weet u zeker dat u terug wilt gaan? Nog niet doorgecommuniceerde gegevens gaan verloren.", "Ja", "Nee"))
                await Navigation.PopAsync(false);
        }
        /// <summary>
        /// Scanner values arrive as a ClipboardChangedEvent; the cast throws InvalidCastException
        /// for any other EventArgs. The soft keyboard is turned off first, and an empty value
        /// starts no lookup.
        /// </summary>
        public override async void NewScanValue(object sender, EventArgs e)
        {
            App.Current.utilityService.KeyboardDisable(keyboardImage, artikelEntry, scannerartikelEntry);

            string value = ((ClipboardChangedEvent)e).Value;
            if (!string.IsNullOrEmpty(value))
            {
                ScanningComplete(value, "Voorraad");
            }
        }

        /// <summary>
        /// Puts the focus back on the article entry that is in use each time the page appears, for
        /// example when the label list page is closed.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Get focus on right article entry
            App.Current.utilityService.FocusOnRightArticleEntry(artikelEntry, scannerartikelEntry);
        }
    }
}
