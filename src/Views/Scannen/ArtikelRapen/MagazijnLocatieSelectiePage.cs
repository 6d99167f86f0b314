/*
 * Lets the user choose a warehouse location from which to pick the given customer orders, lock it,
 * and move on to the scan page. Each time the page appears, it rebuilds its whole layout, asks the
 * API service for the locations of the orders' identifiers, and fills a radio-button list with one
 * row per returned key and value. Tapping a row stores its value in _selectedLocation, which the
 * "Volgende" button reads before locking that location and pushing ArtikelRapenScanPage. The list
 * can also raise an unlock request, which releases a location, reloads the rows and replaces
 * _ordersList with a re-fetched order set.
 */
using Plugin.Toast;
using GaltaTia.CustomControls.GenericRadioButton;
using GaltaTia.DataModels;
using GaltaTia.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

namespace GaltaTia.Views.Scannen.ArtikelRapen
{
    class MagazijnLocatieSelectiePage : ContentPage
    {
        List<Shop> _shops = new List<Shop>();
        StackLayout _layout,_artikelRapenPageLayout;
        ScrollView _scroll;
        StackLayout _buttonLayout;
        Button _nextBtn;
        /// <summary>
        /// Null means no row is chosen; the value "-" is passed on to the scan page without being
        /// locked.
        /// </summary>
        string _selectedLocation;
        GenericRadioButton _radioBtnListView;

        DallatoApiService _dallatoApiService = App.Current.dallatoApiService;
        Shop _selectedShop;

        /// <summary>
        /// The identifiers of these orders go into every API call; an unlock replaces the whole
        /// list.
        /// </summary>
        List<CustomerOrder> _ordersList;
        public MagazijnLocatieSelectiePage(Shop shop, List<CustomerOrder> list)
        {
            _ordersList = list;
            _selectedShop = shop;
            // The page draws its own header through viewService.CreateNavigation, so the standard
            // bar is hidden.
            NavigationPage.SetHasNavigationBar(this, false);
        }

        private async void BackButtonPressed()
        {
            await Navigation.PopAsync(false);
        }
        /// <summary>
        /// Returning true stops the default back handling; BackButtonPressed pops without animation
        /// instead, as a fire-and-forget async void.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            BackButtonPressed();
            return true;
        }
        protected override void OnAppearing()
        {
            // Queues the load on the main thread, so OnAppearing returns at once while the list
            // shows its refreshing state.
            Device.BeginInvokeOnMainThread(async () =>
            {
                try
                {
                    var user = App.Current.databaseService.GetUser();
                    // The layout is built before the API calls so that _radioBtnListView exists to
                    // receive ItemsSource; rebuilding it on every appearance also clears any
                    // earlier selection.
                    FillPageLayout();
                    _shops = await _dallatoApiService.GetUserDefinition(user.APIUsername);
                    var shopAndOrdersTupleList = new List<Tuple<string, string>>();
                    // Each key and value of the returned dictionary becomes one tuple, and so one
                    // row.
                    var listOrders = await _dallatoApiService.GetAllOrderLocations(_selectedShop.ShopCode, _ordersList.Select(x => x.Identifier).ToList());
                    foreach (var shop in listOrders.Keys)
                    {
                        shopAndOrdersTupleList.Add(Tuple.Create(shop, listOrders[shop]));
                    }
                    // The comparison ignores case, so a value "Locked" lowers to "locked" and
                    // counts; only when no value matches either word does the toast show and the
                    // stack pop to root.
                    if (!listOrders.Any(x => x.Value.ToLower() == "pickbaar" || x.Value.ToLower() == "locked"))
                    {
                        CrossToastPopUp.Current.ShowToastMessage("Alles is al geraapt");
                        await Navigation.PopToRootAsync();
                    }
                    _radioBtnListView.ItemsSource = shopAndOrdersTupleList;
                    _radioBtnListView.EndRefresh();
                }
                catch (Exception e)
                {
                    // Any failure while loading shows its message and leaves the page.
                    CrossToastPopUp.Current.ShowToastMessage(e.Message);
                    BackButtonPressed();
                }

            });
            base.OnAppearing();
        }
        private void SelectedMagezijnChangedEvend(object sender, EventArgs e)
        {
            // A tap without an item is ignored; the casts expect ItemTappedEventArgs carrying a
            // GenericRadioButtonModel.
            if (((ItemTappedEventArgs)e).Item == null) return;
            GenericRadioButtonModel model = (GenericRadioButtonModel)((ItemTappedEventArgs)e).Item;
            _selectedLocation = model.Object;
        }
        /// <summary>
        /// Handles the list's unlock request for one location, sending every current order
        /// identifier with it.
        /// </summary>
        private void UnlockLocation(object sender, string location)
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                // The refreshing state covers the whole call; EndRefresh below runs after both
                // success and failure.
                _radioBtnListView.BeginRefresh();

