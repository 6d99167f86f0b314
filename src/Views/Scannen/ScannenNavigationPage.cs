/*
 * Builds the scanning menu, a list of thirteen text rows in which selecting a row opens the
 * matching page on the navigation stack. OnItemSelected matches rows by their text, so the strings
 * added in the constructor and the case labels must stay identical. Before some pages open,
 * HasOtherCachedItems checks the local database for stored products that belong to a different
 * scan page, and it blocks navigation with an alert when it finds any. The row height is worked
 * out once, at construction, from the main page height.
 */
using System;
using System.Collections.ObjectModel;
using Xamarin.Forms;
using GaltaTia.DataModels;
using GaltaTia.ViewModels;
using GaltaTia.Views.Scannen.MagazijnLocatie;

namespace GaltaTia.Views.Scannen
{
    public class ScannenNavigationPage : ContentPage
    {
        /// <summary>
        /// Row source for the ListView. The order of the Add calls is the display order, and only
        /// the last row has hasSeperator false.
        /// </summary>
        ObservableCollection<ScannerListRow> scannerlist { get; set; }
        ListView listView;
        StackLayout scannenNavigationLayout;
        private StackLayout layout;

        public ScannenNavigationPage()
        {
            NavigationPage.SetHasNavigationBar(this, false);

            scannerlist = new ObservableCollection<ScannerListRow>();

            scannerlist.Add(new ScannerListRow { text = "Voorraad", hasSeperator = true });
            scannerlist.Add(new ScannerListRow { text = "Artikelen bestellen", hasSeperator = true });
            scannerlist.Add(new ScannerListRow { text = "Inkopen zonder order", hasSeperator = true });
            scannerlist.Add(new ScannerListRow { text = "Statistiek artikel", hasSeperator = true });
            scannerlist.Add(new ScannerListRow { text = "Order controle", hasSeperator = true });
            scannerlist.Add(new ScannerListRow { text = "Label printen", hasSeperator = true });
            scannerlist.Add(new ScannerListRow { text = "Inventariseren", hasSeperator = true });
            scannerlist.Add(new ScannerListRow { text = "Artikelen rapen", hasSeperator = true });
            scannerlist.Add(new ScannerListRow { text = "Voorraadcontrole", hasSeperator = true });
            scannerlist.Add(new ScannerListRow { text = "Nieuwe voorraad", hasSeperator = true });
            scannerlist.Add(new ScannerListRow { text = "Etiket scannen", hasSeperator = true });
            scannerlist.Add(new ScannerListRow { text = "Communiceren", hasSeperator = true });
            scannerlist.Add(new ScannerListRow { text = "Magazijn locaties", hasSeperator = false });


            //Afhankelijk van de header 
            int headerPixels = 136;
            // Row height is floor((MainPage.Height - 136) / 7). With a main page 836 units high,
            // (836 - 136) / 7 = 100. Only seven rows fit in that height, so the other six of the
            // thirteen are reached by scrolling.
            int itemCount = 7;

            listView = new ListView
            {
                RowHeight = (int)Math.Floor((Application.Current.MainPage.Height - headerPixels) / itemCount),
                ItemTemplate = new DataTemplate(typeof(ScannerListCell)),
                ItemsSource = scannerlist,
                BackgroundColor = Color.White,
                SeparatorVisibility = SeparatorVisibility.None
            };

            // One handler serves all rows and decides by the selected row's text.
            listView.ItemSelected += OnItemSelected;


            scannenNavigationLayout = new StackLayout
            {
                Children =
                {
                    listView,
                },
            };

            layout = new StackLayout
            {
                BackgroundColor = Color.White,
                Spacing = -0.5,
                Padding = new Thickness(0, 0),
                Children =
                {
                    App.Current.viewService.CreateNavigation("Scannen", Navigation, null, true, true),
                    scannenNavigationLayout
                },
            };

            Content = layout;
        }

