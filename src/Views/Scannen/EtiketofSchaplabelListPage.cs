/*
 * Shows a list of EAN codes with label quantities, lets the user copy, edit or remove rows, and
 * sends the whole list as products to a web API. The constructor builds a fixed layout around the
 * caller's ObservableCollection, and the list view binds to it directly. DeleteFromList and
 * EditList change that collection and then refresh the row count and the send button through
 * printLineValidator. Sending runs on a background task and queues every UI change back to the
 * main thread. The loading image's visibility serves as the busy flag that OnBackButtonPressed
 * checks.
 */
using System;
using GaltaTia.ViewModels;
using Xamarin.Forms;
using System.Collections.ObjectModel;
using System.Linq;
using System.Globalization;
using GaltaTia.Interfaces;
using System.Threading.Tasks;
using Plugin.Toast;
using System.Collections.Generic;
using GaltaTia.Services;
using GaltaTia.DataModels;
using Plugin.Clipboard;

namespace GaltaTia.Views.Scannen
{
    public class EtiketofSchaplabelListPage : ContentPage
    {
        #region | Fields |
        StackLayout layout;
        StackLayout tableheaderLayout;
        StackLayout footerLayout;
        Label eancodeHeaderLabel;
        Label aantalHeaderLabel;
        Label aantalRegelsLabel;
        Image loadingImage;
        Button communiceerButton;
        ListView listView;
        /// <summary>
        /// Bound as the ListView's ItemsSource, so Add, Remove and Clear on it show in the list
        /// without further work; EditList resets ItemsSource after changing a row's amount.
        /// </summary>
        ObservableCollection<EtiketofSchaplabelListRow> PrintLines;
        Grid grid;
        BoxView seperator;
        #endregion

