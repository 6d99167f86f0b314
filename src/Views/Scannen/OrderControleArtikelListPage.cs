/*
 * Lists the lines of an order being checked, with ordered and delivered counts and rows coloured
 * red where they differ, and sends the result to the server. The page works with the
 * OrderControleArtikelPage it was opened from. A double tap returns to that page with the tapped
 * row loaded into its tableRow, and DeleteFromList resets a line's count and clears that page's
 * row binding. Sending runs off the UI thread and checks the connection. It locks the button and
 * back button while an action sheet and the API call run, then leaves both pages and cleans up an
 * OrderControlePage if one is now on top. Back navigation is refused while a send is shown as
 * running.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using GaltaTia.DataModels;
using GaltaTia.Interfaces;
using GaltaTia.Services;
using GaltaTia.ViewModels;
using Xamarin.Forms;

namespace GaltaTia.Views.Scannen
{
    public class OrderControleArtikelListPage : ContentPage
    {
        private ListView listView;
        private Image loadingimage;
        private Button communiceerbutton;
        private Order order;
        private OrderControleArtikelPage ordercontroleartikelPage;

        public OrderControleArtikelListPage(Order o, OrderControleArtikelPage prevpage)
        {
            NavigationPage.SetHasNavigationBar(this, false);
            order = o;
            ordercontroleartikelPage = prevpage;

            var mainLayout = new StackLayout
            {
                BackgroundColor = Color.White,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Spacing = -0.5,
                Padding = 0,
            };

            var headerLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Padding = new Thickness(20, 0),
                HeightRequest = 60,
                MinimumHeightRequest = 60,
                Spacing = 0,
            };

            var eancodeLabel = App.Current.viewService.CreateDefaultLabel("Eancode");
            eancodeLabel.VerticalOptions = LayoutOptions.CenterAndExpand;

            var besteldLabel = App.Current.viewService.CreateDefaultLabel("Besteld");
            besteldLabel.WidthRequest = 65;
            besteldLabel.VerticalOptions = LayoutOptions.CenterAndExpand;
            besteldLabel.HorizontalOptions = LayoutOptions.End;
            besteldLabel.HorizontalTextAlignment = TextAlignment.End;
            besteldLabel.Margin = 0;

            var geleverdLabel = App.Current.viewService.CreateDefaultLabel("Geleverd");
            geleverdLabel.WidthRequest = 70;
            geleverdLabel.VerticalOptions = LayoutOptions.CenterAndExpand;
            geleverdLabel.HorizontalOptions = LayoutOptions.End;
            geleverdLabel.HorizontalTextAlignment = TextAlignment.End;
            geleverdLabel.Margin = new Thickness(0,0,30,0);

            headerLayout.Children.Add(eancodeLabel);
            headerLayout.Children.Add(besteldLabel);
            headerLayout.Children.Add(geleverdLabel);

            // The colour compares parsed decimals, not strings, so Ordered "5" and Delivered "5.0"
            // are equal and stay Default, while "5" against "3" gives Red. Both strings must use a
            // dot decimal separator.
            foreach (OrderControleListRow o2 in order.Lines)
            {
                o2.DefaultColor = decimal.Parse(o2.Ordered, CultureInfo.InvariantCulture) == decimal.Parse(o2.Delivered, CultureInfo.InvariantCulture) ? Color.Default : Color.Red;
                o2.HasSeperator = true;
                // Only the first line loses its separator, so the list does not open with a
                // dividing line under the header.
                if (o2.Equals(order.Lines.First()))
                {
                    o2.HasSeperator = false;
                }
            }

            communiceerbutton = App.Current.viewService.CreateDefaultButton("Communiceren");
            communiceerbutton.Clicked += SendDataToServer;

            var instructionLayout = new StackLayout
            {
                Padding = new Thickness(20),
                VerticalOptions = LayoutOptions.End,
                Spacing = 0,
            };

            instructionLayout.Children.Add(communiceerbutton);

            // The image shares grid cell 0,0 with the list, so it overlays it. Its visibility also
            // serves as the "send in progress" flag read by OnBackButtonPressed.
            loadingimage = new Image {Source = "loading.png", WidthRequest = 40, HeightRequest = 40, Margin = 10, IsVisible = false};
            loadingimage.HorizontalOptions = LayoutOptions.CenterAndExpand;
            loadingimage.VerticalOptions = LayoutOptions.CenterAndExpand;
            listView = new ListView {RowHeight = 60};
            listView.ItemTemplate = new DataTemplate(typeof(OrderControleListCell));
            listView.SelectionMode = ListViewSelectionMode.None;
            listView.ItemsSource = order.Lines;
            listView.SeparatorVisibility = SeparatorVisibility.None;
            listView.VerticalOptions = LayoutOptions.FillAndExpand;
            listView.ItemTapped += OnItemSelected;

            Grid listgrid = new Grid();
            // Row 0 takes all remaining height for the list; rows 1 and 2 size to the separator
            // and the button area below it.
            listgrid.RowDefinitions.Add(new RowDefinition {Height = GridLength.Star});
            listgrid.RowDefinitions.Add(new RowDefinition {Height = GridLength.Auto});
            listgrid.RowDefinitions.Add(new RowDefinition {Height = GridLength.Auto});
            listgrid.VerticalOptions = LayoutOptions.FillAndExpand;

            listgrid.RowSpacing = 0;

            listgrid.Children.Add(listView, 0, 0);
            listgrid.Children.Add(loadingimage, 0, 0);
            listgrid.Children.Add(App.Current.viewService.CreateSeperator(false), 0, 1);
            listgrid.Children.Add(instructionLayout, 0, 2);

            mainLayout.Children.Add(App.Current.viewService.CreateNavigation("Order controle", Navigation));
            mainLayout.Children.Add(headerLayout);
            mainLayout.Children.Add(App.Current.viewService.CreateSeperator(true));
            mainLayout.Children.Add(listgrid);

            Content = mainLayout;
        }

        private void SendDataToServer(object sender, EventArgs e)
        {
            // Only the connection check runs on the pool thread; every view change is marshalled
            // back through Device to the main thread.
            Task.Run(async () =>
            {
                if (DependencyService.Get<IConnectionManager>().IsConnected())
                {
                    var buttons = new List<Button> { communiceerbutton };

                    Device.BeginInvokeOnMainThread(() =>
                    {
                        // Hiding the shared back button and disabling the send button keeps the
                        // user from leaving the page or starting a second send while one is
                        // running.
                        ViewService.backbutton.IsVisible = false;
                        App.Current.loadingService.EnableDisableButtonsEntries(true, loadingimage, buttons, new List<Entry>());
                        App.Current.loadingService.ShowLoading(loadingimage);
                    });

                    // Awaited, so the buttons are restored below only once the choice and the send
                    // have ended.
                    await Device.InvokeOnMainThreadAsync(async () =>
                    {
                        try
                        {
                            var result = await Application.Current.MainPage.DisplayActionSheet("Wil u dit order gedeeltelijk of volledig verwerken?","Annuleeren", null,"Volledig","Gedeeltelijk");
                            // Cancel, or a dismissed sheet, stops before anything is sent. Any
                            // other answer sends, and only "Volledig" marks the order as fully
                            // processed.
                            if (result == "Annuleeren" || result == null)
                            {
                                return;
                            }
                            await App.Current.dallatoApiService.SendOrderControlArticles(order, result == "Volledig");
                            Plugin.Toast.CrossToastPopUp.Current.ShowToastMessage("Order controle is verwerkt.");
                            // On success, the page directly below this one is removed and this
                            // page is popped. With a stack ending in OrderControlePage,
                            // OrderControleArtikelPage and this page, OrderControlePage ends up on
                            // top and is then cleaned up.
                            Application.Current.MainPage.Navigation.RemovePage(Application.Current.MainPage.Navigation.NavigationStack[Application.Current.MainPage.Navigation.NavigationStack.Count - 2]);
                            await Application.Current.MainPage.Navigation.PopAsync(false);
                            if (Application.Current.MainPage.Navigation.NavigationStack[Application.Current.MainPage.Navigation.NavigationStack.Count - 1].GetType() == typeof(OrderControlePage))
                            {
                                ((OrderControlePage)Application.Current.MainPage.Navigation.NavigationStack[Application.Current.MainPage.Navigation.NavigationStack.Count - 1]).CleanUpPage();
                            }
                        }
                        catch (Exception)
                        {
                            await Application.Current.MainPage.DisplayAlert("Error", "Er is iets fout gegaan bij het communiceren van de order controle","OK");
                        }
                    });

                    // Because the block above is awaited and ends in every case, the button and
                    // back button are restored after a cancel, a success and a failure alike.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        App.Current.loadingService.EnableDisableButtonsEntries(false, loadingimage, buttons, new List<Entry>());
                        ViewService.backbutton.IsVisible = true;
                    });
                }
                else
                {
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        await Application.Current.MainPage.DisplayAlert("Error", "U bent niet verbonden met het internet","OK");
                    });
                }
            });
        }

        private void OnItemSelected(object sender, ItemTappedEventArgs args)
        {
            // The utility service tells a single tap from a double tap and calls back one of the
            // two handlers below with the same args.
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
                    Plugin.Clipboard.CrossClipboard.Current.SetText(((OrderControleListRow) args.Item).Eancode);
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
                    // The exact-type check guards the cast below. The row is bound to the article
                    // page only after that page is back on top, with automatic increment switched
                    // off first.
                    if (args.Item.GetType() == typeof(OrderControleListRow))
                    {
                        await Navigation.PopAsync(false);
                        ordercontroleartikelPage.automatischOphogenSwitch.IsToggled = false;
                        ordercontroleartikelPage.tableRow.BindingContext = (OrderControleListRow)args.Item;

                        ordercontroleartikelPage.ToggleSwitch(false);
                    }
                });
            }
        }

        /// <summary>
        /// Asks for confirmation and then resets the delivered count of the line with this eancode.
        /// First throws if no line has that eancode. The article page's current row is kept in
        /// savedrow before its binding is cleared.
        /// </summary>
        public async Task DeleteFromList(string eancode)
        {
            if (await Application.Current.MainPage.DisplayAlert("Order controle", "Aantal geteld van artikel met eancode " + eancode+" resetten?", "Ja", "Nee"))
            {
                OrderControleListRow articleToReset = order.Lines.Where(x => x.Eancode == eancode).First();
                ordercontroleartikelPage.savedrow = (OrderControleListRow)ordercontroleartikelPage.tableRow.BindingContext;
                ordercontroleartikelPage.tableRow.BindingContext = null;

                // A line with nothing ordered is removed outright. Otherwise Delivered goes back
                // to "0.0", and the recomputed colour is Red whenever the ordered amount is
                // non-zero; for example, Ordered "3" against "0.0" gives Red.
                if (decimal.Parse(articleToReset.Ordered, CultureInfo.InvariantCulture) == 0)
                {
                    order.Lines.Remove(articleToReset);
                }
                else
                {
                    articleToReset.Delivered = "0.0";
                    articleToReset.DefaultColor = decimal.Parse(articleToReset.Ordered, CultureInfo.InvariantCulture) == decimal.Parse(articleToReset.Delivered, CultureInfo.InvariantCulture) ? Color.Default : Color.Red;
                }
            }
        }

        /// <summary>
        /// Always returns true, so the platform's own back handling never runs and navigation
        /// happens only in the queued block. The result of base.OnBackButtonPressed is ignored, and
        /// the pop is refused with an alert while the loading image is visible.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                if (loadingimage.IsVisible)
                {
                    await DisplayAlert("Error", "Wacht alstublieft tot de gegevens zijn verzonden.", "OK");
                }else
                {
                    base.OnBackButtonPressed();
                    await Navigation.PopAsync(false);
                }
            });

            return true;
        }
    }
}
