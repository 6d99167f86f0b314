using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Plugin.Toast;
using System.Threading.Tasks;
using GaltaTia.Interfaces;
using GaltaTia.Services;
using System.Globalization;
using GaltaTia.DataModels;

namespace GaltaTia.Views.Scannen.Carousel
{
    public class BaseArtikelPage : ContentView
    {
        protected bool artikelchanged;
        protected bool isKeyboardPressed;

        public Entry artikelEntry;
        public Entry scannerartikelEntry;
        protected Entry opVoorraadEntry;
        protected Entry minVoorraadEntry;
        protected Entry maxVoorraadEntry;

        protected Button toevoegenButton;
        protected Button verwijderenButton;
        protected Button scannenButton;
        protected Button schaplabelButton;
        protected Image loadingimage;
        protected Image keyboardimage;

        protected Switch stockproductSwitch;

        protected Product product;

        protected StackLayout plusminusbuttonsstack;

        protected Image infoimage;
        protected List<Label> infoArticleLabels;
        protected Grid infoArticleGrid;
        private ProductKPI MostRecentKPI = null;

        protected async Task GetStockByEancode(string eancode)
        {
            toevoegenButton.IsEnabled = false;
            schaplabelButton.IsEnabled = false;
            // A product from an earlier lookup is never sent for this code.
            product = null;
            //De gebruikte elementen worden op de achtergrond kleur gezet
            List<Entry> entries = new List<Entry> { opVoorraadEntry, scannerartikelEntry, artikelEntry, minVoorraadEntry, maxVoorraadEntry };
            List<Button> buttons = new List<Button> { scannenButton };
            if (plusminusbuttonsstack != null)
            {
                buttons.AddRange(plusminusbuttonsstack.Children.OfType<Button>());
            }
            //LOADING SERVICE
            App.Current.loadingService.EnableDisableButtonsEntries(true, loadingimage, buttons, entries);
            App.Current.loadingService.ShowLoading(loadingimage);
            //Geeft allen de laatste voorraad van een ART.nr.
            if (DependencyService.Get<IConnectionManager>().IsConnected())
            {
                hasInternet = true;
                // The API calls run off the UI thread; every change to controls inside is sent
                // back through BeginInvokeOnMainThread.
                await Task.Run(async () =>
                {
                    try
                    {
                        Product product = await App.Current.dallatoApiService.GetStockByEAN(eancode);
                        // Both calls share one try, so a failing KPI call also drops a found
                        // product and clears the KPI labels in the catch.
                        List<ProductKPI> kpis = await App.Current.dallatoApiService.GetKPIArticle(eancode, "Afgelopen6WKHJ");

                        if (product == null)
                        {
                            Device.BeginInvokeOnMainThread(async () => {
                                artikelEntry.TextColor = Color.Red;
                                scannerartikelEntry.TextColor = Color.Red;
                                await Application.Current.MainPage.DisplayAlert("Error", "Product niet bekend", "OK");
                            });
                        }
                        else
                        {
                            Device.BeginInvokeOnMainThread(() => 
                            {
                                artikelEntry.TextColor = Color.Black;
                                scannerartikelEntry.TextColor = Color.Black;
                                toevoegenButton.IsEnabled = true;
                                toevoegenButton.Text = "Communiceren";
                                schaplabelButton.IsEnabled = true;

                                // The product is only kept after a successful lookup.
                                this.product = product;
                                User user = App.Current.databaseService.GetUser();
                                this.product.Employee = user.Username;
                                // The quantity is written with a dot because AddStockCorrection
                                // parses it with the invariant culture; a comma from a Dutch
                                // culture would make that parse fail.
                                opVoorraadEntry.Text = this.product.NewStockQuantity.ToString().Replace(',', '.');
                                // Min, max and the stock switch are handled together, so a layout
                                // with a min entry is expected to have the max entry and switch
                                // too.
                                if(minVoorraadEntry != null)
                                {
                                    minVoorraadEntry.Text = this.product.Minimum.ToString().Replace(',', '.');
                                    maxVoorraadEntry.Text = this.product.Maximum.ToString().Replace(',', '.');
                                    stockproductSwitch.IsToggled = this.product.StockProduct;
                                }
                                FillMostRecentKPI(kpis);
                            });
                        }
                    }
                    catch (Exception e)
                    {
                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            // As for an unknown product: the code cannot be sent.
                            artikelEntry.TextColor = Color.Red;
                            scannerartikelEntry.TextColor = Color.Red;
                            FillMostRecentKPI();
                            await Application.Current.MainPage.DisplayAlert("Error", e.Message, "OK");
                        });
                    }
                });
            }
            else
            {
                // Until the next lookup online, corrections on this view are saved locally.
                hasInternet = false;

                artikelEntry.TextColor = Color.Black;
                scannerartikelEntry.TextColor = Color.Black;

                toevoegenButton.Text = "Toevoegen";
                AllFieldsFilledInCheck();
                schaplabelButton.IsEnabled = false;

                await Application.Current.MainPage.DisplayAlert("Let Op!", "Geen internet. Aanpassingen zullen lokaal worden opgeslagen.", "OK");
            }
            //De gedeactiveerde elementen worden weer hun standaardkleur waardoor zij weer gebruikt kunnen worden
            App.Current.loadingService.EnableDisableButtonsEntries(false, loadingimage, buttons, entries);
            // Refocusing the scanner entry readies it for the next hardware scan; it is skipped
            // while the on-screen keyboard mode is active.
            if (!UtilityService.keyboardactive){
                scannerartikelEntry.Unfocus();
                scannerartikelEntry.Focus();
            }
        }

        /// <summary>
        /// async void: exceptions after the first await reach no caller, and callers cannot wait
        /// for the save to finish.
        /// </summary>
        protected async void AddStockCorrection(string page)
        {
            //aanmaken van een lijst van producten die meegestuurd moet worden naar de API.
            List<Product> scannedProductList;

            // product object is vanaf lege shopping list null, hierop wordt de shopping list aangemaakt 
            if (product == null)
            {
                User usr = App.Current.databaseService.GetUser();

                // A kept item keeps its stored data.
                product = App.Current.databaseService.GetProductByEancode(artikelEntry.Text) ?? new Product
                {
                    Eancode = artikelEntry.Text,
                    Employee = usr.Username,
                    BranchIdentifier = usr.DefaultShop
                };
            }

            // A comma counts as the decimal separator; an empty quantity, or one that is not a
            // number, is not sent.
            if (!UtilityService.TryParseAmount(opVoorraadEntry.Text, out decimal quantity))
            {
                toevoegenButton.IsEnabled = false;
                return;
            }
            product.NewStockQuantity = quantity;
            List<Entry> entries = new List<Entry> { artikelEntry, scannerartikelEntry, opVoorraadEntry, minVoorraadEntry, maxVoorraadEntry };
            List<Button> buttons = new List<Button> { toevoegenButton, scannenButton, schaplabelButton };
            if (stockproductSwitch != null){
                product.Maximum = decimal.Parse(maxVoorraadEntry.Text.Replace(',', '.'), CultureInfo.InvariantCulture);
                product.Minimum = decimal.Parse(minVoorraadEntry.Text.Replace(',', '.'), CultureInfo.InvariantCulture);
                product.StockProduct = stockproductSwitch.IsToggled;
            }
            //als er een nieuw artikel moet worden aangemaakt, zal de API opgebeld worden
            if (artikelEntry.IsEnabled)
            {
                if(stockproductSwitch != null){
                    stockproductSwitch.IsEnabled = false;
                }
                App.Current.loadingService.EnableDisableButtonsEntries(true, null, buttons, entries);
                if (hasInternet)
                {
                    try
                    {
                        //het product wordt toegevoegd aan een lijst en vervolgens wordt het meegestuurd met de API
                        scannedProductList = new List<Product> { product };
                        await App.Current.dallatoApiService.SendStockCorrection(scannedProductList);

                        CrossToastPopUp.Current.ShowToastMessage("Voorraad van artikel is aangepast.");
                        SetPageToDefault();
                    }
                    catch (Exception) // het eerder aangemaakte product wordt vervolgens lokaal opgeslagen in de database
                    {
                        // Any failure of the send, not only a lost connection, stores the
                        // correction locally and navigates back to the list.
                        SaveArticleLocal(product, page);
                    }
                }
                else
                {
                    SaveArticleLocal(product, page);
                }
                if (stockproductSwitch != null){
                    stockproductSwitch.IsEnabled = true;
                }
                App.Current.loadingService.EnableDisableButtonsEntries(false, null, new List<Button> { scannenButton }, entries);
            }
            else //de applicatie is niet aan het wachten op het resultaat van het product, in plaats daarvan wordt het lokaal opgeslagen.
            {
                toevoegenButton.IsEnabled = false;
                App.Current.databaseService.UpdateProduct(product);
                App.Current.databaseService.UpdateEditedScanPage(page);
            }
        }
        protected async void ScanningComplete(string eancode, string page, bool scannedfromcamera = false)
        {
            // A code already in the local list is not looked up again; the current list page
            // scrolls to it instead.
            if (App.Current.databaseService.GetProductByEancode(eancode) != null)
            { // het product komt voor in de database
                scannerartikelEntry.Text = string.Empty;
                scannerartikelEntry.Unfocus();

                // Index of the top page; "Voorraadcontrole" items are shown by
                // VoorraadControlePage or EtiketScannenPage.
                var topIndex = Application.Current.MainPage.Navigation.NavigationStack.Count - 1;

                // zoekt de juiste lijst die momenteel weergegeven wordt, en scrollt naar het juiste product
                if (page == "Voorraadcontrole")
                {
                    (Application.Current.MainPage.Navigation.NavigationStack[topIndex] as VoorraadControlePage)?.ScrollToPageByEancode(eancode);
                    (Application.Current.MainPage.Navigation.NavigationStack[topIndex] as EtiketScannenPage)?.ScrollToPageByEancode(eancode);
                }
                if (page == "Nieuwe voorraad")
                {
                    (Application.Current.MainPage.Navigation.NavigationStack[topIndex] as NieuweVoorraadPage).ScrollToPageByEancode(eancode);
                }
            }
            else
            {   //RESET FOR KEYBOARD ACTIVE
                // A camera scan switches to keyboard mode so the code appears in the editable
                // article entry.
                if(scannedfromcamera)
                {
                    keyboardimage.Source = "keyboardnotactive.png";
                    artikelEntry.IsVisible = true;
                    artikelEntry.Text = scannerartikelEntry.Text;
                    scannerartikelEntry.IsVisible = false;
                    UtilityService.keyboardactive = true;
                }
                // het product komt niet voor in de database
                artikelEntry.Text = eancode;
                if (scannedfromcamera)
                {
                    artikelchanged = false;
                }
                await GetStockByEancode(eancode);
            }
        }

        protected async void SaveArticleLocal(Product product, string page)
        {
            // meldt aan de gebruiker dat hij het artikel lokaal heeft opgeslagen
            CrossToastPopUp.Current.ShowToastMessage("Het artikel is lokaal opgeslagen");

            // het product wordt lokaal opgeslagen
            await Task.Run(() =>
            {
                App.Current.databaseService.AddProduct(product);
                App.Current.databaseService.UpdateEditedScanPage(page);
            });

            // afhankelijk van de bron, wordt er teruggekeerd naar de bron
            if (page == "Voorraadcontrole")
            {
                await Navigation.PushAsync(new VoorraadControlePage(), false);
            }
            else
            {
                await Navigation.PushAsync(new NieuweVoorraadPage(), false);
            }
            // The page just pushed is on top, so Count - 2 is the page this view was shown from;
            // removing it leaves one list page instead of stacking a new copy on every save.
            Navigation.RemovePage(Navigation.NavigationStack[Navigation.NavigationStack.Count - 2]);
        }

        protected async void RemoveArticle(string eancode, string page)
        {
            App.Current.databaseService.RemoveProductByEancode(eancode);

            if (page == "Voorraadcontrole")
            {
                await Navigation.PushAsync(new VoorraadControlePage(), false);
            }
            else
            {
                await Navigation.PushAsync(new NieuweVoorraadPage(), false);
            }
            // Same stack rule as in SaveArticleLocal.
            Navigation.RemovePage(Navigation.NavigationStack[Navigation.NavigationStack.Count - 2]);
        }

        protected async void PrintSchaplabel(string eancode)
        {
            if (DependencyService.Get<IConnectionManager>().IsConnected())
            {
                bool action = await Application.Current.MainPage.DisplayAlert("Schaplabel", "Weet je zeker dat je een schaplabel wilt printen?", "Ja", "Nee");
                if (action)
                {
                    // A label request reuses the stock correction call with Etiket set; it needs a
                    // product loaded by a lookup, else product is null and this throws.
                    Product sendScaplabel = new Product();
                    List<Product> products = new List<Product>();
                    User usr = App.Current.databaseService.GetUser();

                    sendScaplabel.ArtikelIdentifier = product.ArtikelIdentifier;
                    sendScaplabel.Eancode = eancode;
                    sendScaplabel.StockProduct = product.StockProduct;
                    sendScaplabel.BranchIdentifier = usr.DefaultShop;
                    sendScaplabel.Employee = usr.Username;
                    sendScaplabel.Etiket = true;

                    products.Add(sendScaplabel);

                    try
                    {
                        await App.Current.dallatoApiService.SendStockCorrection(products);
                        CrossToastPopUp.Current.ShowToastMessage("Schaplabel is aangevraagd.");
                    }
                    catch
                    {
                        CrossToastPopUp.Current.ShowToastMessage("Aanvragen van schaplabel niet gelukt");
                    }
                }
            }
            else
            {
                await Application.Current.MainPage.DisplayAlert("Error", "U bent niet verbonden met het internet", "OK");
            }
        }

        private void SetPageToDefault()
        {
            // Focus is set before the fields are cleared, so the scanner entry is ready even while
            // the texts change.
            if(!UtilityService.keyboardactive) {scannerartikelEntry.Focus();}  
            artikelEntry.Text = string.Empty;
            scannerartikelEntry.Text = string.Empty;
            // Defaults for the next item: quantity 1, minimum and maximum 0.
            opVoorraadEntry.Text = "1";
            if (minVoorraadEntry != null)
            {
                minVoorraadEntry.Text = "0";
                maxVoorraadEntry.Text = "0";
            }
        }

        private void FillMostRecentKPI(List<ProductKPI> kpis = null)
        {
            // Cleared first so a failed or empty lookup shows "-" instead of the previous item's
            // figures.
            MostRecentKPI = null;
            if (kpis != null)
            {
                foreach (ProductKPI kpi in kpis)
                {
                    // A KPI replaces the current pick when it is from the same year with a later
                    // week, or from a later year whatever its week. Example: starting from week 10
                    // of one year, week 3 and week 12 of the next year are both taken.
                    if (MostRecentKPI == null || (kpi.Year > MostRecentKPI.Year || (kpi.Week > MostRecentKPI.Week && kpi.Year == MostRecentKPI.Year)))
                    {
                        MostRecentKPI = kpi;
                    }
                }
            }

            infoArticleLabels[0].Text = (MostRecentKPI == null || MostRecentKPI.Description == string.Empty) ? "-" : MostRecentKPI.Description;
            // AdvicePrice is shown with two decimals after a euro sign; 4.5 becomes "€ 4.50". The
            // decimal separator follows the current culture.
            infoArticleLabels[1].Text = MostRecentKPI == null ? "-" : string.Format("€ {0:0.00}", Convert.ToDecimal(MostRecentKPI.AdvicePrice));
            infoArticleLabels[2].Text = (MostRecentKPI == null || MostRecentKPI.SupplierName == string.Empty) ? "-" : MostRecentKPI.SupplierName;
        }

        protected void AllFieldsFilledInCheck(){
            bool filled = true;
            // A red article text marks a code the lookup did not know, so it cannot be submitted.
            if (string.IsNullOrWhiteSpace(opVoorraadEntry.Text) || artikelEntry.TextColor == Color.Red || string.IsNullOrWhiteSpace(artikelEntry.Text))
            {
                filled = false;
            }

            if (minVoorraadEntry != null)
            {
                // Min and max are read as AddStockCorrection reads them: a comma is the decimal
                // separator, and text that is not a number cannot be sent.
                if (string.IsNullOrWhiteSpace(minVoorraadEntry.Text) || string.IsNullOrWhiteSpace(maxVoorraadEntry.Text)
                    || !UtilityService.TryParseAmount(minVoorraadEntry.Text, out decimal minimum)
                    || !UtilityService.TryParseAmount(maxVoorraadEntry.Text, out decimal maximum)
                    || minimum > maximum)
                {
                    filled = false;
                }
            }
            toevoegenButton.IsEnabled = filled;
        }

        protected bool hasInternet = true;
    }
}
