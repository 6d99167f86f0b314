/*
 * Lets the user pick a warehouse (a Shop) and then opens the order list for it. The constructor
 * queues work on the main thread that builds the layout first, then loads the user's shops and
 * fetches each shop's "Pickbaar" orders to count them, giving the radio list one shop/count pair
 * per shop. Tapping a list item stores that shop in _selectedMagazijn, and the "Volgende" button
 * passes it to the next page. A failure anywhere in loading shows a toast and pops the page.
 */
using System;
using System.Collections.Generic;
using Plugin.Toast;
using GaltaTia.CustomControls.RadioButton;
using GaltaTia.DataModels;
using GaltaTia.Services;
using Xamarin.Forms;

namespace GaltaTia.Views.Scannen
{
    public class ArtikelRapenPage : ContentPage
    {
        StackLayout _layout;
        StackLayout _artikelRapenPageLayout;
        ScrollView _scroll;
        StackLayout _buttonLayout;
        Button _nextBtn;
        List<Shop> _shops = new List<Shop>();
        /// <summary>
        /// Set only by SelectedMagezijnChangedEvend and null until an item is tapped, which the
        /// next button checks before navigating.
        /// </summary>
        Shop _selectedMagazijn;
        ScRadioButton _radioBtnListView;
        DallatoApiService _dallatoApiService;

        public ArtikelRapenPage()
        {
            _dallatoApiService = App.Current.dallatoApiService;
            NavigationPage.SetHasNavigationBar(this, false);
            Device.BeginInvokeOnMainThread(async () =>
            {
                try
                {
                    User user = App.Current.databaseService.GetUser();
                    // The layout is built before any network call, so the list already exists in
                    // its refreshing state (BeginRefresh in FillPageLayout) when ItemsSource and
                    // EndRefresh are set on it below.
                    FillPageLayout();

                    _shops = await _dallatoApiService.GetUserDefinition(user.APIUsername);
                    List<Tuple<Shop, string>> shopAndOrdersTupleList = new List<Tuple<Shop, string>>();

                    // Each shop's orders are fetched one after another and only counted, so the
                    // list appears once every request has finished; e.g. three shops with 4, 0 and
                    // 12 pickable orders give the pairs (shop, "4"), (shop, "0") and (shop, "12").
                    foreach (Shop shop in _shops)
                    {
                        List<CustomerOrder> orders = await _dallatoApiService.GetCustomersOrder(shop.ShopCode, "Pickbaar", false);
                        shopAndOrdersTupleList.Add(Tuple.Create(shop, orders.Count.ToString()));
                    }

                    _radioBtnListView.ItemsSource = shopAndOrdersTupleList;
                    _radioBtnListView.EndRefresh();
                }
                catch (Exception ex)
                {
                    // Any exception from the user lookup, the shop list or an order count ends up
                    // here, so the list is never filled and the page is popped instead.
                    CrossToastPopUp.Current.ShowToastMessage(ex.Message);
                    BackButtonPressed();
                }

            });
        }

        private void SelectedMagezijnChangedEvend(object sender, EventArgs e)
        {
            // The cast requires ScRadioButton to raise SelectedChanged with ItemTappedEventArgs;
            // any other EventArgs type would throw InvalidCastException.
            ItemTappedEventArgs eventArgs = (ItemTappedEventArgs)e;

            if (eventArgs.Item == null) // Als er een bestaande waarde word weggehaald is het item null
            {
                return;
            }

            // The tapped item's Magazijn holds the shop that the next button hands on.
            ScRadioButtonModel model = (ScRadioButtonModel)eventArgs.Item;

            _selectedMagazijn = model.Magazijn;
        }

        /// <summary>
        /// Being async void, it returns before the pop completes, so the non-async back override
        /// and the navigation header callback can call it directly.
        /// </summary>
        private async void BackButtonPressed()
        {
            await Navigation.PopAsync(false);
        }

        /// <summary>
        /// Returning true marks the hardware back press as handled, so the page leaves only through
        /// the unanimated pop in BackButtonPressed.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            BackButtonPressed();

            return true;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
        }

        private void FillPageLayout()
        {
            _layout = new StackLayout()
            {
                BackgroundColor = Color.White,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Spacing = -0.5,
                Padding = 0,
            };

            // The header's back action is the same BackButtonPressed used for the hardware back
            // key, so both paths pop without animation.
            _layout.Children.Add(App.Current.viewService.CreateNavigation("Artikel rapen", Navigation, BackButtonPressed));

            var titleLabel = new Label()
            {
                Text = "1. Kies een magazijn",
                FontAttributes = FontAttributes.Bold,
                Margin = new Thickness(20, 20, 0, 0),
                TextColor = Color.Black
            };

            var orderEntryLayout = new FlexLayout()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Direction = FlexDirection.Row,
                Padding = new Thickness(20, 0, 20, 0),
                Children =
                {
                    new Label
                    {
                        Text = " Orders",
                        FontAttributes = FontAttributes.Bold,
                        TextColor = Color.Black
                    }
                }
            };

            _nextBtn = App.Current.viewService.CreateDefaultButton("Volgende");

            _nextBtn.Clicked += (sender, e) =>
            {
                if (_selectedMagazijn != null)
                {
                    // The selected Shop is the only value passed to the order list page; PushAsync
                    // is not awaited, so the handler returns at once.
                    Navigation.PushAsync(new Views.Scannen.ArtikelRapen.ArtikelRapenListOrders(_selectedMagazijn));
                }
                else
                {
                    CrossToastPopUp.Current.ShowToastMessage("Selecteer magazijn");
                }
            };

            _buttonLayout = new StackLayout()
            {
                VerticalOptions = LayoutOptions.End,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Padding = new Thickness(20, 0, 20, 20),
                Children =
                {
                    _nextBtn
                }
            };

            _radioBtnListView = new ScRadioButton();
            // Paired with EndRefresh in the constructor after the shop/count pairs are assigned;
            // on the failure path the page is popped without ending the refresh.
            _radioBtnListView.BeginRefresh();
            _radioBtnListView.SelectedChanged += SelectedMagezijnChangedEvend;

            _artikelRapenPageLayout = new StackLayout()
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children =
                {
                    titleLabel,
                    orderEntryLayout,
                    _radioBtnListView
                }
            };

            _scroll = new ScrollView()
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                Content = _artikelRapenPageLayout
            };

            // The scroll view is added before the button layout, so the button stays below the
            // scrolling area rather than scrolling with the list.
            _layout.Children.Add(_scroll);

            _layout.Children.Add(_buttonLayout);

            Content = _layout;
        }
    }
}
