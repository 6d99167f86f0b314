/*
 * Shows a list of products, one row per product with its ean code and quantity, and sends the
 * whole list through the app's API service when the button is tapped. The constructor builds the
 * rows from the passed-in product list. It keeps that list and the row collection in step, and
 * DeleteFromList removes from both. A single tap copies a row's ean code, and a double tap pops
 * back and hands the code to the previous page. While a send runs, the visible loading image works
 * as a busy flag that blocks deletion and back navigation.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

using GaltaTia.Services;
using GaltaTia.Interfaces;
using GaltaTia.ViewModels;

using Xamarin.Forms;

using Plugin.Clipboard;

using static Xamarin.Forms.Application;
using GaltaTia.DataModels;

namespace GaltaTia.Views.Scannen
{
    public class ArtikelenBestellenListPage : ContentPage
    {
        private ListView listView;
        private Image loadingimage;
        private Button communiceerbutton;
        private Label aantalArtikelen;
        private ArtikelBestellenPage artikelBestellenPage;

        /// <summary>
        /// The caller's own list, held by reference, so removals here and the Clear after a send
        /// change the caller's list too.
        /// </summary>
        private List<Product> ArtikelBestellen;
        /// <summary>
        /// Bound as the ListView's ItemsSource, so adds and removes show up at once; it must hold
        /// the same ean codes as ArtikelBestellen for DeleteFromList to work.
        /// </summary>
        private ObservableCollection<ArtikelBestellenListRow> ArtikelListRow;

        public ArtikelenBestellenListPage(List<Product> artikelBestellen, ArtikelBestellenPage prevpage)
        {
            // Hides the platform navigation bar; CreateNavigation below adds this page's own
            // header instead.
            NavigationPage.SetHasNavigationBar(this, false);

            //create records list for the listview
            this.ArtikelBestellen = artikelBestellen;

            this.ArtikelListRow = new ObservableCollection<ArtikelBestellenListRow>();

            // Kept so a double tap can hand an ean code back to that page through
            // ScanningComplete.
            this.artikelBestellenPage = prevpage;

            //layout children
            var layout = new StackLayout
            {
                BackgroundColor = Color.White,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Spacing = -0.5,
                Padding = 0
            };

            var labelentryLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Padding = new Thickness(20, 0),
                HeightRequest = 60,
                MinimumHeightRequest = 60,
            };

            var eanLabel = new Label
            {
                FontSize = 16,
                Margin = new Thickness(4, 0, 0, 0),
                TextColor = Color.Black,
                Text = "Eancode",
                FontAttributes = FontAttributes.Bold,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };

            var aantalLabel = new Label {
                FontSize = 16,
                Text = "Aantal",
                TextColor = Color.Black,
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Margin = new Thickness(0, 0, 37, 0)
            };

            labelentryLayout.Children.Add(eanLabel);
            labelentryLayout.Children.Add(aantalLabel);

            //add records to the listview
            foreach (var item in ArtikelBestellen)
            {
                // A row whose product equals the list's first item gets no separator flag, so the
                // list does not open with a divider; every other row gets one.
                if (item.Equals(ArtikelBestellen.First()))
                {
                    // The quantity is turned into text with any comma swapped for a dot, so under
                    // a culture that writes 2.5 as "2,5" the row holds "2.5".
                    this.ArtikelListRow.Add(new ArtikelBestellenListRow
                    {
                        eancode = item.Eancode,
                        aantal = item.NewStockQuantity.ToString().Replace(',', '.'),
                        hasSeperator = false
                    });
                }
                else
                {
                    this.ArtikelListRow.Add(new ArtikelBestellenListRow
                    {
                        eancode = item.Eancode,
                        aantal = item.NewStockQuantity.ToString().Replace(',', '.'),
                        hasSeperator = true
                    });
                }
            }
            // Tapping this button starts SendDataToServer.
            this.communiceerbutton = App.Current.viewService.CreateDefaultButton("Communiceren");
            this.communiceerbutton.Clicked += SendDataToServer;

            var seperator = App.Current.viewService.CreateSeperator(false, 3);

            // Counts products, not rows; DeleteFromList rewrites this text after each removal.
            this.aantalArtikelen = new Label
            {
                Text = "Aantal regels: " + ArtikelBestellen.Count.ToString(),
                Margin = new Thickness(0, 10),
                FontSize = 16,
                TextColor = Color.Black,
                VerticalTextAlignment = TextAlignment.Center,
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
            };

            var footerLayout = new StackLayout()
            {
                Padding = new Thickness(20, 0, 20, 20),
                VerticalOptions = LayoutOptions.End,
                Spacing = 0
            };
            footerLayout.Children.Add(this.aantalArtikelen);
            footerLayout.Children.Add(this.communiceerbutton);

            this.loadingimage = new Image
            {
                Source = "loading.png",
                WidthRequest = 40,
                HeightRequest = 40,
                Margin = 10,
                IsVisible = false,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand
            };

            //setting up listview
            this.listView = new ListView
            {
                RowHeight = 60, //ROWHEIGHT
                ItemTemplate = new DataTemplate(typeof(ArtikelenBestellenListCell)),
                SelectionMode = ListViewSelectionMode.None,
                ItemsSource = ArtikelListRow,
                SeparatorVisibility = SeparatorVisibility.None,
                VerticalOptions = LayoutOptions.FillAndExpand,
            };

            //itemtapped event
            listView.ItemTapped += OnItemSelected;

            // Row 0 takes the free height and holds both the list and the loading image, so the
            // image sits on top of the list; rows 1 and 2 size to the separator and the footer.
            Grid bestellijstGrid = new Grid();
            bestellijstGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
            bestellijstGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            bestellijstGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            bestellijstGrid.VerticalOptions = LayoutOptions.FillAndExpand;
            bestellijstGrid.RowSpacing = 0;
            bestellijstGrid.Children.Add(this.listView, 0, 0);
            bestellijstGrid.Children.Add(this.loadingimage, 0, 0);
            bestellijstGrid.Children.Add(seperator, 0, 1);
            bestellijstGrid.Children.Add(footerLayout, 0, 2);

            //Setting Parent to complete contentpage
            layout.Children.Add(App.Current.viewService.CreateNavigation("Artikelen bestellen", Navigation, null, true, true));
            layout.Children.Add(labelentryLayout);
            layout.Children.Add(App.Current.viewService.CreateSeperator(true, 3));
            layout.Children.Add(bestellijstGrid);
            Content = layout;
        }

        private void OnItemSelected(object sender, ItemTappedEventArgs args)
        {
            // Passes the tap and both handlers to TapOrDoubleTapEvent on the utility service.
            App.Current.utilityService.TapOrDoubleTapEvent(args, SingleTapped, DoubleTapped);
        }

        private void SingleTapped(ItemTappedEventArgs args)
        {
            if (args.Item != null)
            {
                // The clipboard and toast calls are posted to the main thread; the item is cast
                // without a type check, so it must be an ArtikelBestellenListRow.
                Device.BeginInvokeOnMainThread(() =>
                {
                    //copy eancode to clipboard
                    CrossClipboard.Current.SetText(((ArtikelBestellenListRow)args.Item).eancode);
                    Plugin.Toast.CrossToastPopUp.Current.ShowToastMessage("Eancode gekopieerd");
                });
            }
        }

        private void DoubleTapped(ItemTappedEventArgs args)
        {
            if (args.Item != null)
            {
                //switch page to editpage
                Device.BeginInvokeOnMainThread(async () =>
                {
                    // The type check guards the cast; this page is popped first, and only then
                    // does the previous page get the code through ScanningComplete.
                    if (args.Item.GetType() == typeof(ArtikelBestellenListRow))
                    {
                        await Navigation.PopAsync(false);
                        artikelBestellenPage.ScanningComplete(((ArtikelBestellenListRow)args.Item).eancode, "Artikel bestellen", false);
                    }
                });
            }
        }

        public async Task DeleteFromList(string eancode)
        {
            // A visible loading image means a send is running; during it the call returns without
            // asking or removing anything.
            if (!loadingimage.IsVisible)
            {
                // If the answer is 'Ok', delete the row from the list
                if (await Xamarin.Forms.Application.Current.MainPage.DisplayAlert("Artikel Bestellen", "Weet je zeker dat je artikel met eancode " + eancode + " niet wilt bestellen?", "Ja", "Nee"))
                {
                    // Removes the first product and the first row with this code; if either has no
                    // match, First throws InvalidOperationException, and with duplicates only one
                    // of each is removed.
                    ArtikelBestellen.Remove(ArtikelBestellen.Where(x => x.Eancode == eancode).First());
                    ArtikelListRow.Remove(ArtikelListRow.First(x => x.eancode == eancode));
                    aantalArtikelen.Text = "Aantal regels: " + ArtikelBestellen.Count.ToString();

                    // An empty list leaves nothing to send, so the button is turned off; nothing
                    // here turns it on again.
                    if (ArtikelBestellen.Count == 0)
                    {
                        communiceerbutton.IsEnabled = false;
                    }
                    else if (ArtikelListRow[0].hasSeperator)
                    {
                        // After a removal the new top row may still have its separator, so it is
                        // cleared to keep the list starting without a divider.
                        ArtikelListRow[0].hasSeperator = false;
                    }
                }
            }
        }

        private void SendDataToServer(object sender, EventArgs e)
        {
            // Disabled at once, so a second tap cannot start a second send.
            communiceerbutton.IsEnabled = false;
            // The connection check and the request run off the UI thread; every change to controls
            // is posted back with BeginInvokeOnMainThread.
            Task.Run(async () =>
            {
                if (DependencyService.Get<IConnectionManager>().IsConnected())
                {
                    var buttons = new List<Button> { communiceerbutton };

                    // Hides the back button and shows the loading image, which also blocks
                    // DeleteFromList and OnBackButtonPressed until the send ends.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        (ViewService.backbutton).IsVisible = false;
                        App.Current.loadingService.EnableDisableButtonsEntries(true, loadingimage, buttons, new List<Entry>() { });
                        App.Current.loadingService.ShowLoading(loadingimage);
                    });

                    try
                    {
                        // Sends the whole product list; any exception from it lands in the catch
                        // below, which only shows an alert.
                        await App.Current.dallatoApiService.SendOrderAdviceArticle(ArtikelBestellen);
                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            Plugin.Toast.CrossToastPopUp.Current.ShowToastMessage("Artikelen zijn besteld.");
                            // Clearing also empties the caller's list, since it is the same
                            // object.
                            ArtikelBestellen.Clear();
                            await Navigation.PopAsync(false);
                        });
                    }
                    catch (Exception)
                    {
                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            await Current.MainPage.DisplayAlert("Error", "Er is iets fout gegaan bij het bestellen van de artikelen", "OK");
                        });
                    }

					// Runs after success and failure alike, undoing the loading state and showing
					// the back button again.
					Device.BeginInvokeOnMainThread(() =>
					{
                        App.Current.loadingService.EnableDisableButtonsEntries(false, loadingimage, buttons, new List<Entry>() { });
                        (ViewService.backbutton).IsVisible = true;
                    });
                }
                else
                {
                    // Without a connection no request is made: the button is enabled again and an
                    // alert is shown.
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        communiceerbutton.IsEnabled = true;
                        await Current.MainPage.DisplayAlert("Error", "U bent niet verbonden met het internet", "OK");
                    });
                }
            });
        }

        //disable all buttons on backbuttonpressed when loading indicator is visible
        protected override bool OnBackButtonPressed()
        {
            // Returning true stops the platform from closing the page; the posted action then
            // shows an alert while the loading image is visible, or pops the page itself.
            Device.BeginInvokeOnMainThread(async () =>
            {
                if (this.loadingimage.IsVisible)
                {
                    await DisplayAlert("Error", "Wacht alstublieft tot de gegevens zijn verzonden.", "OK");
                }
                else
                {
                    base.OnBackButtonPressed();
                    await Navigation.PopAsync(false);
                }
            });

            return true; // return true to NOT close this page on back button
        }
    }
}
