/*
 * A Xamarin.Forms page that lists products bought without an order, one row per eancode with its
 * quantity, and lets the user copy, reopen, edit or delete a row, choose a supplier and send the
 * list to the server. Two collections are kept in step by eancode: ArtikelInkopen holds the
 * products that are sent, and ArtikelListRow holds the rows the ListView shows. SupplierIdentifier
 * is filled in when the supplier page closes and is read when sending. The loading image's
 * visibility also serves as the busy flag: deleting and going back are blocked while it is shown.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using GaltaTia.DataModels;
using GaltaTia.Interfaces;
using GaltaTia.Services;
using GaltaTia.ViewModels;
using Xamarin.Forms;


namespace GaltaTia.Views.Scannen
{
    public class ArtikelenInkopenListPage : ContentPage
    {
        private ListView listView;
        private Image loadingimage;

        private Button communiceerbutton;
        private Button leverancierbutton;
        private Label aantalArtikelen;
        /// <summary>
        /// Previous page; a double tap pops back to it and hands it the tapped eancode through
        /// ScanningComplete.
        /// </summary>
        private ArtikelInkopenPage artikelInkopenPage;
        /// <summary>
        /// The caller's list object itself, not a copy, so removing or clearing items here also
        /// changes the caller's list.
        /// </summary>
        private List<Product> ArtikelInkopen;
        /// <summary>
        /// Rows bound to the ListView; the constructor creates at most one row per eancode.
        /// </summary>
        private ObservableCollection<ArtikelInkopenListRow> ArtikelListRow;

        /// <summary>
        /// Empty until a supplier is chosen, and sent as it stands even when no supplier was
        /// picked.
        /// </summary>
        private string SupplierIdentifier { get; set; }

        public ArtikelenInkopenListPage(List<Product> artikelInkopen, ArtikelInkopenPage prevpage)
        {
            NavigationPage.SetHasNavigationBar(this, false);

            ArtikelListRow = new ObservableCollection<ArtikelInkopenListRow>();
            ArtikelInkopen = artikelInkopen;
            artikelInkopenPage = prevpage;

            StackLayout mainStack = new StackLayout()
            {
                BackgroundColor = Color.White,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Spacing = -0.5,
                Padding = 0
            };

            StackLayout topname = new StackLayout()
            {
                Orientation = StackOrientation.Horizontal,
                Padding = new Thickness(20, 0),
                HeightRequest = 60,
                MinimumHeightRequest = 60
            };

            Label eanLabel = new Label()
            {
                FontSize = 16,
                Margin = new Thickness(4, 0, 0, 0),
                TextColor = Color.Black,
                Text = "Eancode",
                FontAttributes = FontAttributes.Bold,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };

            Label aantalLabel = new Label()
            {
                FontSize = 16,
                Text = "Aantal",
                TextColor = Color.Black,
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Margin = new Thickness(0, 0, 37, 0)
            };

            topname.Children.Add(eanLabel);
            topname.Children.Add(aantalLabel);

            // Duplicate eancodes merge into one row whose aantal is overwritten, not summed:
            // products A×2 then A×5 give one row showing "5".
            foreach (var artikelinkopen in ArtikelInkopen)
            {
                if (ArtikelListRow.FirstOrDefault(a => a.eancode == artikelinkopen.Eancode) != null)
                {
                    ArtikelListRow.FirstOrDefault(a => a.eancode == artikelinkopen.Eancode).aantal = artikelinkopen.NewStockQuantity.ToString();
                }
                else
                {
                    // Only the very first product's row gets no separator, so the top row does not
                    // draw a line under the header.
                    if (artikelinkopen.Equals(ArtikelInkopen.First()))
                    {
                        ArtikelListRow.Add(new ArtikelInkopenListRow()
                        {
                            eancode = artikelinkopen.Eancode,
                            aantal = artikelinkopen.NewStockQuantity.ToString(),
                            hasSeperator = false
                        });
                    }
                    else
                    {
                        ArtikelListRow.Add(new ArtikelInkopenListRow()
                        {
                            eancode = artikelinkopen.Eancode,
                            aantal = artikelinkopen.NewStockQuantity.ToString(),
                            hasSeperator = true
                        });
                    }
                }
            }

            communiceerbutton = App.Current.viewService.CreateDefaultButton("Communiceren");
            communiceerbutton.Clicked += SendDataToServer;

            leverancierbutton = App.Current.viewService.CreateDefaultButton("Leverancier");
            leverancierbutton.Clicked += SelectSupplier;

            BoxView seperatorbottom = App.Current.viewService.CreateSeperator(false, 3);

            // Counts products, not rows, so in the duplicate example above it shows 2 while the
            // list has one row.
            aantalArtikelen = new Label()
            {
                Text = "Aantal regels: " + ArtikelInkopen.Count,
                Margin = new Thickness(0, 10),
                FontSize = 16,
                TextColor = Color.Black,
                VerticalTextAlignment = TextAlignment.Center,
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.CenterAndExpand
            };

            StackLayout bottombuttonstack = new StackLayout()
            {
                Padding = new Thickness(20, 0, 20, 20),
                VerticalOptions = LayoutOptions.End,
                Spacing = 0
            };

            bottombuttonstack.Children.Add(aantalArtikelen);
            bottombuttonstack.Children.Add(leverancierbutton);
            bottombuttonstack.Children.Add(communiceerbutton);

            // Hidden at first; DeleteFromList and OnBackButtonPressed read its visibility to tell
            // whether a send is in progress.
            loadingimage = new Image
            {
                Source = "loading.png",
                WidthRequest = 40,
                HeightRequest = 40,
                Margin = new Thickness(10),
                IsVisible = false,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand
            };

            listView = new ListView
            {
                RowHeight = 60,
                ItemTemplate = new DataTemplate(typeof(ArtikelenInkopenListCell)),
                SelectionMode = ListViewSelectionMode.None,
                ItemsSource = ArtikelListRow,
                SeparatorVisibility = SeparatorVisibility.None,
                VerticalOptions = LayoutOptions.FillAndExpand
            };
            listView.ItemTapped += OnItemSelected;

            // The star-sized row 0 takes the remaining height for the list, and the two auto rows
            // hold the separator and the buttons.
            Grid datagrid = new Grid()
            {
                RowDefinitions = {
                    new RowDefinition {Height = GridLength.Star},
                    new RowDefinition {Height = GridLength.Auto},
                    new RowDefinition {Height = GridLength.Auto}
                },
                VerticalOptions = LayoutOptions.FillAndExpand,
                RowSpacing = 0
            };

            datagrid.Children.Add(listView, 0, 0);
            // Added after the list in the same cell, so the spinner is drawn on top of the rows.
            datagrid.Children.Add(loadingimage, 0, 0);
            datagrid.Children.Add(seperatorbottom, 0, 1);
            datagrid.Children.Add(bottombuttonstack, 0, 2);


            mainStack.Children.Add(App.Current.viewService.CreateNavigation("Inkopen zonder order", Navigation));
            mainStack.Children.Add(topname);
            mainStack.Children.Add(App.Current.viewService.CreateSeperator());
            mainStack.Children.Add(datagrid);

            Content = mainStack;
        }

        private void OnItemSelected(object sender, ItemTappedEventArgs args)
        {
            // The utility service decides whether this tap is a single or a double tap and calls
            // the matching handler.
            App.Current.utilityService.TapOrDoubleTapEvent(args, SingleTapped, DoubleTapped);
        }

        private void SingleTapped(ItemTappedEventArgs args)
        {
            if (args.Item != null)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    // A single tap copies the row's eancode to the clipboard and confirms with a
                    // toast.
                    Plugin.Clipboard.CrossClipboard.Current.SetText(((ArtikelInkopenListRow)args.Item).eancode);
                    Plugin.Toast.CrossToastPopUp.Current.ShowToastMessage("Eancode gekopieerd");
                });
            }
        }

        private void DoubleTapped(ItemTappedEventArgs args)
        {
            if (args.Item != null)
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    // Guards the cast below; items of any other type are ignored.
                    if (args.Item.GetType() == typeof(ArtikelInkopenListRow))
                    {
                        // This page is popped first, then the previous page handles the eancode as
                        // if it had been scanned again.
                        await Navigation.PopAsync(false);
                        artikelInkopenPage.ScanningComplete(((ArtikelInkopenListRow)args.Item).eancode, "Inkopen zonder order", false);
                    }
                });
            }
        }

        /// <summary>
        /// Returns false without asking while a send is busy; otherwise it returns the user's
        /// answer to the confirmation.
        /// </summary>
        public async Task<bool> DeleteFromList(string eancode)
        {
            if (!loadingimage.IsVisible)
            {
                var result = await Application.Current.MainPage.DisplayAlert("Let op", "Weet je zeker dat je artikel met eancode: " + eancode + " niet wilt inkopen?", "Ja", "Nee");

                if (result)
                {
                    // Only the first matching product and row are removed; First throws
                    // InvalidOperationException when no product or row has this eancode.
                    ArtikelInkopen.Remove(ArtikelInkopen.Where(x => x.Eancode == eancode).First());
                    ArtikelListRow.Remove(ArtikelListRow.Where(x => x.eancode == eancode).First());
                    listView.ItemsSource = ArtikelListRow;
                    aantalArtikelen.Text = "Aantal regels: " + ArtikelInkopen.Count;

                    // An empty list disables both buttons; otherwise the row that is now first
                    // loses its separator.
                    if (ArtikelInkopen.Count == 0)
                    {
                        communiceerbutton.IsEnabled = false;
                        leverancierbutton.IsEnabled = false;
                    }
                    else if (ArtikelListRow[0].hasSeperator)
                    {
                        ArtikelListRow[0].hasSeperator = false;
                    }
                    // Pops the page on top of the main page's navigation stack, and this call is
                    // not awaited.
                    App.Current.MainPage.Navigation.PopAsync(false);
                }
                return result;
            }
            return false;
        }

        public async Task EditListPage(string eancode)
        {
            // Nothing happens when no row has this eancode.
            var eancodepage = ArtikelListRow.Where(e => e.eancode == eancode).FirstOrDefault();
            if (eancodepage != null)
            {
                await Navigation.PushAsync(new ArtikelenInkopenListEditPage(eancodepage), false);
            }
        }

        /// <summary>
        /// The amount is parsed with the invariant culture, so "2.5" means two and a half; zero or
        /// a negative amount becomes a delete, and the result of that delete is returned.
        /// </summary>
        public async Task<bool> EditList(string eancode, string amount)
        {
            if (Decimal.Parse(amount, System.Globalization.CultureInfo.InvariantCulture) <= 0)
            {
                return await DeleteFromList(eancode);
            }

            // Both lookups must find a match, because a null result throws NullReferenceException
            // on the assignments below.
            var listrow = ArtikelListRow.Where(e => e.eancode == eancode).FirstOrDefault();
            var inkoop = ArtikelInkopen.Where(e => e.Eancode == eancode).FirstOrDefault();

            // The row keeps the text as typed, for example "2.50", while the product gets the
            // parsed decimal 2.50.
            listrow.aantal = amount;
            inkoop.NewStockQuantity = Decimal.Parse(amount, System.Globalization.CultureInfo.InvariantCulture);
            aantalArtikelen.Text = "Aantal regels: " + ArtikelInkopen.Count;

            // Clearing and resetting ItemsSource makes the ListView rebuild its cells, so the
            // changed aantal is shown.
            listView.ItemsSource = null;
            listView.ItemsSource = ArtikelListRow;
            // Keeps the first row without a separator, as the constructor set it up.
            if (ArtikelListRow.Count == 0)
            {
                communiceerbutton.IsEnabled = false;
            }
            else if (ArtikelListRow[0].hasSeperator)
            {
                ArtikelListRow[0].hasSeperator = false;
            }

            return true;
        }

        private void SelectSupplier(object sender, EventArgs e)
        {
            // The supplier page gets the current rows and starts with an empty supplier id and
            // name.
            ContentPage communicerenleverancierpage = new CommunicerenLeverancierPage(ArtikelListRow)
            {
                SupplierIdentifier = String.Empty,
                SupplierName = String.Empty
            };
            // The choice is read back when the supplier page disappears instead of being awaited.
            communicerenleverancierpage.Disappearing += DoIt;

            Device.BeginInvokeOnMainThread(async () =>
            {
                await Navigation.PushAsync(communicerenleverancierpage, false);
            });
        }

        private void DoIt(object sender, EventArgs eventArgs)
        {
             // A null or empty identifier from the supplier page clears the stored supplier; the
             // last time the page disappears decides the value.
             if (string.IsNullOrEmpty(((CommunicerenLeverancierPage)sender).SupplierIdentifier))
             {
                 SupplierIdentifier = string.Empty;
                 return;
             }

             SupplierIdentifier = ((CommunicerenLeverancierPage)sender).SupplierIdentifier;
        }

        /// <summary>
        /// Does the connectivity check and the upload on a background task; every UI change is
        /// posted back to the main thread.
        /// </summary>
        private void SendDataToServer(object sender, EventArgs e)
        {
            // Disabled at once, so a second tap cannot start a second send.
            communiceerbutton.IsEnabled = false;
            Task.Run(async () =>
            {
                if (DependencyService.Get<IConnectionManager>().IsConnected())
                {
                    // Both buttons go to the loading service so they are disabled during the send
                    // and handled again afterwards.
                    List<Button> buttons = new List<Button>() { communiceerbutton, leverancierbutton };

                    Device.BeginInvokeOnMainThread(() =>
                    {
                        // Hides the shared back button so the user cannot leave the page during
                        // the upload.
                        ViewService.backbutton.IsVisible = false;

                        App.Current.loadingService.EnableDisableButtonsEntries(true, loadingimage, buttons, new List<Entry>());
                        App.Current.loadingService.ShowLoading(loadingimage);
                    });

                    try
                    {
                        // On success the product list is cleared, which also empties the caller's
                        // list, and this page is popped.
                        await App.Current.dallatoApiService.SendOrderDeliveryArticle(ArtikelInkopen, SupplierIdentifier);

                        ArtikelInkopen.Clear();
                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            Plugin.Toast.CrossToastPopUp.Current.ShowToastMessage("Artikel is ingekocht, voorraad is aangepast.");
                            await Navigation.PopAsync(false);
                        });
                    }
                    catch (Exception)
                    {
                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            await Application.Current.MainPage.DisplayAlert("Error", "Er is iets fout gegaan bij het inkopen van de artikelen", "OK");
                        });
                    }

                    // Runs after both success and failure, mirrors the loading call made before
                    // the send, and shows the back button again.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        App.Current.loadingService.EnableDisableButtonsEntries(false, loadingimage, buttons, new List<Entry>());
                        ViewService.backbutton.IsVisible = true;
                    });
                }
                else
                {
                    // Offline, nothing is sent; the send button that was disabled on tap is
                    // enabled again and an alert explains why.
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        communiceerbutton.IsEnabled = true;
                        await Application.Current.MainPage.DisplayAlert("Error", "U bent niet verbonden met het internet", "OK");
                    });
                }
            });
        }

        /// <summary>
        /// Always returns true, so the platform does not navigate back by itself; the page either
        /// shows a wait alert while loading or pops itself.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                if (loadingimage.IsVisible)
                {
                    await DisplayAlert("Error", "Wacht alstublieft tot de gegevens zijn verzonden.", "OK");
                }
                else
                {
                    base.OnBackButtonPressed();
                    await Navigation.PopAsync(false);
                }
            });

            return true;
        }
    }
}
