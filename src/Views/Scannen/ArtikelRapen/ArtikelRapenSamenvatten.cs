/*
 * Shows a summary of the quantities picked for one shop and lets the user send them or store them
 * on the device. The constructor receives a dictionary from order line to picked quantity plus the
 * customer orders. CreateSummery builds a grid with one row per dictionary entry, and
 * CreateFooterBtns then adds the buttons. Confirming writes each picked amount into
 * QuantityDelivered and sends the lines through the API service. If that returns nothing, a hidden
 * button appears that saves the same lines to the local database instead. Both success paths
 * return to the root page, while Wijzigen and the header back button pop only this page.
 */
using Plugin.Toast;
using GaltaTia.DataModels;
using GaltaTia.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace GaltaTia.Views.Scannen.ArtikelRapen
{
    /// <summary>
    /// Page built entirely in code; it keeps the shop, the dictionary and the orders for its whole
    /// lifetime.
    /// </summary>
    public class ArtikelRapenSamenvatten : ContentPage
    {

        Shop _selectedShop;

        StackLayout _payeLayout;

        List<CustomerOrder> _ordersList;

        /// <summary>
        /// Filled in CreateSummery with every order whose lines all have a delivered quantity at
        /// least equal to the ordered quantity.
        /// </summary>
        List<CustomerOrder> _ordersReadyForNextStep = new List<CustomerOrder>();

        Button _wijzigenButton, _bevestigenButton, _saveLocalButton;

        ScrollView _scroll;

        /// <summary>
        /// Maps each scanned order line to its picked quantity; the summary rows and the lines that
        /// are saved or sent all come from its keys.
        /// </summary>
        Dictionary<OrderLine, double> _updateList;

        DallatoApiService _dallatoApiService;

        /// <summary>
        /// Created in CreateSummery, so UpdateCustomerOrdersLines depends on the constructor having
        /// built the summary before any button is tapped.
        /// </summary>
        ActivityIndicator _activityIndicator;

        public ArtikelRapenSamenvatten(Shop shop, Dictionary<OrderLine, double> list, List<CustomerOrder> customerOrders)
        {
            _selectedShop = shop;
            _dallatoApiService = App.Current.dallatoApiService;
            // A new list holding the same order objects, so changes to the caller's list do not
            // affect it, but changes to the orders themselves are shared.
            _ordersList = new List<CustomerOrder>(customerOrders);
            // Kept by reference, not copied, so later changes the caller makes to the dictionary
            // are visible here.
            _updateList = list;
            NavigationPage.SetHasNavigationBar(this, false);

            _payeLayout = new StackLayout()
            {
                BackgroundColor = Color.White,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Spacing = -0.5,
                Padding = 0
            };

            // Header bar met terug knop.
            _payeLayout.Children.Add(App.Current.viewService.CreateNavigation("Artikel rapen", Navigation, BackButtonPressed, true, true));



            Label title = new Label()
            {
                Text = "4. Samenvatting",
                FontAttributes = FontAttributes.Bold,
                Margin = new Thickness(20, 20, 20, 10),
                TextColor = Color.Black,
            };

            _payeLayout.Children.Add(title);

            // The order matters: the indicator and grid are added before the footer, which places
            // the buttons below the list and guarantees _activityIndicator exists before they can
            // be tapped.
            CreateSummery(list);
            CreateFooterBtns();

            Content = _payeLayout;
        }


        private void CreateFooterBtns()
        {

            _bevestigenButton = App.Current.viewService.CreateDefaultButton("Bevestigen");

            // Hidden until a send fails; it then offers storing the lines on the device as the
            // fallback.
            _saveLocalButton = App.Current.viewService.CreateDefaultButton("Lokaal opslaan om later te synchroniseren");
            _saveLocalButton.FontSize = 14;
            _saveLocalButton.IsVisible = false;
            _saveLocalButton.Clicked += async (a, c) =>
            {
                await SaveOrdersLocally();
            };
         

            _bevestigenButton.Clicked += async (a, c) =>
            {
                await UpdateCustomerOrdersLines();
            };
            _wijzigenButton = App.Current.viewService.CreateDefaultButton("Wijzigen");
            _wijzigenButton.Clicked += (a, c) =>
            {
                BackButtonPressed();
            };

            StackLayout footerButtons = new StackLayout()
            {
                VerticalOptions = LayoutOptions.End,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Padding = new Thickness(20, 0, 20, 20),
                Spacing = 0
            };
            // Buttons stack vertically as Wijzigen, Bevestigen and then the local-save button.
            footerButtons.Children.Add(_wijzigenButton);
            footerButtons.Children.Add(_bevestigenButton);
            footerButtons.Children.Add(_saveLocalButton);

            _payeLayout.Children.Add(footerButtons);
        }

        private async Task SaveOrdersLocally()
        {
            DatabaseService db = App.Current.databaseService;

            // Disabled at once, so the lines are neither saved twice nor also sent.
            _saveLocalButton.IsEnabled = false;
            _bevestigenButton.IsEnabled = false;
            _wijzigenButton.IsEnabled = false;
            CrossToastPopUp.Current.ShowToastMessage("Data wordt lokaal opgeslagen.");

            await Task.Delay(1000);

            // Copies each picked quantity onto its order line, as UpdateCustomerOrdersLines does,
            // so the stored lines carry the picked amounts.
            foreach (var orderLine in _updateList.Keys)
            {
                orderLine.QuantityDelivered = _updateList[orderLine];
            }

            var list = _updateList.Keys.ToList();
            // Stored under the shop code. The buttons are never re-enabled, because the page is
            // left immediately afterwards.
            db.SaveOrderLinesLocally(_selectedShop.ShopCode, list);
            await Navigation.PopToRootAsync();
        }

        /// <summary>
        /// Update order lines in the database. 
        /// </summary>
        private async Task UpdateCustomerOrdersLines()
        {


            // CreateSummery already did this for lines found in the orders; repeating it here also
            // covers keys that no order contains.
            foreach (var orderLine in _updateList.Keys)
            {
                orderLine.QuantityDelivered = _updateList[orderLine];
            }
            var list = _updateList.Keys.ToList();

            _activityIndicator.IsVisible = true;
            _activityIndicator.IsRunning = true;
            _bevestigenButton.IsEnabled = false;
            _wijzigenButton.IsEnabled = false;
            // Success means the service returned at least one item; an empty result counts as
            // failure.
            if ((await _dallatoApiService.UpdateCustomerOrderLine(list, _selectedShop.ShopCode, false)).Any())
            {
                CrossToastPopUp.Current.ShowToastMessage("Geraapte bestellingen zijn verwerkt.");
                await Task.Delay(1000);

                await Navigation.PopToRootAsync();
            }
            else
            {
                CrossToastPopUp.Current.ShowToastMessage("Het is niet gelukt om de gescande producten te versturen naar de server.");
                // On failure the user stays on this page with the local-save button revealed, and
                // can try sending again or store the lines instead.
                _saveLocalButton.IsVisible = true;
            }

            // Re-enabled on both paths; after success the page has already been popped.
            _bevestigenButton.IsEnabled = true;
            _wijzigenButton.IsEnabled = true;

            _activityIndicator.IsVisible = false;
            _activityIndicator.IsRunning = false;


        }

        /// <summary>
        /// Creates a summery of all orders with products that are scanned in this session. 
        /// </summary>
        private void CreateSummery(Dictionary<OrderLine, double> list)
        {

            // The light grey background shows through the one-unit row gaps as lines between the
            // white cells; zero column spacing keeps the columns touching.
            Grid grid = new Grid() { ColumnSpacing = 0, RowSpacing = 1, BackgroundColor = Color.LightGray, VerticalOptions = LayoutOptions.StartAndExpand };

            // Row 0 is the header with four columns: Order, Debiteur, Besteld and Geraapt.
            grid.Children.Add(new Frame()
            {
                Content = new Label()
                {
                    Margin = new Thickness(25, 0, 0, 0),
                    Text = "Order",
                    TextColor = Color.Black,
                    BackgroundColor = Color.White,
                    VerticalTextAlignment = TextAlignment.Center,
                    FontAttributes = FontAttributes.Bold,

                },
                Margin = new Thickness(0),
                Padding = new Thickness(0, 5),
                CornerRadius = 0,
                HasShadow = false,
                BackgroundColor = Color.White
            }, 0, 0);

            grid.Children.Add(new Label()
            {
                Text = "Debiteur",
                TextColor = Color.Black,
                BackgroundColor = Color.White,
                HorizontalTextAlignment = TextAlignment.Start,
                VerticalTextAlignment = TextAlignment.Center,
                FontAttributes = FontAttributes.Bold,
            }, 1, 0);

            grid.Children.Add(new Label()
            {
                Text = "Besteld",
                TextColor = Color.Black,
                BackgroundColor = Color.White,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
                FontAttributes = FontAttributes.Bold,
            }, 2, 0);

            grid.Children.Add(new Frame()
            {
                Content = new Label()
                {
                    Margin = new Thickness(0, 0, 25, 0),
                    Text = "Geraapt",
                    TextColor = Color.Black,
                    BackgroundColor = Color.White,
                    HorizontalTextAlignment = TextAlignment.End,
                    VerticalTextAlignment = TextAlignment.Center,
                    FontAttributes = FontAttributes.Bold,
                },
                Margin = new Thickness(0),
                Padding = new Thickness(1),
                CornerRadius = 0,
                HasShadow = false,
                BackgroundColor = Color.White
            }, 3, 0);


            // Grid row counter; it is incremented before each data row, so the first data row is
            // 1, just below the header.
            int number = 0;

            // Lines missing from the dictionary keep their existing QuantityDelivered. An order is
            // ready when no line is still short. For example, lines ordered 2 and 3 with 2 and 4
            // delivered qualify, but 1 delivered on the first line does not. An order with no
            // lines also qualifies, because Any on an empty sequence is false.
            foreach (var order in _ordersList)
            {
                foreach (var orderLine in order.OrderLines)
                {
                    if (list.TryGetValue(orderLine, out double amount))
                    {
                        orderLine.QuantityDelivered = amount;
                    }
                }

                if (!order.OrderLines.Any(x => x.QuantityOrdered > x.QuantityDelivered))
                {
                    _ordersReadyForNextStep.Add(order);
                }
            }

            // One row per dictionary entry, in the dictionary's enumeration order. The owning
            // order is found by checking each order's lines with Contains, so two lines from one
            // order produce two rows that repeat its number and customer name.
            foreach (var pair in list)
            {
                OrderLine orderLine = pair.Key;
                CustomerOrder customerOrder = _ordersList.Where(x => x.OrderLines.Contains(orderLine)).FirstOrDefault();

                number += 1;
                grid.Children.Add(new Frame()
                {
                    Content = new Label()
                    {

                        Margin = new Thickness(25, 0, 0, 0),
                        Text = customerOrder.InternalOrderNr.ToString(),
                        TextColor = Color.Black,
                        VerticalTextAlignment = TextAlignment.Center
                    },
                    Margin = new Thickness(0),
                    Padding = new Thickness(0, 5),
                    CornerRadius = 0,
                    HasShadow = false,
                    BackgroundColor = Color.White
                }, 0, number);

                // MaxLines of 1 keeps a long customer name from making the row taller than the
                // others.
                grid.Children.Add(new Frame()
                {
                    Content = new Label()
                    {
                        Text = customerOrder.CustomerName,
                        TextColor = Color.Black,
                        HorizontalTextAlignment = TextAlignment.Start,
                        MaxLines = 1,
                    },
                    Margin = new Thickness(0),
                    Padding = new Thickness(0, 5),
                    CornerRadius = 0,
                    HasShadow = false,
                    BackgroundColor = Color.White
                }, 1, number);

                // The ordered quantity is a bare label, while the other columns wrap their labels
                // in frames.
                grid.Children.Add(new Label()
                {
                    Text = orderLine.QuantityOrdered.ToString(),
                    TextColor = Color.Black,
                    BackgroundColor = Color.White,
                    HorizontalTextAlignment = TextAlignment.Center,
                    VerticalTextAlignment = TextAlignment.Center
                }, 2, number);

                grid.Children.Add(new Frame()
                {
                    Content = new Label()
                    {
                        Margin = new Thickness(0, 0, 25, 0),
                        Text = pair.Value.ToString(),
                        TextColor = orderLine.QuantityOrdered != pair.Value ? Color.Red : Color.Black,
                        HorizontalTextAlignment = TextAlignment.End,
                        FontAttributes = FontAttributes.Bold
                    },
                    Margin = new Thickness(0),
                    Padding = new Thickness(0, 5),
                    CornerRadius = 0,
                    HasShadow = false,
                    BackgroundColor = Color.White
                }, 3, number);
            }

            _scroll = new ScrollView() { VerticalOptions = LayoutOptions.FillAndExpand, Content = grid };

            // Added above the scroll view and kept hidden until UpdateCustomerOrdersLines shows it
            // during a send.
            _activityIndicator = new ActivityIndicator();

            _payeLayout.Children.Add(_activityIndicator);

            _activityIndicator.IsVisible = false;

            _payeLayout.Children.Add(_scroll);

        }
        /// <summary>
        /// Used both as the header's back callback and by Wijzigen; it pops only this page without
        /// animation, returning to the previous picking step.
        /// </summary>
        private async void BackButtonPressed()
        {
            await Navigation.PopAsync(false);
        }
    }
}
