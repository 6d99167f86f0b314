/*
 * Shows the customer orders of one chosen shop as a table and lets the user tick one or more of
 * them, keeping a running total of the ordered quantity of the ticked orders. The constructor
 * builds the static layout, then schedules FillTable on the main thread, which fetches the orders
 * and adds one grid row per order. The dictionary from order to checkbox is the shared state: each
 * row tap updates it indirectly through its checkbox, the total label is recomputed from it, and
 * the Next button reads it to pass the ticked orders to the next page. Load errors show a toast
 * and pop the page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Plugin.Toast;
using GaltaTia.CustomControls.CheckBox;
using GaltaTia.DataModels;
using GaltaTia.Services;
using Xamarin.Forms;

namespace GaltaTia.Views.Scannen.ArtikelRapen
{
    /// <summary>
    /// Second step of the picking flow; the shop chosen before arrives through the constructor and
    /// is handed on, together with the selected orders, to the next page.
    /// </summary>
    public class ArtikelRapenListOrders : ContentPage
    {
        private StackLayout _layout;

        private StackLayout _artikelRapenListOrdersLayout;
        private Button _nextBtn;
        private Button _backBtn;
        private ScrollView _scroll;
        private StackLayout _footerButtonLayout;

        /// <summary>
        /// Row 0 holds the column headers and rows 1 and up hold one order each, so order index i
        /// always sits in grid row i + 1.
        /// </summary>
        private Grid _table; 
        

        private DallatoApiService _dallatoApiService;

        //parameter to pass
        private Shop _selectedMagazijn;

        /// <summary>
        /// Starts at "0" because all checkboxes start unchecked, and changes only when a row is
        /// tapped.
        /// </summary>
        private Label _totalItemsLabel;

        //Generated List
        private Dictionary<CustomerOrder, ScCheckBox> _orderCheckBoxDic = new Dictionary<CustomerOrder, ScCheckBox>();

        //Permanente ActivityIndicator
        private ActivityIndicator _activityIndicator; 

        public ArtikelRapenListOrders(Shop selectedMagazijn)
        {
            _selectedMagazijn = selectedMagazijn;
            // Taken from the running App, so the service must exist before this page is built.
            _dallatoApiService = App.Current.dallatoApiService;
            NavigationPage.SetHasNavigationBar(this, false);

            _layout = new StackLayout
            {
                BackgroundColor = Color.White,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Spacing = -0.5,
                Padding = 0
            };

            // BackButtonPressed is passed as the header's back action, so the header, the Vorige
            // button and the hardware back key all leave the page the same way.
            _layout.Children.Add((App.Current.viewService.CreateNavigation("Artikel rapen", Navigation, BackButtonPressed, true, true)));

            Label headerLabel = new Label { Text = "2. Kies een of meerdere orders", FontAttributes = FontAttributes.Bold };
            headerLabel.Margin = new Thickness(20, 20, 0, 0);


            Label magazijnLabel = new Label { Text = "Magazijn: " + selectedMagazijn.Description };
            magazijnLabel.Margin = new Thickness(20, 0, 20, 10);


            _layout.Children.Add(headerLabel);

            _layout.Children.Add(magazijnLabel);

            _table = new Grid
            {
                RowSpacing = 0,
                ColumnSpacing = 0,
                VerticalOptions = LayoutOptions.StartAndExpand,
                BackgroundColor = Color.LightGray,
            };

            // This first row definition is the header row that SetupGridTable fills.
            _table.RowDefinitions.Add(new RowDefinition { });
            // The four star widths add up to 12, so the columns get 1.5/12, 1.5/12, 7/12 and 2/12
            // of the width; on a 360 wide grid that is 45, 45, 210 and 60, giving the debtor name
            // the most room.
            _table.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.5, GridUnitType.Star) });
            _table.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.5, GridUnitType.Star) });
            _table.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(7, GridUnitType.Star) });
            _table.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
           

            Label infoTeRapenArtikelenLabel = new Label()
            {
                Text = "Te rapen artikelen",
                FontAttributes = FontAttributes.Bold,
                TextColor = Color.Black,
            };

            infoTeRapenArtikelenLabel.Margin = new Thickness(0, 0, 20, 0);
            infoTeRapenArtikelenLabel.VerticalOptions = LayoutOptions.EndAndExpand;
            infoTeRapenArtikelenLabel.HorizontalTextAlignment = TextAlignment.Center;
            infoTeRapenArtikelenLabel.VerticalTextAlignment = TextAlignment.Center;



            _totalItemsLabel = new Label()
            {
                Text =  "0",


            };
            _totalItemsLabel.VerticalOptions = LayoutOptions.EndAndExpand;
            _totalItemsLabel.HorizontalTextAlignment = TextAlignment.Center;
            _totalItemsLabel.VerticalTextAlignment = TextAlignment.Center;



            StackLayout resultStackLayout = new StackLayout()
            {
                VerticalOptions = LayoutOptions.End,
                Orientation = StackOrientation.Horizontal,
                Margin = new Thickness(20,10,20,10),
                Children =
            {
                infoTeRapenArtikelenLabel,
                _totalItemsLabel
            }
            };
            

            // Must run after the columns above exist and before FillTable adds order rows below
            // the header.
            SetupGridTable();

            _artikelRapenListOrdersLayout = new StackLayout()
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children =
                {
                    _table,resultStackLayout
                }
            };

            _nextBtn = App.Current.viewService.CreateDefaultButton("Volgende");
            // Selection is read from the checkboxes at click time, not tracked separately, so it
            // always matches what the user sees.
            _nextBtn.Clicked += (a, c) =>
            {
                //Pick selected orders
                var selectedOrders = _orderCheckBoxDic
                    .Where(x => x.Value.IsChecked)
                    .Select(x => x.Key).ToList();

                // With nothing ticked the user stays on this page and only gets a toast.
                if(selectedOrders.Count == 0)
                {
                    CrossToastPopUp.Current.ShowToastMessage("Kies tenminste een order");
                    return;
                }

                // PushAsync is not awaited, so the handler returns while the next page is still
                // being pushed.
                Navigation.PushAsync(new MagazijnLocatieSelectiePage(_selectedMagazijn, selectedOrders));
            };


            _backBtn = App.Current.viewService.CreateDefaultButton("Vorige");
            _backBtn.Clicked += (a, c) =>
            {
                BackButtonPressed();
            };

            _footerButtonLayout = new StackLayout
            { 
                 VerticalOptions = LayoutOptions.End,
                 HorizontalOptions = LayoutOptions.FillAndExpand,
                Padding = new Thickness(20, 0, 20, 20),
                Children = { _backBtn, _nextBtn },
                Orientation = StackOrientation.Horizontal
            };

            _scroll = new ScrollView
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                Content = _artikelRapenListOrdersLayout
            };

            // Stays visible above the table until FillTable has returned.
            _activityIndicator = new ActivityIndicator { IsRunning = true };
            

            _layout.Children.Add(_activityIndicator);
            _layout.Children.Add(_scroll);
            _layout.Children.Add(_footerButtonLayout);
            Content = _layout;

            //Async Update
            Device.BeginInvokeOnMainThread(async () =>
            {
                // FillTable catches its own fetch and build errors and pops the page itself, so
                // this catch only sees what escapes it; after a handled error the spinner is still
                // hidden.
                try
                {
                    await FillTable();
                
                    _activityIndicator.IsRunning = false;
                    _activityIndicator.IsVisible = false;
                }

                catch (Exception e)
                {
                    CrossToastPopUp.Current.ShowToastMessage(e.Message);
                    BackButtonPressed();
                }
            });
        }

        /// <summary>
        /// Fills row 0 with the headers; the checkbox column gets an empty white frame instead of
        /// text so the header cell is not left with the grid's light gray background.
        /// </summary>
        private void SetupGridTable()
        {
            _table.Children.Add(new Frame { Margin = 0, Padding = 1, CornerRadius = 0, HasShadow = false, BackgroundColor = Color.White }, 0, 0);
            _table.Children.Add(new Label
            {
                Text = "Order",
                FontAttributes = FontAttributes.Bold,
                FontSize = 12,
                BackgroundColor = Color.White
            }, 1, 0);

            _table.Children.Add(new Label
            {
                Text = "Debiteur",
                FontAttributes = FontAttributes.Bold,
                FontSize = 12,
                BackgroundColor = Color.White
            }, 2, 0);

            //Totaal besteld (numerieke waarde)
            _table.Children.Add(new Label
            {
                Text = "Totaal besteld",
                FontAttributes = FontAttributes.Bold,
                FontSize = 12,
                BackgroundColor = Color.White
            }, 3, 0);
        }

        /// <summary>
        /// async void because it is used as a plain callback; PopAsync(false) leaves without
        /// animation.
        /// </summary>
        private async void BackButtonPressed()
        {
            await Navigation.PopAsync(false);
        }


        /// <summary>
        /// Loads the orders and builds one row per order; any exception is shown as a toast and the
        /// page is popped instead of rethrowing.
        /// </summary>
        private async Task FillTable()
        {
            NavigationPage.SetHasNavigationBar(this, false);
            try
            {
                // The shop code of the selected shop decides which orders come back; the other two
                // arguments are passed through unchanged.
                List<CustomerOrder> orderList = await _dallatoApiService.GetCustomersOrder(_selectedMagazijn.ShopCode, "Pickbaar", true);

                double totalArtikels = 0;
                orderList.ForEach(item =>
                {
                    totalArtikels += item.TotalQuantityOrdered;
                });

                // A fresh map so only orders from this fetch can be selected; Add below throws if
                // two orders compare equal as keys, and that lands in the catch.
                _orderCheckBoxDic = new Dictionary<CustomerOrder, ScCheckBox>();

                for (int i = 0; i < orderList.Count; i++)
                {
                    var order = orderList[i];
                    // Unchecked at start, which matches the initial total of "0".
                    var checkbox = new ScCheckBox(false) { HorizontalOptions = LayoutOptions.Center };
                    _orderCheckBoxDic.Add(order, checkbox);

                    // One recognizer per row, added to all four cells of that row, so tapping
                    // anywhere in the row toggles the same checkbox.
                    var tapGestureRecognizer = new TapGestureRecognizer
                    {
                        NumberOfTapsRequired = 1
                    };

                    tapGestureRecognizer.Tapped += (sender, e) =>
                    {
                        // The checkbox is toggled first so the recount sees its new state; with
                        // ticked orders of 3 and 5 the label reads "8", and unticking the 5 makes
                        // it "3".
                        checkbox.CheckboxTapped(sender, e);
                        _totalItemsLabel.Text = CountTeRapenArtikels();
                    };

                    //Checkbox
                    var checkboxFrame = new Frame { Content = checkbox, Margin = 0, Padding = new Thickness(1,5), CornerRadius = 0, HasShadow = false, HorizontalOptions = LayoutOptions.FillAndExpand, BackgroundColor = Color.White };
                    checkboxFrame.GestureRecognizers.Add(tapGestureRecognizer);
                    // Each order gets its own row definition; with i = 0 the cells go into row 1,
                    // just under the header.
                    this._table.RowDefinitions.Add(new RowDefinition { });
                    this._table.Children.Add(checkboxFrame, 0, i + 1);

                    var orderNumberFrame = new Frame();
                    orderNumberFrame.Content =
                    new Label
                    {
                        Text = order.InternalOrderNr.ToString(),
                        VerticalOptions = LayoutOptions.Center,
                        FontSize = 11
                    };

                    orderNumberFrame.Margin = 0;
                    orderNumberFrame.Padding = new Thickness(1, 5);
                    orderNumberFrame.CornerRadius = 0;
                    orderNumberFrame.HasShadow = false;
                    orderNumberFrame.BackgroundColor = Color.White;

                    orderNumberFrame.GestureRecognizers.Add(tapGestureRecognizer);
                    // Same white borderless frame style as the other cells, so the row reads as
                    // one strip and the tap covers the whole cell.
                    this._table.Children.Add(orderNumberFrame, 1, i + 1);



                    var debtorFrame = new Frame();
                    debtorFrame.Content = new Label
                    {
                        Text = order.CustomerName,
                        VerticalTextAlignment = TextAlignment.Center,
                        FontSize = 11
                    };
                    debtorFrame.Margin = 0;
                    debtorFrame.Padding = new Thickness(1, 5);
                    debtorFrame.CornerRadius = 0;
                    debtorFrame.HasShadow = false;
                    debtorFrame.BackgroundColor = Color.White;
                    debtorFrame.BorderColor = Color.White;
                    debtorFrame.GestureRecognizers.Add(tapGestureRecognizer);
                    this._table.Children.Add(debtorFrame, 2, i + 1);

                    var allItemsOrderedFrame = new Frame()
                    {
                        Content = new Label
                        {
                            Text = order.TotalQuantityOrdered.ToString(),
                            HorizontalTextAlignment = TextAlignment.Center,
                            VerticalTextAlignment = TextAlignment.Center,
                            FontSize = 11,
                            FontAttributes = FontAttributes.Bold,
                        }
                    };

                    allItemsOrderedFrame.Margin = 0;
                    allItemsOrderedFrame.Padding = new Thickness(1, 5);
                    allItemsOrderedFrame.CornerRadius = 0;
                    allItemsOrderedFrame.HasShadow = false;
                    allItemsOrderedFrame.BackgroundColor = Color.White;
                    allItemsOrderedFrame.GestureRecognizers.Add(tapGestureRecognizer);
                    // Last of the four cells of this row, in the right-hand total column.
                    this._table.Children.Add(allItemsOrderedFrame, 3, i + 1);
                }



            }
            catch (Exception e)
            {
                // The toast shows the exception message directly, then the page is left; return
                // ends the method without building further rows.
                CrossToastPopUp.Current.ShowToastMessage(e.Message);
                BackButtonPressed();
                return;
            }
        }


        private string CountTeRapenArtikels()
        {
            // Sums TotalQuantityOrdered over the checked entries only; with none checked the sum
            // is 0 and the label shows "0".
            return _orderCheckBoxDic.Where(x=>x.Value.IsChecked).Select(x=>x.Key).Sum(x=>x.TotalQuantityOrdered).ToString();
        }


        /// <summary>
        /// Handles the hardware back key: returning true marks it as handled so the default
        /// navigation does not also run, and the page is popped through BackButtonPressed instead.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            this.BackButtonPressed();
            return true;
        }

    }
}