        /// <summary>
        /// Runs on every SelectedItem change, including the change back to null at the end. Each
        /// case pushes a new page instance without animation.
        /// </summary>
        public async void OnItemSelected(object sender, SelectedItemChangedEventArgs args)
        {
            

            // Setting SelectedItem to null below raises ItemSelected again, and this check makes
            // that second call do nothing.
            if (listView.SelectedItem != null)
            { 
                // Every one of the thirteen texts added in the constructor has a case here, so a
                // row whose text has no case falls through to default.
                switch(((ScannerListRow)listView.SelectedItem).text) {
                    case "Voorraad":
                        // Only these pages and the carousel pages check the cache; the other
                        // pages open even when unsent products exist.
                        if (HasOtherCachedItems("Voorraad") == false)
                            await Navigation.PushAsync(new VoorraadPage(), false);
                        break;

                    case "Artikelen bestellen":
                        if (HasOtherCachedItems("Artikelen bestellen") == false)
                            await Navigation.PushAsync(new ArtikelBestellenPage(), false);
                        break;

                    case "Inkopen zonder order":
                        if (HasOtherCachedItems("Inkopen zonder order") == false)
                            await Navigation.PushAsync(new ArtikelInkopenPage(), false);
                        break;

                    case "Statistiek artikel":
                    await Navigation.PushAsync(new StatistiekArtikelPage(), false);
                        break;

                    case "Order controle":
                    await Navigation.PushAsync(new OrderControlePage(), false);
                        break;

                    case "Label printen":
                    await Navigation.PushAsync(new EtiketofSchaplabelPrintenPage(), false);
                        break;

                    case "Inventariseren":
                        await Navigation.PushAsync(new InventariserenLoginPage(), false);
                        break;

                    case "Artikelen rapen":
                        await Navigation.PushAsync(new ArtikelRapenPage(), false);
                        break;

                    case "Voorraadcontrole":
                        if (HasOtherCachedItems("Voorraadcontrole") == false)
                            await Navigation.PushAsync(new VoorraadControlePage(), false);
                        break;

                    case "Nieuwe voorraad":
                        if (HasOtherCachedItems("Nieuwe voorraad") == false)
                            await Navigation.PushAsync(new NieuweVoorraadPage(), false);
                        break;

                    // Its articles are ArtikelPage items, kept under "Voorraadcontrole".
                    case "Etiket scannen":
                        if (HasOtherCachedItems("Voorraadcontrole") == false)
                            await Navigation.PushAsync(new EtiketScannenPage(), false);
                        break;

                    // Not checked: this is where the kept items are sent or reset.
                    case "Communiceren":
                        await Navigation.PushAsync(new CommunicerenPage(), false);
                        break;

                    case "Magazijn locaties":
                        await Navigation.PushAsync(new MagazijnLocatiesPage(), false);
                        break;

                    // Reached only by a row text that none of the cases above lists.
                    default:
                        Plugin.Toast.CrossToastPopUp.Current.ShowToastMessage("Deze optie is nog niet beschikbaar in deze versie");
                        break;
                }
                
                // Cleared after the awaited push so the same row can be chosen again on return.
                // Without this, tapping the row that is already selected would not raise
                // ItemSelected.
                listView.SelectedItem = null;
            }
        }

        /// <summary>
        /// Returns true, after an alert naming the page the stored items belong to, when the
        /// database holds at least one product and the user's ScanPageEdited differs from pagina.
        /// With no products, or with products from that same page, it returns false. For example,
        /// products stored from "Voorraad" with pagina "Nieuwe voorraad" give true.
        /// </summary>
        private bool HasOtherCachedItems(string pagina)
        {
            User user = App.Current.databaseService.GetUser();

            // Because of the && short-circuit, ScanPageEdited is read only when at least one
            // product is stored.
            if (App.Current.databaseService.GetProducts().Count > 0 && user.ScanPageEdited != pagina) {
                // The alert is not awaited, so true comes back while it is still showing, and the
                // caller simply skips the push.
                Application.Current.MainPage.DisplayAlert("Let Op!", "U heeft nog items van " + user.ScanPageEdited + " lokaal staan. Communiceer deze eerst.", "OK");
                return true;
            }
            return false;
        }
    }
}