                try
                {
                    await _dallatoApiService.UnlockLocation(_selectedShop.ShopCode, location, _ordersList.Select(x => x.Identifier).ToList());
                    var listOrders = await _dallatoApiService.GetAllOrderLocations(_selectedShop.ShopCode, _ordersList.Select(x => x.Identifier).ToList());
                    var shopAndOrdersTupleList = listOrders.Keys.Select(shop => Tuple.Create(shop, listOrders[shop])).ToList();
                    // The orders are fetched again with "Pickbaar", the unlocked location and
                    // false, and the result becomes the set that later locks and the scan page
                    // use.
                    _ordersList = await _dallatoApiService.GetCustomersOrder(_ordersList.Select(x => x.Identifier), _selectedShop.ShopCode, "Pickbaar", location, false);
                    _radioBtnListView.ItemsSource = shopAndOrdersTupleList;
                    // The rows were just replaced, so any earlier choice is dropped.
                    _selectedLocation = null;
                    CrossToastPopUp.Current.ShowToastMessage("Locatie is unlocked");
                }
                catch (Exception exp)
                {
                    // A failed unlock leaves the list as it was and shows why.
                    CrossToastPopUp.Current.ShowToastMessage(exp.Message);
                }
                _radioBtnListView.EndRefresh();
            });

        }
        private void FillPageLayout()
        {
            _layout = new StackLayout()
            {
                BackgroundColor = Color.White,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Spacing = -0.5,
                Padding = 0
            };

            // The header's back action goes the same way as the hardware back button.
            _layout.Children.Add(App.Current.viewService.CreateNavigation("Artikel rapen", Navigation, async () => { BackButtonPressed();  }));
            var scanCode = new Label()
            {
                Text = "Kies een magazijnlocatie",
                FontAttributes = FontAttributes.Bold,
                Margin = new Thickness(20, 20, 0, 0),
                TextColor = Color.Black
            };

            var tabBar = new FlexLayout()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Direction = FlexDirection.Row,
                Padding = new Thickness(20, 0),
                Children =
                {
                    new Label()
                    {
                        Text = " Status",
                        FontAttributes = FontAttributes.Bold,
                        TextColor = Color.Black
                    },
                }
            };
            _nextBtn = App.Current.viewService.CreateDefaultButton("Volgende");

            _nextBtn.Clicked += (object sender, EventArgs e) =>
            {
                // The selection stays null until the user taps a location in the list shown, and
                // "Volgende" does nothing else until then.
                if (_selectedLocation == null)
                {
                    CrossToastPopUp.Current.ShowToastMessage("Kon locatie niet niet reserveren voor rapen");
                    return;
                }
                Device.BeginInvokeOnMainThread(async () =>
                {
                    try
                    {
                        // For "-" no lock is requested, but navigation still happens with "-" as
                        // the location.
                        if (_selectedLocation != "-")
                        {
                            await _dallatoApiService.LockLocation(_selectedShop.ShopCode, _selectedLocation, _ordersList.Select(x => x.Identifier).ToList());
                        }

                        // ToList gives the scan page its own copy of the order list.
                        await Navigation.PushAsync(new ArtikelRapenScanPage(_selectedShop, _ordersList.ToList(), _selectedLocation));
                    }
                    catch (Exception exp)
                    {
                        // A failed lock or push shows its message and leaves the page.
                        CrossToastPopUp.Current.ShowToastMessage(exp.Message);
                        BackButtonPressed();
                    }
                });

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
            _radioBtnListView = new GenericRadioButton();
            // A new list has no row chosen.
            _selectedLocation = null;
            // The new list starts in its refreshing state until OnAppearing's load calls
            // EndRefresh.
            _radioBtnListView.BeginRefresh();
            // Handlers are attached to each newly built control, since every appearance makes a
            // fresh one.
            _radioBtnListView.SelectedChanged += SelectedMagezijnChangedEvend;
            _radioBtnListView.UnlockLocation += UnlockLocation;
            _artikelRapenPageLayout = new StackLayout()
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children =
                {
                     scanCode,
                     tabBar,
                     _radioBtnListView
                }
            };


            _scroll = new ScrollView()
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                Content = _artikelRapenPageLayout
            };
            _layout.Children.Add(_scroll);
            _layout.Children.Add(_buttonLayout);
            Content = _layout;
        }
    }
}