        public EtiketofSchaplabelListPage(ObservableCollection<EtiketofSchaplabelListRow> printLines)
        {
            //Hide the navigation bar
            NavigationPage.SetHasNavigationBar(this, false);

            // The reference is kept, not copied, so rows removed or cleared here also disappear
            // from the collection the caller holds.
            PrintLines = printLines;

            // A spacing of -0.5 makes adjacent children overlap by half a unit, so no gap shows
            // between header, separator and grid.
            layout = new StackLayout()
            {
                BackgroundColor = Color.White,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Spacing = -0.5,
                Padding = 0
            };
            tableheaderLayout = new StackLayout()
            {
                Orientation = StackOrientation.Horizontal,
                Padding = new Thickness(20, 0),
                HeightRequest = 60,
                MinimumHeightRequest=60
            };
            eancodeHeaderLabel = new Label()
            {
                FontSize = 16,
                Margin=new Thickness(4,0,0,0),
                TextColor = Color.Black,
                Text = "Eancode",
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand
            };
            aantalHeaderLabel = new Label()
            {
                FontSize = 16,
                Margin = new Thickness(0, 0, 37, 0),
                TextColor = Color.Black,
                Text = "Aantal",
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.CenterAndExpand
            };
            tableheaderLayout.Children.Add(eancodeHeaderLabel);
            tableheaderLayout.Children.Add(aantalHeaderLabel);

            //If no list was passed this prevents a NULL Exception
            if (PrintLines == null)
            {
                PrintLines = new ObservableCollection<EtiketofSchaplabelListRow>();
            }
            // With an empty list the button starts disabled and the count reads zero.
            communiceerButton = App.Current.viewService.CreateDefaultButton("Communiceren");
            // The handler is attached regardless of the list; only the enabled flag decides
            // whether a tap reaches SendDataToServer.
            communiceerButton.Clicked += SendDataToServer;
            //If PrintLines is empty disable the button so you cant send data to server
            if (PrintLines.Count != 0)
            {
                communiceerButton.IsEnabled = true;
            }
            else
            {
                communiceerButton.IsEnabled = false;
            }

            seperator = App.Current.viewService.CreateSeperator(false, 3);

            // DeleteFromList and EditList rebuild this text from PrintLines.Count; with 3 rows it
            // reads "Aantal regels: 3".
            aantalRegelsLabel = new Label()
            {
                Text = "Aantal regels: " + PrintLines.Count.ToString(),
                Margin = new Thickness(0, 10),
                FontSize = 16,
                TextColor = Color.Black,
                VerticalOptions = LayoutOptions.Center,
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.CenterAndExpand
            };

            footerLayout = new StackLayout()
            {
                Padding = new Thickness(20, 0, 20, 20),
                VerticalOptions = LayoutOptions.End,
                Spacing = 0
            };
            footerLayout.Children.Add(aantalRegelsLabel);
            footerLayout.Children.Add(communiceerButton);

            // OnBackButtonPressed treats this image being visible as a send in progress; its
            // visibility is switched by the loading service calls in SendDataToServer.
            loadingImage = new Image()
            {
                Source = ImageSource.FromFile("loading.png"),
                WidthRequest = 40,
                HeightRequest = 40,
                Margin = 10,
                IsVisible = false,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand
            };
            // Rows render through EtiketofSchaplabelListCell at a fixed height of 60. Selection is
            // off, so taps are handled only through ItemTapped.
            listView = new ListView()
            {
                RowHeight = 60,
                ItemTemplate = new DataTemplate(typeof(EtiketofSchaplabelListCell)),
                SelectionMode = ListViewSelectionMode.None,
                ItemsSource = PrintLines,
                SeparatorVisibility = SeparatorVisibility.None,
                VerticalOptions = LayoutOptions.FillAndExpand,

            };
            listView.ItemTapped += OnItemSelected;

            // The star row gives the list all remaining height, while the separator and footer
            // take only what they need, which keeps the button at the bottom.
            grid = new Grid()
            {
                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Star },
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto }
                },
                VerticalOptions = LayoutOptions.FillAndExpand,
                RowSpacing = 0
            };
            grid.Children.Add(listView, 0, 0);
            // The image shares the list's cell, so when shown it sits over the list instead of
            // taking extra space.
            grid.Children.Add(loadingImage, 0, 0);
            grid.Children.Add(seperator, 0, 1);
            grid.Children.Add(footerLayout, 0, 2);

            //Add children to the layout
            layout.Children.Add(App.Current.viewService.CreateNavigation("Label printen", this.Navigation));
            layout.Children.Add(tableheaderLayout);
            layout.Children.Add(App.Current.viewService.CreateSeperator(true, 3));
            layout.Children.Add(grid);

            //Set the page content
            Content = layout;
        }
        /// <summary>
        /// Asks the user to confirm, then removes the first row with this eancode, refreshes the
        /// count and button, and pops one page off the navigation stack. Returns the user's answer
        /// when a row matches; when none matches it returns false without asking.
        /// </summary>
        public async Task<bool> DeleteFromList(string eancode)
        {
            if (PrintLines.Contains(PrintLines.Where(e => e.eancode == eancode).FirstOrDefault()))
            {
                bool validation = await Application.Current.MainPage.DisplayAlert("Let op", "Weet u zeker dat u voor dit artikel geen label wilt printen?", "Ja", "Nee");
                if (validation)
                {
                    // Only the first row with that code is removed; other rows with the same code
                    // stay.
                    PrintLines.Remove(PrintLines.Where(e => e.eancode == eancode).First());
                    aantalRegelsLabel.Text = "Aantal regels: " + PrintLines.Count.ToString();
                    printLineValidator();
                    Navigation.PopAsync();
                }
                return validation;
            }
            return false;
        }
        /// <summary>
        /// Opens the edit page without animation for the first row matching eancode; with no match
        /// nothing happens.
        /// </summary>
        public async Task EditListPage(string eancode)
        {
            //Filter out the product based on the eancode
            EtiketofSchaplabelListRow editRow = PrintLines.Where(e => e.eancode == eancode).FirstOrDefault();
            if (editRow != null)
            {
                //If the row is found then show the edit page with the correct data
                await Navigation.PushAsync(new EtiketofSchaplabelListEditPage(editRow), false);
            }
        }
        public async Task<bool> EditList(string eancode, string amount)
        {
            // amount is parsed with invariant culture, so "1.5" means one and a half. Zero or a
            // negative amount such as "0" or "-2" is treated as a removal and goes through the
            // confirmation in DeleteFromList, whose result is returned.
            if (decimal.Parse(amount, CultureInfo.InvariantCulture) <= 0)
            {
                return await DeleteFromList(eancode);
            }
            // The amount is stored in its string form, and only the first matching row changes.
            PrintLines.Where(e => e.eancode == eancode).FirstOrDefault().aantal = amount;
            aantalRegelsLabel.Text = "Aantal regels: " + PrintLines.Count.ToString();
            //Hack voor ListView om te refreshen
            listView.ItemsSource = null;
            // Assigning null and then the same collection makes the list view rebuild its cells,
            // so the changed amount appears.
            listView.ItemsSource = PrintLines;
            printLineValidator();
            return true;
        }

        /// <summary>
        /// An empty list disables sending. Otherwise the row that is now first, for example after
        /// the top row was deleted, has its hasSeperator flag cleared.
        /// </summary>
        private void printLineValidator()
        {
            if (PrintLines.Count == 0)
            {
                communiceerButton.IsEnabled = false;
            }
            else
            {
                if (PrintLines[0].hasSeperator)
                {
                    PrintLines[0].hasSeperator = false;
                }
            }
        }
        /// <summary>
        /// The utility service decides whether the tap counts as single or double and calls the
        /// matching handler.
        /// </summary>
        void OnItemSelected(object sender, ItemTappedEventArgs args)
        {
            App.Current.utilityService.TapOrDoubleTapEvent
            (
                args,
                SingleTapped,
                DoubleTapped
            );
        }
        /// <summary>
        /// Copies the tapped row's eancode to the clipboard and confirms with a toast. The cast
        /// relies on every item being an EtiketofSchaplabelListRow, which holds because ItemsSource
        /// is only ever set to PrintLines.
        /// </summary>
        private void SingleTapped(ItemTappedEventArgs args)
        {
            if (args.Item != null)
            {
                //When a row is clicked text will be copied
                Device.BeginInvokeOnMainThread(() =>
                {
                    CrossClipboard.Current.SetText(((EtiketofSchaplabelListRow)args.Item).eancode);
                    CrossToastPopUp.Current.ShowToastMessage("Eancode gekopieerd");
                });
            }
        }
        /// <summary>
        /// A double tap on a row leaves this page without animation; items of any other type do
        /// nothing.
        /// </summary>
        private void DoubleTapped(ItemTappedEventArgs args)
        {
            if (args.Item != null)
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    if (args.Item.GetType() == typeof(EtiketofSchaplabelListRow))
                    {
                        await Navigation.PopAsync(false);
                    }
                });
            }
        }
        /// <summary>
        /// Checks the connection on a background task, turns each row into a Product and posts them
        /// all in one call, queuing every UI change to the main thread. On success the list is
        /// cleared and the page closes. On any exception an error dialog appears and the list is
        /// kept. Both paths end by restoring the button state and the back button.
        /// </summary>
        private void SendDataToServer(object sender, EventArgs e)
        {
            // Disabled at once, so a second tap cannot start a second send.
            communiceerButton.IsEnabled = false;
            Task.Run(async () =>
            {
                if (DependencyService.Get<IConnectionManager>().IsConnected())
                {
                    // Only this button is handed to the loading service; no entries are involved,
                    // hence the empty entry lists.
                    var buttons = new List<Button>() { communiceerButton };
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        // Hiding the shared back button stops the user from leaving the page while
                        // the request runs.
                        ViewService.backbutton.IsVisible = false;
                        App.Current.loadingService.EnableDisableButtonsEntries(true, loadingImage, buttons, new List<Entry>());
                        App.Current.loadingService.ShowLoading(loadingImage);
                    });
                    //Post the data to the webservices, only if all data in the list has been processed succesfully the list willl be cleared and the successmessage can be shown
                    try
                    {
                        List<Product> productList = new List<Product>();
                        User user = App.Current.databaseService.GetUser();
                        foreach (EtiketofSchaplabelListRow row in PrintLines)
                        {
                            // aantal is parsed with invariant culture and truncated toward zero,
                            // so "2.7" becomes 2. A value that does not parse throws here and
                            // lands in the catch before anything is sent. BranchIdentifier comes
                            // from the stored user's DefaultShop.
                            Product product = new Product
                            {
                                Eancode = row.eancode,
                                Etiket = true,
                                EtiketQuantity = (int)decimal.Parse(row.aantal, CultureInfo.InvariantCulture),
                                BranchIdentifier = user.DefaultShop
                            };
                            productList.Add(product);
                        }

                        // All rows go in one call; if it throws, PrintLines is left untouched so
                        // the user can send again.
                        await App.Current.dallatoApiService.SendStockCorrection(productList);

                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            CrossToastPopUp.Current.ShowToastMessage("Labels worden geprint");
                            // The list is cleared only after the call has completed without an
                            // exception.
                            PrintLines.Clear();
                            App.Current.loadingService.EnableDisableButtonsEntries(false, loadingImage, buttons, new List<Entry>());
                            Navigation.PopAsync();
                        });
                    }
                    catch (Exception)
                    {
                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            await Application.Current.MainPage.DisplayAlert("Error", "Er is iets fout gegaan bij het versturen naar de printer", "OK");
                        });
                    }
                    // Runs after both the success path and the error path, restoring the button
                    // and showing the back button again.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        App.Current.loadingService.EnableDisableButtonsEntries(false, loadingImage, buttons, new List<Entry>());
                        ViewService.backbutton.IsVisible = true;
                    });
                }
                else
                {
                    // With no connection nothing is sent: the button is enabled again and the
                    // loading state is left as it was.
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        communiceerButton.IsEnabled = true;
                        await Application.Current.MainPage.DisplayAlert("Error", "U bent niet verbonden met het internet", "OK");
                    });
                }
            });
        }
        /// <summary>
        /// Always returns true, so the system back press never closes the page by itself. The page
        /// is popped only when the loading image is hidden, meaning no send is in progress.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                if (loadingImage.IsVisible)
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
