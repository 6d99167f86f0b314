/*
 * Runs the scan-to-pick screen for a set of customer orders at one shop and location. It loads the
 * pickable orders from the API and lists each distinct EAN with the order lines that need it. The
 * user raises picked quantities by scanning or by editing them in a pop-up. Scans arrive as
 * clipboard change events, subscribed while the page is visible, and each accepted scan adds one
 * to an unfilled line for that EAN. Working quantities live in ScEntry texts per order line and
 * are copied into a separate picked-amount dictionary on confirm or scan; that dictionary is what
 * gets sent to the server or saved locally. The whole page is rebuilt after every change, so any
 * state that must survive belongs in fields, not in the views.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Plugin.Toast;
using GaltaTia.CustomControls.Entry;
using GaltaTia.DataModels;
using GaltaTia.Interfaces;
using GaltaTia.Services;
using Xamarin.Forms;

namespace GaltaTia.Views.Scannen.ArtikelRapen
{
    /// <summary>
    /// Keeps all picking state in memory on the page instance; nothing leaves the device until a
    /// sync or a local save.
    /// </summary>
    public class ArtikelRapenScanPage : ContentPage
    {
        /// <summary>
        /// EAN of the product last confirmed or scanned; FillpageContent scrolls to its product row
        /// when this is non-empty.
        /// </summary>
        private string latestUpdatedEan = string.Empty;
        /// <summary>
        /// RowId of the order line last raised by a scan; that row is drawn with the highlight
        /// colour, which takes priority over the filled colour.
        /// </summary>
        private int latestUpdatedOrderlineRowId;
        /// <summary>
        /// Sum of QuantityOrdered over every line of every loaded order, shown in the stats bar.
        /// </summary>
        private double _aantalBestellingen;
        /// <summary>
        /// Sum of the displayed picked quantities; it is reset and re-added on each table rebuild.
        /// </summary>
        private double _aantalGeraapt;
        private Shop _selectedShop;

        // all customer order with order lines
        private List<CustomerOrder> _ordersList;

        // all grouped eancodes with product descriptions
        private Dictionary<string, string> _distinctEanCodesAndDescription = new Dictionary<string, string>();

        // all orderlines with searched qty in the entry control
        private Dictionary<OrderLine, ScEntry> _ordersLinesEntryList = new Dictionary<OrderLine, ScEntry>();

        // all orderlines with quantity picked
        private Dictionary<OrderLine, double> _ordersDeliveryUpdateList = new Dictionary<OrderLine, double>();

        private List<CustomerOrder> _ordersReadyForNextStep = new List<CustomerOrder>();
        /// <summary>
        /// Location passed in by the caller; it is sent with the order query and shown above the
        /// table.
        /// </summary>
        public string _selectedLocation = string.Empty;

        /// <summary>
        /// Root layout of the page; a new instance replaces it on every FillpageContent call.
        /// </summary>
        StackLayout _pageLayout = null;
        /// <summary>
        /// Stats bar built by FillPageDataLayout, so it exists only after that method has run.
        /// </summary>
        FlexLayout _pageStatsLayout = null;
        StackLayout _dataLayout = null;
        /// <summary>
        /// Main table, which ScrollToEan also searches through the ClassId set on each product row.
        /// </summary>
        Grid _grid = null;
        ScrollView _scroll = null;

        /// <summary>
        /// True while the pop-up overlay replaces the page content.
        /// </summary>
        bool _popUpisOpen = false;
        StackLayout _popupActionBtnStack;

        Label _popUpheaderLabel = null;
        /// <summary>
        /// Tracks whether NewScanValue is attached to the clipboard manager, so attach and detach
        /// stay paired.
        /// </summary>
        bool onScanChangeSubscribed = false;
        private DallatoApiService _dallatoApiService;
        /// <summary>
        /// The footer buttons and the spinner are recreated on each rebuild;
        /// UpdateCustomerOrdersLines touches whichever instances are current when it runs.
        /// </summary>
        private Button _bevestigenButton;
        private Button _saveLocalButton;
        private ActivityIndicator _activityIndicator;


        /// <summary>
        /// Starts the order load on the main thread and returns at once; the page has no content
        /// until the load finishes and FillpageContent runs.
        /// </summary>
        public ArtikelRapenScanPage(Shop shop, List<CustomerOrder> list, string selectedLocation)
        {
            _selectedShop = shop;
            _selectedLocation = selectedLocation;
            _dallatoApiService = App.Current.dallatoApiService;

            Xamarin.Forms.Device.BeginInvokeOnMainThread(async () =>
            {
                try
                {
                    // Fetches the orders again by identifier, filtered on the pickable status and
                    // the chosen location, so the lines shown come from this result and not from
                    // the caller's objects.
                    var ordersResult = await _dallatoApiService.GetCustomersOrder(list.Select(x => x.Identifier), shop.ShopCode, "Pickbaar", selectedLocation, true);
                    _ordersList = ordersResult;
                    // Builds one entry per distinct EAN across all lines, using the description of
                    // the first line seen for it. GroupBy keeps the keys unique, so ToDictionary
                    // never meets a duplicate. Example: lines A, B, A give two entries, A and B.
                    _distinctEanCodesAndDescription = ordersResult.SelectMany(x => x.OrderLines).GroupBy(x => x.Eancode).ToDictionary(x => x.Key, y => y.First().ProductDescription);
                    FillpageContent();
                }
                catch (Exception ex)
                {
                    // A load failure is shown as a toast and the page pops itself, because without
                    // orders there is nothing to display.
                    CrossToastPopUp.Current.ShowToastMessage(ex.Message);
                    BackButtonPressed();
                }


            });
        }

        #region onAppearing

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // OnDisappearing always clears the flag, so in the normal appear/disappear order the
            // toggle takes the subscribe branch each time the page comes back into view.
            ToggleSubscriptionChanges();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // Detaching here means scans made while another page is shown do not change this
            // page's quantities.
            UnSubscribeFromChanges();
        }

        #endregion

        #region clipboard service

        private void UnSubscribeFromChanges()
        {
            App.Current.ClipboardService._clipboardManager.OnChanged -= NewScanValue;
            onScanChangeSubscribed = false;
        }

        private void SubscribeToOnChanges()
        {
            App.Current.ClipboardService._clipboardManager.OnChanged += NewScanValue;
            onScanChangeSubscribed = true;
        }

        /// <summary>
        /// Chooses the branch from onScanChangeSubscribed instead of subscribing unconditionally,
        /// which keeps the same handler from being attached twice.
        /// </summary>
        private void ToggleSubscriptionChanges()
        {
            if (!onScanChangeSubscribed)
            {
                SubscribeToOnChanges();
            }
            else
            {
                UnSubscribeFromChanges();
            }
        }
        #endregion

        #region footer buttons

        /// <summary>
        /// Builds both footer buttons and appends them to the end of _pageLayout, so it must run
        /// after the table and the stats bar have been added.
        /// </summary>
        private void CreateFooterBtns()
        {
            _bevestigenButton = App.Current.viewService.CreateDefaultButton("Bevestigen");
            _saveLocalButton = App.Current.viewService.CreateDefaultButton("Lokaal opslaan om later te synchroniseren");
            _saveLocalButton.FontSize = 14;
            // Local save stays hidden until a server update returns no orders; a page rebuild
            // recreates the button hidden again.
            _saveLocalButton.IsVisible = false;

            _saveLocalButton.Clicked += async (a, e) =>
            {
                // Nothing is saved while no line has been confirmed or scanned yet.
                if (_ordersDeliveryUpdateList.Count > 0)
                {
                    await SaveOrdersLocally();
                }
                else
                {
                    CrossToastPopUp.Current.ShowToastMessage("Er zijn geen producten geraapt");
                }
            };

            // The summary page is pushed after the sync attempt whatever its outcome, and it
            // receives the picked amounts and the loaded orders.
            _bevestigenButton.Clicked += async (a, e) =>
            {
                await SyncOrderLinesToServer();
                await Task.Delay(1000);
                await Navigation.PushAsync(new ArtikelRapenSamenvatten(_selectedShop, _ordersDeliveryUpdateList, _ordersList), false);
            };


            StackLayout stack = new StackLayout()
            {
                VerticalOptions = LayoutOptions.End,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Padding = new Thickness(20, 0, 20, 20),
                Spacing = 0,
                Children = { _bevestigenButton, _saveLocalButton }
            };
            _pageLayout.Children.Add(stack);
        }

        /// <summary>
        /// Shared by the footer, the pop-up confirm and scan handling; when no line has a picked
        /// amount it sends nothing and shows a toast instead.
        /// </summary>
        private async Task SyncOrderLinesToServer()
        {
            if (_ordersDeliveryUpdateList.Count > 0)
            {
                await UpdateCustomerOrdersLines();
            }
            else
            {
                CrossToastPopUp.Current.ShowToastMessage("Er zijn geen producten geraapt");
            }
        }

        /// <summary>
        /// Writes the picked amounts into the order lines, stores only those lines in the local
        /// database under the shop code, then leaves the page.
        /// </summary>
        private async Task SaveOrdersLocally()
        {
            var db = App.Current.databaseService;
            CrossToastPopUp.Current.ShowToastMessage("Data wordt lokaal opgeslagen.");
            await Task.Delay(1000);
            // The keys are the same OrderLine instances held in _ordersList, so after this copy
            // later rebuilds read these amounts as the stored delivered quantity.
            foreach (var item in _ordersDeliveryUpdateList.Keys)
            {
                item.QuantityDelivered = _ordersDeliveryUpdateList[item];
            }

            var returnOrders = _ordersDeliveryUpdateList.Keys.ToList();
            db.SaveOrderLinesLocally(_selectedShop.ShopCode, returnOrders);
            await ResetNavigationForOrder();
        }

        private async Task ResetNavigationForOrder()
        {
            await Navigation.PopAsync();
        }

        /// <summary>
        /// Sends every line that has a picked amount, not only the last one changed;
        /// QuantityDelivered is overwritten first so the request carries the new totals.
        /// </summary>
        private async Task UpdateCustomerOrdersLines()
        {
            foreach (var item in _ordersDeliveryUpdateList.Keys)
            {
                item.QuantityDelivered = _ordersDeliveryUpdateList[item];
            }

            var updateOrderLine = _ordersDeliveryUpdateList.Keys.ToList();

            // UI updates are posted to the main thread, and the confirm button stays disabled
            // while the request is pending.
            Device.BeginInvokeOnMainThread(() =>
            {
                _activityIndicator.IsVisible = true;
                _activityIndicator.IsRunning = true;
                _bevestigenButton.IsEnabled = false;
            });

            var returnOrders = await _dallatoApiService.UpdateCustomerOrderLine(updateOrderLine, _selectedShop.ShopCode, false);

            Device.BeginInvokeOnMainThread(() =>
            {
                // An empty result counts as a failed send: the user gets a toast and the
                // local-save fallback becomes visible.
                if (!returnOrders.Any())
                {
                    CrossToastPopUp.Current.ShowToastMessage("Het is niet gelukt om de gescande producten te versturen naar de server.");
                    _saveLocalButton.IsVisible = true;
                }

                _bevestigenButton.IsEnabled = true;
                _activityIndicator.IsVisible = false;
                _activityIndicator.IsRunning = false;
            });
        }

        #endregion



        /// <summary>
        /// Returning true swallows the hardware back button, so the page is left only through the
        /// header's back action, a local save, or by pushing the summary page.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            return true;
        }

        /// <summary>
        /// Rebuilds the whole page from scratch: header, location, table, stats and footer. It runs
        /// after the load, after every scan and after each pop-up action, so the views can be
        /// thrown away and only the fields carry state.
        /// </summary>
        private void FillpageContent()
        {
            _pageLayout = new StackLayout()
            {
                BackgroundColor = Color.White,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Spacing = -0.5,
                Padding = 0
            };

            _activityIndicator = new ActivityIndicator();

            _pageLayout.Children.Add(_activityIndicator);
            _activityIndicator.IsVisible = false;

            // Hides the system navigation bar and uses the app's own header instead, whose back
            // action is BackButtonPressed.
            NavigationPage.SetHasNavigationBar(this, false);
            _pageLayout.Children.Add(App.Current.viewService.CreateNavigation("Artikel rapen", this.Navigation, BackButtonPressed));


            var header = new Label { Text = "3. Scan de te rapen artikelen", FontAttributes = FontAttributes.Bold, Margin = new Thickness(20, 20, 0, 0), TextColor = Color.Black };
            _pageLayout.Children.Add(header);

            var locatieFrame = new Frame()
            {
                BackgroundColor = Color.White,
                BorderColor = Color.White,
                Padding = new Thickness(20, 0),
                CornerRadius = 0,
                HasShadow = false,
                Content = new Label { Text = "Locatie:  " + _selectedLocation, TextColor = Color.Black, BackgroundColor = Color.White, VerticalTextAlignment = TextAlignment.Start },
            };

            _pageLayout.Children.Add(locatieFrame);

            // table header
            #region table header
            var orderHeaderLabel = new Label { Text = "Besteld", TextColor = Color.Black, FontAttributes = FontAttributes.Bold, HorizontalTextAlignment = TextAlignment.End, VerticalTextAlignment = TextAlignment.End, BackgroundColor = Color.White };
            var deliveryHeaderFrame = new Frame()
            {
                BackgroundColor = Color.White,
                BorderColor = Color.White,
                Padding = new Thickness(0, 0, 20, 0),
                CornerRadius = 0,
                HasShadow = false,
                Content = new Label { Text = "Geraapt", TextColor = Color.Black, FontAttributes = FontAttributes.Bold, HorizontalTextAlignment = TextAlignment.End, VerticalTextAlignment = TextAlignment.End, BackgroundColor = Color.White },
            };

            // The column widths match the data grid in FillPageDataLayout (60, star, 60, 80), so
            // the Besteld and Geraapt headers sit over their columns.
            Grid headerGrid = new Grid()
            {
                RowSpacing = 1,
                ColumnSpacing = 0,
                VerticalOptions = LayoutOptions.Start,
                BackgroundColor = Color.White,
                RowDefinitions =
                {
                    new RowDefinition{ Height = GridLength.Auto},
                },
                ColumnDefinitions =
                {
                    new ColumnDefinition{ Width = new GridLength(60)},
                    new ColumnDefinition(),
                    new ColumnDefinition{ Width = new GridLength(60)},
                    new ColumnDefinition{ Width = new GridLength(80)},
                }
            };

            headerGrid.Children.Add(orderHeaderLabel, 2, 0);
            headerGrid.Children.Add(deliveryHeaderFrame, 3, 0);
            _pageLayout.Children.Add(headerGrid);
            #endregion

            // FillPageDataLayout must run before the stats bar is added, because it creates
            // _pageStatsLayout and computes its totals.
            _dataLayout = FillPageDataLayout();
            _scroll = new ScrollView() { VerticalOptions = LayoutOptions.FillAndExpand, Content = _dataLayout };
            _pageLayout.Children.Add(_scroll);

            _pageLayout.Children.Add(_pageStatsLayout);
            CreateFooterBtns();
            Content = _pageLayout;

            // Scrolling is queued on the main thread, so it runs after this method returns and the
            // new content has been assigned.
            Device.BeginInvokeOnMainThread(async () =>
            {
                if (!string.IsNullOrEmpty(latestUpdatedEan))
                {
                    await ScrollToEan();
                }
            });
        }

        #region upper page content methods

        /// <summary>
        /// Handles a scanned value: try the increment, redraw, then sync only when a line actually
        /// changed. Empty values are ignored.
        /// </summary>
        private async void NewScanValue(object sender, EventArgs e)
        {
            var value = ((ClipboardChangedEvent)e).Value;

            if (!string.IsNullOrEmpty(value))
            {
                bool orderline = ScanningComplete(value);
                // The page is redrawn even when the scan was rejected.
                FillpageContent();
                if (orderline)
                {
                    await SyncOrderLinesToServer();
                }
            }
        }

        /// <summary>
        /// Leaves without animation; it serves both the header back action and the exit after a
        /// failed load.
        /// </summary>
        private async void BackButtonPressed()
        {
            await Navigation.PopAsync(false);
        }

        #region pagelayout
        /// <summary>
        /// Builds the table. Row 0 is an empty auto-height row; then each EAN gets a 50-high
        /// product row spanning all four columns, followed by one 25-high row per order line with
        /// that EAN. Example: EAN A in two orders and EAN B in one give rows 1 (A), 2–3 (A's
        /// lines), 4 (B) and 5 (B's line).
        /// </summary>
        private StackLayout FillPageDataLayout()
        {
            _grid = new Grid()
            {
                RowSpacing = 1,
                ColumnSpacing = 0,
                VerticalOptions = LayoutOptions.Start,
                BackgroundColor = Color.LightGray,
                RowDefinitions =
                    {
                        new RowDefinition{ Height = GridLength.Auto},
                    },
                ColumnDefinitions =
                    {
                        new ColumnDefinition{ Width = new GridLength(60)},
                        new ColumnDefinition(),
                        new ColumnDefinition{ Width = new GridLength(60)},
                        new ColumnDefinition{ Width = new GridLength(80)},
                    }
            };

            // The counter is incremented before each use, which is why row 0 stays empty.
            int orderLineCounter = 0;
            _aantalGeraapt = 0;


            foreach (var product in _distinctEanCodesAndDescription)
            {
                _grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(50) });
                orderLineCounter++;
                var eanCode = product.Key;
                var productDesc = product.Value;

                // Tapping a product row opens the pop-up for that EAN with an empty order number.
                var tap_gesture_recognizer = new TapGestureRecognizer()
                {
                    NumberOfTapsRequired = 1,
                    Command = new Command(() => CreatePopUp(product.Key, "")),
                };


                // ClassId carries the EAN so that ScrollToEan can find this row later.
                StackLayout productLayout = new StackLayout()
                {
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    Orientation = StackOrientation.Vertical,
                    Padding = new Thickness(20, 0),
                    Spacing = 0,
                    ClassId = eanCode,
                    GestureRecognizers = { tap_gesture_recognizer },
                    BackgroundColor = Color.FromHex("e2e4e8"),
                    Children =
                        {
                            new Label{ Text = eanCode, FontAttributes = FontAttributes.Bold, TextColor = Color.Black, Margin = new Thickness(0, 2, 0, 0), VerticalTextAlignment = TextAlignment.Center, VerticalOptions = LayoutOptions.FillAndExpand},
                            new Label{ Text = productDesc, TextColor = Color.DarkGray, Margin = new Thickness(0, 0, 0, 2), VerticalTextAlignment = TextAlignment.Center, VerticalOptions = LayoutOptions.FillAndExpand, MaxLines = 1},
                        }
                };

                _grid.Children.Add(productLayout, 0, orderLineCounter);
                Grid.SetColumnSpan(productLayout, 4);
                // get orders for current eancode
                var content = _ordersList.Where(x => x.OrderLines.Any(y => y.Eancode.Equals(eanCode))).ToList();

                // Grid containing orders and orderlines for current eancode
                // loop trough orders
                foreach (var item in content)
                {
                    // get orderlines for the current order
                    foreach (var orderline in item.OrderLines.Where(x => x.Eancode.Equals(eanCode)).ToList())
                    {
                        // Each order line gets its own row right under its product row; lines come
                        // out in order-list order.
                        _grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(25) });
                        orderLineCounter++;
                        var orderNr = item.InternalOrderNr.ToString();

                        // check if it is the last updated orderline
                        bool orderlineToDisplayFirst = orderline.RowId == this.latestUpdatedOrderlineRowId;
                        // The delivered quantity starts from the line's stored value and is
                        // replaced by the picked amount when one exists.
                        double orderedQty = orderline.QuantityOrdered;
                        double deliveredQty = orderline.QuantityDelivered;

                        // use the picked quantity if the orderline is updated
                        if (_ordersDeliveryUpdateList.TryGetValue(orderline, out double tmp))
                        {
                            deliveredQty = tmp;
                        }

                        // green background if order is filled
                        bool orderReady = deliveredQty == orderline.QuantityOrdered;

                        // Tapping any cell of an order line opens the pop-up for its EAN with this
                        // order number, which CreatePopUpbody uses to pick the entry to focus.
                        var tap_gesture_recognizer_frame = new TapGestureRecognizer()
                        {
                            NumberOfTapsRequired = 1,
                            Command = new Command(() => CreatePopUp(eanCode, orderNr)),
                        };


                        // Background and border take one of three colours, checked in order: the
                        // highlight for the last scanned line, the filled colour when picked
                        // equals ordered, otherwise white. Example: ordered 3, picked 3, not last
                        // scanned gives the filled colour.
                        Frame orderNrFrame = new Frame
                        {
                            ClassId = orderNr,
                            HasShadow = false,
                            BorderColor = orderlineToDisplayFirst ? Color.FromHex("3f7999") : orderReady ? Color.FromHex("33008000") : Color.White,
                            Padding = new Thickness(20, 3, 0, 3),
                            BackgroundColor = orderlineToDisplayFirst ? Color.FromHex("3f7999") : orderReady ? Color.FromHex("33008000") : Color.White,
                            CornerRadius = 0,
                            GestureRecognizers = { tap_gesture_recognizer_frame },
                            Content = new Label
                            {
                                ClassId = orderNr,
                                Text = orderNr,
                                HorizontalOptions = LayoutOptions.FillAndExpand,
                                VerticalOptions = LayoutOptions.Center,
                                TextColor = Color.Black,
                                MaxLines = 1
                            },
                        };

                        _grid.Children.Add(orderNrFrame, 0, orderLineCounter);

                        // fill the grid with the labels
                        Label customerLabel = new Label
                        {
                            Text = item.CustomerName,

                            HorizontalOptions = LayoutOptions.FillAndExpand,
                            TextColor = Color.Black,
                            BackgroundColor = orderlineToDisplayFirst ? Color.FromHex("3f7999") : orderReady ? Color.FromHex("33008000") : Color.White,
                            GestureRecognizers = { tap_gesture_recognizer_frame },
                            MaxLines = 1,
                            VerticalTextAlignment = TextAlignment.Center,
                        };

                        _grid.Children.Add(customerLabel, 1, orderLineCounter);

                        // An entry is created once per order line and reused across rebuilds. It
                        // is not placed in this grid; it holds the working quantity that scans and
                        // the pop-up read and change.
                        if (!_ordersLinesEntryList.TryGetValue(orderline, out ScEntry orderedEntry))
                        {

                            // MaxValue is set to the ordered quantity of the line.
                            orderedEntry = new ScEntry
                            {
                                VerticalOptions = LayoutOptions.End,
                                MaxValue = orderline.QuantityOrdered
                            };

                            _ordersLinesEntryList.Add(orderline, orderedEntry);
                        }

                        // Overwrites whatever text the entry held with the displayed quantity, so
                        // edits that were never confirmed are discarded on rebuild.
                        orderedEntry.Text = deliveredQty.ToString();
                        // Adds to the stats total what is displayed, including amounts not yet
                        // synced.
                        _aantalGeraapt += deliveredQty;

                        Label orderedLabel = new Label
                        {
                            Text = orderedQty.ToString(),
                            HorizontalOptions = LayoutOptions.FillAndExpand,
                            TextColor = Color.Black,
                            MaxLines = 1,
                            GestureRecognizers = { tap_gesture_recognizer_frame },
                            BackgroundColor = orderlineToDisplayFirst ? Color.FromHex("3f7999") : orderReady ? Color.FromHex("33008000") : Color.White,
                            HorizontalTextAlignment = TextAlignment.End,
                            VerticalTextAlignment = TextAlignment.Center,
                        };

                        _grid.Children.Add(orderedLabel, 2, orderLineCounter);

                        var deliveredLabel = new Label
                        {
                            Text = deliveredQty.ToString(),
                            HorizontalOptions = LayoutOptions.FillAndExpand,
                            TextColor = Color.Black,
                            MaxLines = 1,
                            FontAttributes = FontAttributes.Bold,
                            VerticalTextAlignment = TextAlignment.Center,
                            HorizontalTextAlignment = TextAlignment.End,
                        };

                        // A picked quantity above the ordered one is shown in red; such a line
                        // does not get the filled colour, because that check uses equality.
                        if (deliveredQty > orderline.QuantityOrdered)
                        {
                            deliveredLabel.TextColor = Color.Red;
                        }

                        var deliveredFrame = new Frame()
                        {
                            BackgroundColor = orderlineToDisplayFirst ? Color.FromHex("3f7999") : orderReady ? Color.FromHex("33008000") : Color.White,
                            BorderColor = orderlineToDisplayFirst ? Color.FromHex("3f7999") : orderReady ? Color.FromHex("33008000") : Color.White,
                            GestureRecognizers = { tap_gesture_recognizer_frame },
                            Padding = new Thickness(0, 0, 20, 0),
                            CornerRadius = 0,
                            HasShadow = false,
                            Content = deliveredLabel,
                        };

                        tap_gesture_recognizer_frame.CommandParameter = orderNrFrame.ClassId;

                        _grid.Children.Add(deliveredFrame, 3, orderLineCounter);
                    }
                }


                // Recomputed on every EAN pass, but each pass sums every line of every order, so
                // each pass yields the same total; with no EANs the loop body never runs and the
                // field keeps its earlier value.
                _aantalBestellingen = _ordersList
                    .SelectMany(x => x.OrderLines)
                    .ToList()
                    .Sum(x => x.QuantityOrdered);
            }

            // Created here rather than in FillpageContent because it needs the totals computed
            // above.
            _pageStatsLayout = new FlexLayout()
            {
                VerticalOptions = LayoutOptions.End,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Margin = new Thickness(20, 5, 20, 5),
                JustifyContent = FlexJustify.SpaceAround,
                FlowDirection = FlowDirection.LeftToRight,
                Children =
                {
                    new Label{ Text = "Aantal Besteld" , TextColor = Color.Black, FontAttributes = FontAttributes.Bold,},
                    new Label{ Text = _aantalBestellingen.ToString(),},
                    new Label{ Text = "Aantal geraapt" , TextColor = Color.Black, FontAttributes = FontAttributes.Bold,},
                    new Label { Text = _aantalGeraapt.ToString() }
                }
            };


            return new StackLayout
            {
                Children = { _grid }
            };

        }

        #endregion

        #region popUp 
        /// <summary>
        /// Overlays the pop-up by moving the current page content into an AbsoluteLayout beneath
        /// it. The page is dimmed and disabled so that only the pop-up takes input.
        /// </summary>
        private void CreatePopUp(string eanCode, string orderNr)
        {
            var content = base.Content;

            AbsoluteLayout mainLayout = new AbsoluteLayout()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Color.Black,
            };

            // A tap on the black backdrop closes the pop-up without confirming; edited entry text
            // remains until the next rebuild rewrites it.
            var closeTapRecognizer = new TapGestureRecognizer
            {
                NumberOfTapsRequired = 1,
            };

            closeTapRecognizer.Tapped += (a, e) =>
            {
                ClosePopUp();
            };

            mainLayout.GestureRecognizers.Add(closeTapRecognizer);

            Grid popUpLayout = new Grid();

            // The width is the main page's width minus 100, read at the moment the pop-up opens.
            Frame popupFrame = new Frame()
            {

                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                BackgroundColor = Color.White,
                CornerRadius = 12,
                WidthRequest = Xamarin.Forms.Application.Current.MainPage.Width - 100,
                Content = CreatePopUpbody(eanCode, orderNr)
            };

            popUpLayout.Children.Add(popupFrame);

            content.IsEnabled = false;
            content.Opacity = .3;
            // Proportional bounds (0, 0, 1, 1) make the old content fill the whole overlay.
            AbsoluteLayout.SetLayoutFlags(content, (AbsoluteLayoutFlags.All));
            AbsoluteLayout.SetLayoutBounds(content, new Rectangle(0, 0, 1, 1));

            AbsoluteLayout.SetLayoutFlags(popUpLayout, AbsoluteLayoutFlags.PositionProportional);
            // Places the pop-up at the centre of the overlay, sized to its content.
            AbsoluteLayout.SetLayoutBounds(popUpLayout, new Rectangle(.5, .5, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            _popUpisOpen = true;
            mainLayout.Children.Add(content);
            mainLayout.Children.Add(popUpLayout);

            base.Content = mainLayout;
        }

        /// <summary>
        /// Builds the pop-up body for one EAN: description, live stock, and one editable entry per
        /// order line with that EAN. It uses the same ScEntry instances as the table, so edits here
        /// become the working quantities.
        /// </summary>
        private StackLayout CreatePopUpbody(string eanCode, string orderNr)
        {
            _popUpheaderLabel = App.Current.viewService.CreateDefaultLabel("Aantallen wijzigen");
            _popUpheaderLabel.TextColor = Color.FromHex("3f7999");
            _popUpheaderLabel.FontAttributes = FontAttributes.None;
            _popUpheaderLabel.HorizontalTextAlignment = TextAlignment.Center;
            _popUpheaderLabel.HorizontalOptions = LayoutOptions.Center;

            Label eanCodeLabelPopUp = new Label { Text = eanCode, TextColor = Color.Black, FontAttributes = FontAttributes.Bold };
            // The EAN always comes from a table row built from this dictionary, so the lookup
            // finds a key.
            Label productDescPopUp = new Label { Text = _distinctEanCodesAndDescription[eanCode], TextColor = Color.DimGray };

            var stockLayout = new StackLayout()
            {
                Orientation = StackOrientation.Horizontal,
                Children =
                {
                    new Label
                    {
                        Text = "Aantal op voorraad:", TextColor = Color.Black, FontAttributes = FontAttributes.Bold
                    },
                    new ActivityIndicator
                    {
                        IsRunning = true,
                        WidthRequest = 14,
                    }
                }
            };

            // Stock is fetched off the UI thread. When it arrives, the spinner, which is the row's
            // last child, is swapped for the quantity, or for a dash when the result is null.
            Task.Run(async () =>
            {
                var stock = await App.Current.dallatoApiService.GetStockByEAN(eanCode);
                Device.BeginInvokeOnMainThread(() =>
                {
                    stockLayout.Children.RemoveAt(stockLayout.Children.Count - 1);
                    stockLayout.Children.Add(new Label { Text = stock == null ? "-" : stock.NewStockQuantity.ToString(), TextColor = Color.Black });
                });
            });


            var boxViewSeperator = App.Current.viewService.CreateSeperator(false, 1);


            FlexLayout itemLayout = new FlexLayout()
            {
                FlowDirection = FlowDirection.RightToLeft,
                JustifyContent = FlexJustify.SpaceAround,
                Children =
                {
                    new Label{ Text = "Order"},
                    new Label{ Text = "Geraapt"},
                }
            };

            var orderGrid = new Grid()
            {
                RowDefinitions =
                {
                    new RowDefinition()
                },
                ColumnDefinitions =
                {
                    new ColumnDefinition{ Width = new GridLength(40)},
                    new ColumnDefinition { Width = GridLength.Star},
                    new ColumnDefinition{ Width = new GridLength(55)},
                }
            };


            // Uses the same order and line selection as the table, so the rows appear in the same
            // order.
            var ordersContainingEan = _ordersList.Where(x => x.OrderLines.Any(y => y.Eancode.Equals(eanCode))).ToList();

            int counter = 0;
            foreach (var item in ordersContainingEan)
            {
                var ordersForEan = item.OrderLines.Where(x => x.Eancode.Equals(eanCode)).ToList();

                foreach (var orderline in ordersForEan)
                {
                    // Marks the line belonging to the order the user tapped; a product-row tap
                    // passes an empty order number.
                    var firstItem = item.InternalOrderNr.ToString() == orderNr;
                    Label orderLabel = new Label { Text = item.InternalOrderNr.ToString(), VerticalTextAlignment = TextAlignment.Center };
                    Label customerLabel = new Label { Text = item.CustomerName, VerticalOptions = LayoutOptions.FillAndExpand, VerticalTextAlignment = TextAlignment.Center, HorizontalTextAlignment = TextAlignment.Start };

                    orderGrid.Children.Add(orderLabel, 0, counter);
                    orderGrid.Children.Add(customerLabel, 1, counter);

                    // Reuses the entry the table created; a new one is made here only when none
                    // exists yet, starting from the stored delivered quantity.
                    if (!_ordersLinesEntryList.TryGetValue(orderline, out ScEntry scEntry))
                    {
                        scEntry = new ScEntry() { VerticalOptions = LayoutOptions.End, Text = orderline.QuantityDelivered.ToString(), MaxValue = orderline.QuantityOrdered };
                        _ordersLinesEntryList.Add(orderline, scEntry);
                    }

                    orderGrid.Children.Add(scEntry, 2, counter);

                    if (firstItem && _popUpisOpen)
                    {
                        scEntry.CustomFocus();
                    }


                    counter++;
                }
            }
            var btnConfirm = App.Current.viewService.CreateDefaultButton("Bevestigen");
            var btnCancel = App.Current.viewService.CreateDefaultButton("Annuleren");

            // Cancel sets the entries back to the stored delivered quantities. The rebuild that
            // follows then rewrites lines that have a picked amount back to that amount, so only
            // unconfirmed edits are lost.
            btnCancel.Clicked += (a, e) =>
            {
                ResetModel(eanCode);
                FillpageContent();
                ClosePopUp();
            };

            // Confirm copies this EAN's entry values into the picked amounts, redraws with the new
            // totals, closes the overlay and then sends all picked lines to the server.
            btnConfirm.Clicked += async (a, e) =>
            {
                UpdateModel(eanCode);
                FillpageContent();
                ClosePopUp();
                await SyncOrderLinesToServer();
            };

            this._popupActionBtnStack = new StackLayout
            {
                Margin = new Thickness(0, 5),
                Orientation = StackOrientation.Horizontal,
                Children =
                {
                    btnConfirm,
                    btnCancel
                }
            };

            return new StackLayout
            {
                Children =
                {
                    _popUpheaderLabel,
                    eanCodeLabelPopUp,
                    productDescPopUp,
                    stockLayout,
                    boxViewSeperator,
                    itemLayout,
                    orderGrid,
                    _popupActionBtnStack,
                }
            };

        }
        /// <summary>
        /// Restores _pageLayout as the page content. After confirm or cancel this is the freshly
        /// built layout; after a backdrop tap it is the dimmed original, which is why opacity and
        /// enabled state are reset.
        /// </summary>
        private void ClosePopUp()
        {
            _pageLayout.Opacity = 1;
            _pageLayout.IsEnabled = true;
            Content = _pageLayout;
            _popUpisOpen = false;
        }

        #endregion
        // update in memory model
        private void UpdateModel(string eanCode)
        {
            // Visits every line with this EAN across all orders, matching the table's selection.
            foreach (var item in _ordersList.Where(x => x.OrderLines.Any(y => y.Eancode.Equals(eanCode))).ToList())
            {
                foreach (var orderline in item.OrderLines.Where(x => x.Eancode.Equals(eanCode)).ToList())
                {
                    // get orderline in case is changed
                    if (_ordersLinesEntryList.TryGetValue(orderline, out ScEntry entry))
                    {
                        // Empty or unparsable text becomes 0, because TryParse sets the out value
                        // to zero on failure.
                        double.TryParse(entry.Text, out double amount);

                        // set newquantity delivered
                        if (_ordersDeliveryUpdateList.TryGetValue(orderline, out double deliveredAmount))
                        {
                            _ordersDeliveryUpdateList[orderline] = amount;
                        }
                        else
                        {
                            _ordersDeliveryUpdateList.Add(orderline, amount);
                        }
                    }
                }
            }

            // Remembers the EAN so the next rebuild scrolls back to its product row.
            this.latestUpdatedEan = eanCode;
        }

        /// <summary>
        /// Puts each entry for this EAN back to the line's stored QuantityDelivered; the
        /// picked-amount dictionary is left as it is.
        /// </summary>
        private void ResetModel(string eanCode)
        {
            foreach (var item in _ordersList.Where(x => x.OrderLines.Any(y => y.Eancode.Equals(eanCode))).ToList())
            {
                foreach (var orderline in item.OrderLines.Where(x => x.Eancode.Equals(eanCode)).ToList())
                {
                    if (_ordersLinesEntryList.TryGetValue(orderline, out ScEntry entry))
                    {
                        entry.Text = orderline.QuantityDelivered.ToString();
                    }
                }
            }
        }

        /// <summary>
        /// Raises by one the first line found for this EAN that is still below its ordered
        /// quantity, confirms the whole EAN into the picked amounts and returns true. Example: two
        /// lines, ordered 2 with 2 picked and ordered 3 with 1 picked; the first is skipped and the
        /// second goes to 2. Returns false when no line qualifies.
        /// </summary>
        public bool ScanningComplete(string eancode)
        {
            try
            {
                // Only lines that already have an entry take part; the table creates one for every
                // loaded line, so after the first render all of them are considered.
                foreach (var item in _ordersLinesEntryList)
                {
                    var orderline = item.Key;
                    var entryValue = item.Value;
                    // Unparsable text counts as 0.
                    double.TryParse(entryValue.Text, out double amount);

                    if (orderline.Eancode.Equals(eancode) && amount < orderline.QuantityOrdered)
                    {
                        entryValue.Text = (amount + 1).ToString();
                        // Stored so that this row gets the highlight colour on the rebuild that
                        // follows.
                        this.latestUpdatedOrderlineRowId = orderline.RowId;
                        UpdateModel(eancode);
                        CrossToastPopUp.Current.ShowToastMessage("Correct, neem product mee");
                        return true;
                    }
                }

                string message;
                // A miss is either an EAN that appears on no order or one whose lines are all
                // filled, and each case gets its own message.
                if (!_distinctEanCodesAndDescription.ContainsKey(eancode))
                {
                    message = "Hoeft niet geraapt worden";
                    CrossToastPopUp.Current.ShowToastMessage(message);
                }
                else
                {
                    message = $"Jij hebt voeldoende van deze Barcode {eancode} geraapt. Ga naar het volgende product";
                    CrossToastPopUp.Current.ShowToastMessage(message);
                }
            }
            catch (Exception ex)
            {
                // Any exception becomes a toast, and the scan counts as not applied.
                CrossToastPopUp.Current.ShowToastMessage(ex.Message);
                return false;
            }

            return false;
        }

        /// <summary>
        /// Finds the first grid child whose ClassId equals the remembered EAN, normally its product
        /// row, and jumps to its Y position without animation; nothing happens when no child
        /// matches.
        /// </summary>
        public async Task ScrollToEan()
        {
            var view = _grid.Children.Where(x => x.ClassId == this.latestUpdatedEan).FirstOrDefault();
            if (view is View viewToscroll)
            {
                var yaxis = viewToscroll.Y;
                await _scroll.ScrollToAsync(x: 0, y: yaxis, animated: false);
            }
        }
        #endregion

    }
}
