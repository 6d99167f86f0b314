/*
 * Shows a screen where an order number is typed, looks that order up through the API service when
 * the entry loses focus, and fills a grid with its line count, supplier, status and date. The
 * constructor builds the layout and keeps the entry, loading image, button, grid and value labels
 * in fields so GetOrderControle and CleanUpPage can reach them later. The fetched Order is stored
 * in the public order field, which the button handler passes on to OrderControleArtikelPage. Any
 * edit to the entry disables the button, and only focus leaving the entry starts a new lookup.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using GaltaTia.DataModels;

namespace GaltaTia.Views.Scannen
{
    public class OrderControlePage : ContentPage
    {
        private Image loadingimage;
        private Entry ordernrEntry;
        private Button controlleerOrderButton;
        private Grid grid;
        private Label aantalArtikelenLabelResult;
        private Label supplierLabelResult;
        private Label statusOrderResult;
        private Label datumResult;
        /// <summary>
        /// Set on the background task in GetOrderControle and read by the button handler; it stays
        /// null until a lookup returns, and a failed lookup leaves the previous order in place
        /// because the assignment is never reached.
        /// </summary>
        public Order order;

        public OrderControlePage()
        {
            NavigationPage.SetHasNavigationBar(this, false);

            // The navigation bar from viewService is the first child; screenBox is appended at the
            // end of the constructor, so it sits below the bar.
            StackLayout layout = new StackLayout
            {
                BackgroundColor = Color.White,
                Spacing = -0.5,
                Padding = new Thickness(0, 0),
                Children =
                {
                    App.Current.viewService.CreateNavigation("Order controle", Navigation, null, true, true),
                },
            };

            //*****************
            //Ordernr
            //*****************
            StackLayout ordernrBox = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Spacing = 0,
                Padding = new Thickness(0, 0),
                Margin = new Thickness(0,0,0,20),
                Children =
                {
                    (ordernrEntry = new Entry
                    {
                        Keyboard = Keyboard.Numeric,
                        Placeholder = "1",
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                    }),
                    (loadingimage = new Image{Source = "loading.png", WidthRequest = 20, HeightRequest = 20,IsVisible = false, HorizontalOptions= LayoutOptions.Fill}),
                },
            };

            // The request runs once per editing session rather than on each keystroke. Since
            // TextChanged only disables the button, the grid can still show the previous order
            // while the text differs, until the entry loses focus again.
            ordernrEntry.Unfocused += GetOrderControle;
            ordernrEntry.TextChanged += (sender, e) => {
                controlleerOrderButton.IsEnabled = false;
            };

            //*****************
            //Grid voor resultaat
            //*****************
            grid = new Grid {
                ColumnDefinitions =
                 {
                    new ColumnDefinition {Width = GridLength.Auto},
                    new ColumnDefinition { Width = GridLength.Star }
                 },
                RowDefinitions =
                {
                    new RowDefinition {Height = GridLength.Auto},
                    new RowDefinition {Height = GridLength.Auto},
                    new RowDefinition {Height = GridLength.Auto},
                    new RowDefinition {Height = GridLength.Auto},
                },

                VerticalOptions = LayoutOptions.FillAndExpand,
                RowSpacing = 5,
                IsVisible = false,
            };

            Label aantalRegelsLabel = App.Current.viewService.CreateDefaultLabel("Aantal regels: ");
            aantalRegelsLabel.FontAttributes = FontAttributes.Bold;
            Label leverancierLabel = App.Current.viewService.CreateDefaultLabel("Leverancier: ");
            leverancierLabel.FontAttributes = FontAttributes.Bold;
            Label statusLabel = App.Current.viewService.CreateDefaultLabel("Status: ");
            statusLabel.FontAttributes = FontAttributes.Bold;
            Label datumLabel = App.Current.viewService.CreateDefaultLabel("Datum: ");
            datumLabel.FontAttributes = FontAttributes.Bold;

            // The value labels start empty, are end-aligned in the star column and have a 4-unit
            // right margin, so the values line up on the right edge.
            aantalArtikelenLabelResult = App.Current.viewService.CreateDefaultLabel("");
            aantalArtikelenLabelResult.FontAttributes = FontAttributes.Bold;
            aantalArtikelenLabelResult.Margin = new Thickness(0, 0, 4, 0);
            aantalArtikelenLabelResult.HorizontalOptions = LayoutOptions.End;
            supplierLabelResult = App.Current.viewService.CreateDefaultLabel("");
            supplierLabelResult.FontAttributes = FontAttributes.Bold;
            supplierLabelResult.Margin = new Thickness(0, 0, 4, 0);
            supplierLabelResult.HorizontalOptions = LayoutOptions.End;
            statusOrderResult = App.Current.viewService.CreateDefaultLabel("");
            statusOrderResult.FontAttributes = FontAttributes.Bold;
            statusOrderResult.Margin = new Thickness(0, 0, 4, 0);
            statusOrderResult.HorizontalOptions = LayoutOptions.End;
            datumResult = App.Current.viewService.CreateDefaultLabel("");
            datumResult.FontAttributes = FontAttributes.Bold;
            datumResult.Margin = new Thickness(0, 0, 4, 0);
            datumResult.HorizontalOptions = LayoutOptions.End;

            grid.Children.Add(aantalRegelsLabel, 0, 0);
            grid.Children.Add(leverancierLabel,0,1);
            grid.Children.Add(statusLabel,0,2);
            grid.Children.Add(datumLabel,0,3);
            grid.Children.Add(aantalArtikelenLabelResult,1,0);
            grid.Children.Add(supplierLabelResult,1,1);
            grid.Children.Add(statusOrderResult,1,2);
            grid.Children.Add(datumResult,1,3);

            StackLayout infoBox = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Spacing = 0,
                Padding = new Thickness(0, 0, 0, 20),
                Children =
                {
                    App.Current.viewService.CreateDefaultLabel("Ordernummer"),
                    ordernrBox,
                    grid,
                },
            };

            //*****************
            //Knop voor volgende pagina
            //*****************
            controlleerOrderButton =  App.Current.viewService.CreateDefaultButton("Controleer order");
            // Starts disabled. Nowhere in this file is it set to true directly; this file only
            // turns it off, on edits and in CleanUpPage.
            controlleerOrderButton.IsEnabled = false;
            // Passes whatever order holds at click time, which can be an order from an earlier
            // lookup.
            controlleerOrderButton.Clicked += async (sender, e) => {
                await Navigation.PushAsync(new OrderControleArtikelPage(order), false);
            };

    
            StackLayout buttonBox = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.End,
                Spacing = 0,
                Children =
                {
                    controlleerOrderButton
                }
            };

            // The infoBox expands to fill the space, so buttonBox, aligned to End, ends up at the
            // bottom inside the 20-unit padding.
            StackLayout screenBox = new StackLayout
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Spacing = 0,
                Padding = new Thickness(20),
                Children =
                {
                    infoBox,
                    buttonBox,
                }
            };

            layout.Children.Add(screenBox);
            Content = layout;

           
        }

        /// <summary>
        /// Unfocused handler. With empty text it resets the page through CleanUpPage. Otherwise it
        /// hides the grid, calls the loading service with true, fetches the order off the UI
        /// thread, posts the label updates to the main thread, and then calls the loading service
        /// with false using the same image and lists.
        /// </summary>
        private async void GetOrderControle(object sender, EventArgs x) {

            if (!string.IsNullOrEmpty(ordernrEntry.Text))
            {
                // These single-item lists are handed to the loading service both before and after
                // the request.
                List<Button> buttons = new List<Button>
                {
                    controlleerOrderButton
                };

                List<Entry> entries = new List<Entry>
                {
                    ordernrEntry
                };

                // Hidden first so the previous order's values are not shown while the new one is
                // loading.
                grid.IsVisible = false;

                App.Current.loadingService.EnableDisableButtonsEntries(true, loadingimage, buttons, entries);

                App.Current.loadingService.ShowLoading(loadingimage);

                // Task.Run moves the API call off the UI thread. Awaiting it keeps the closing
                // loading-service call from running until the task, including its catch block, has
                // finished.
                await System.Threading.Tasks.Task.Run(async () =>
                {
                    try
                    {
                        Order orderItem = await App.Current.dallatoApiService.GetOrderControlArticles(ordernrEntry.Text);
                        order = orderItem;
                        // Labels are changed on the UI thread, so the update is posted there. For
                        // example, an order with 3 lines shows "3", and its date appears in the
                        // current culture's short date format.
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            aantalArtikelenLabelResult.Text = order.Lines.Count.ToString();
                            supplierLabelResult.Text = order.Supplier;
                            statusOrderResult.Text = order.Status;
                            datumResult.Text = order.Date.ToShortDateString();
                            grid.IsVisible = true;
                        });

                    } catch(Exception e)
                    {
                        // The alert shows only the exception message. The grid stays hidden
                        // because it was hidden before the request.
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            Application.Current.MainPage.DisplayAlert("Error", e.Message, "OK");
                            // Reassigns the captured local buttons, which is the list that the
                            // call after the await passes to the loading service.
                            buttons = new List<Button>();
                        });
                    }
                });

                App.Current.loadingService.EnableDisableButtonsEntries(false, loadingimage, buttons, entries);
            }
            else
            {
                // Also reached when the text was cleared: the grid is hidden and the button
                // disabled.
                CleanUpPage();
            }
        }

        /// <summary>
        /// Public reset to the empty state. Clearing the text also raises TextChanged, which
        /// disables the button as well.
        /// </summary>
        public void CleanUpPage()
        {
            grid.IsVisible = false;
            ordernrEntry.Text = string.Empty;
            controlleerOrderButton.IsEnabled = false;
        }
    }
}
