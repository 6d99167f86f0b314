/*
 * Shows the rows collected on an InventariserenPage as a list, lets the user copy, reopen or
 * delete rows that are not yet sent, and sends all unsent rows to the server under the inventory
 * code and user name. The constructor stores the row collection it is given as ArticleLines, so
 * removals and clears made here also change the caller's collection. Taps go through the utility
 * service to SingleTapped or DoubleTapped, while DeleteFromList is public and also calls into the
 * previous page and the local database. During a send the loading image is shown, and
 * OnBackButtonPressed uses its visibility to refuse leaving the page.
 */
using GaltaTia.DataModels;
using GaltaTia.Interfaces;
using GaltaTia.Services;
using GaltaTia.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace GaltaTia.Views.Scannen
{
    public class InventariserenListPage : ContentPage
    {
        private StackLayout layout, tableheader, footer;
        private Label eancodeHeaderLabel, schaplabelprintenHeaderLabel, aantalHeaderLabel, aantalArtikelenLabel;
        private Image loadingImage;
        private Button communiceerButton;
        private ListView listView;

        /// <summary>
        /// Holds the passed collection itself, not a copy, and is replaced by a new empty
        /// collection only when null was passed.
        /// </summary>
        private ObservableCollection<InventariserenListRow> ArticleLines;
        InventariserenPage inventariserenPage;
        private Grid grid;
        private string Code;
        private string Name;
        /// <summary>
        /// Starts true and is set to false only when a row is added to an empty list. Nothing here
        /// sets it back, so that row and any added after it in the constructor loop get no
        /// separator.
        /// </summary>
        private bool hasSeperator = true;

        /// <summary>
        /// code and name are kept for the send, where code selects the inventory and name fills the
        /// User field of each sent row. prevpage is the page that double-taps, deletes and sends
        /// update.
        /// </summary>
        public InventariserenListPage(string code, string name, ObservableCollection<InventariserenListRow> articleLines, InventariserenPage prevpage)
        {
            NavigationPage.SetHasNavigationBar(this, false);

            Code = code;
            Name = name;
            ArticleLines = articleLines;
            inventariserenPage = prevpage;

            layout = new StackLayout
            {
                BackgroundColor = Color.White,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Spacing = -0.5,
                Padding = 0
            };

            tableheader = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Padding = new Thickness(20, 0, 20, 0),
                HeightRequest = 60,
                MinimumHeightRequest = 60
            };

            eancodeHeaderLabel = new Label
            {
                FontSize = 16,
                Margin = new Thickness(4, 0, 0, 0),
                TextColor = Color.Black,
                Text = "Eancode",
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand
            };

            schaplabelprintenHeaderLabel = new Label
            {
                FontSize = 16,
                Margin = new Thickness(0, 0, 0, 0),
                TextColor = Color.Black,
                Text = "Schaplabel",
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand
            };

            aantalHeaderLabel = new Label
            {
                FontSize = 16,
                Margin = new Thickness(0, 0, 37, 0),
                TextColor = Color.Black,
                Text = "Aantal",
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.CenterAndExpand
            };

            tableheader.Children.Add(eancodeHeaderLabel);
            tableheader.Children.Add(schaplabelprintenHeaderLabel);
            tableheader.Children.Add(aantalHeaderLabel);

            // Checken of er een artikel met dezelfde eanCode al inde lijst staat

            if (ArticleLines == null)
            {
                ArticleLines = new ObservableCollection<InventariserenListRow>();
            }

            // Merges the passed rows by eancode: a row whose eancode is already present overwrites
            // that row's aantal, and a new eancode is appended as a copy.
            foreach (InventariserenListRow product in articleLines)
            {
                // A FirstOrDefault result of null fails the type test, so only an existing row
                // with the same eancode takes this branch.
                if (ArticleLines.FirstOrDefault(a => a.eancode == product.eancode) is InventariserenListRow)
                {
                    ArticleLines.FirstOrDefault(a => a.eancode == product.eancode).aantal = product.aantal;
                }
                else
                {
                    if (ArticleLines.Count == 0)
                    {
                        hasSeperator = false;
                    }
                    // The copy takes the current hasSeperator value; aantal goes through ToString
                    // so it is stored as text.
                    ArticleLines.Add(new InventariserenListRow
                    {
                        eancode = product.eancode,
                        schaplabelPrinten = product.schaplabelPrinten,
                        aantal = product.aantal.ToString(),
                        hasSeperator = hasSeperator
                    });
                }
            }
            communiceerButton = App.Current.viewService.CreateDefaultButton("Communiceren");
            communiceerButton.Clicked += SendDataToServer;

            // Sending an empty list is blocked; DeleteFromList disables the button again when the
            // last row is removed.
            if (ArticleLines.Count != 0)
            {
                communiceerButton.IsEnabled = true;
            }
            else
            {
                communiceerButton.IsEnabled = false;
            }

            var seperator = App.Current.viewService.CreateSeperator(false, 3);

            aantalArtikelenLabel = new Label
            {
                Text = "Aantal regels: " + ArticleLines.Count.ToString(),
                Margin = new Thickness(0, 10, 0, 10),
                FontSize = 16,
                TextColor = Color.Black,
                VerticalTextAlignment = TextAlignment.Center,
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
            };

            footer = new StackLayout
            {
                Padding = new Thickness(20, 0, 20, 20),
                VerticalOptions = LayoutOptions.End,
                Spacing = 0
            };
            footer.Children.Add(aantalArtikelenLabel);
            footer.Children.Add(communiceerButton);

            loadingImage = new Image
            {
                Source = "loading.png",
                WidthRequest = 40,
                HeightRequest = 40,
                Margin = 10,
                IsVisible = false,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand
            };

            // Rows are ordered by status, and false sorts before true, so unsent rows show above
            // rows already sent.
            listView = new ListView
            {
                RowHeight = 60,
                ItemTemplate = new DataTemplate(typeof(InventariserenListCell)),
                SelectionMode = ListViewSelectionMode.None,
                ItemsSource = ArticleLines.OrderBy(aL => aL.status),
                SeparatorVisibility = SeparatorVisibility.None,
                VerticalOptions = LayoutOptions.FillAndExpand
            };

            listView.ItemTapped += OnItemSelected;

            grid = new Grid
            {
                RowDefinitions = {
                    new RowDefinition { Height = GridLength.Star },
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto }
                },
                VerticalOptions = LayoutOptions.FillAndExpand,
                RowSpacing = 0
            };

            grid.Children.Add(listView, 0, 0);
            // The loading image shares grid row 0 with the list, so it is drawn over the list
            // instead of taking extra space.
            grid.Children.Add(loadingImage, 0, 0);
            grid.Children.Add(seperator, 0, 1);
            grid.Children.Add(footer, 0, 2);

            layout.Children.Add(App.Current.viewService.CreateNavigation("Inventariseren", Navigation));
            layout.Children.Add(tableheader);
            layout.Children.Add(App.Current.viewService.CreateSeperator(true, 3));
            layout.Children.Add(grid);

            Content = layout;
        }

        /// <summary>
        /// Rows with status true are treated as already sent and are locked; the toast says so and
        /// no tap handling runs.
        /// </summary>
        private void OnItemSelected(object sender, ItemTappedEventArgs args)
        {
            if (((InventariserenListRow)args.Item).status)
            {
                Plugin.Toast.CrossToastPopUp.Current.ShowToastMessage("Dit artikel kan niet aangepast worden omdat deze al is doorgestuurd naar de inventarisatie");
                return;
            }
            else
            {
                // The utility service decides whether the tap is a single or a double tap and
                // calls the matching handler with the same args.
                App.Current.utilityService.TapOrDoubleTapEvent(args, SingleTapped, DoubleTapped);
            }
        }

        /// <summary>
        /// Copies the row's eancode to the clipboard. The clipboard and toast calls are posted to
        /// the main thread.
        /// </summary>
        private void SingleTapped(ItemTappedEventArgs args)
        {
            if (args.Item != null)
            {

                Device.BeginInvokeOnMainThread(() =>
                {
                    Plugin.Clipboard.CrossClipboard.Current.SetText(((InventariserenListRow)args.Item).eancode);
                    Plugin.Toast.CrossToastPopUp.Current.ShowToastMessage("Eancode gekopieerd");
                });
            }
        }

        /// <summary>
        /// Reopens the tapped row for editing on the previous page. That page is popped back to
        /// first, without animation, and then gets its switch turned off and the row bound as
        /// context for its tableRowLayout.
        /// </summary>
        private void DoubleTapped(ItemTappedEventArgs args)
        {
            if (args.Item != null)
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    if (args.Item.GetType() == typeof(InventariserenListRow))
                    {
                        await Navigation.PopAsync(false);
                        inventariserenPage.automatischOphogenSwitch.IsToggled = false;
                        inventariserenPage.tableRowLayout.BindingContext = (InventariserenListRow)args.Item;
                        inventariserenPage.ToggleSwitch(false);
                    }
                });
            }
        }

        /// <summary>
        /// Deletes only an unsent row. When no unsent row has this eancode, item is null, Contains
        /// returns false, and the "already sent" alert is shown.
        /// </summary>
        public async Task DeleteFromList(string eancode)
        {
            var item = ArticleLines.Where(x => x.eancode == eancode && x.status == false).FirstOrDefault();
            if (ArticleLines.Contains(item))
            {
                bool deleteDecision = await Xamarin.Forms.Application.Current.MainPage.DisplayAlert("Let op", "Weet je zeker dat je het artikel met eancode: " + eancode + " wilt verwijderen?", "Ja", "Nee");

                if (deleteDecision)
                {
                    // The same query runs again after the confirmation await, and First expects
                    // the row to still be present.
                    ArticleLines.Remove(ArticleLines.Where(x => x.eancode == eancode && x.status == false).First());
                    // The row is also removed from the previous page and, by eancode, from the
                    // local database, so all three stay in line.
                    inventariserenPage.RemoveDeletedArticle(eancode);
                    aantalArtikelenLabel.Text = "Aantal regels: " + ArticleLines.Count.ToString();

                    App.Current.databaseService.RemoveProductByEancode(eancode);

                    // An empty list disables sending. Otherwise the new top row loses its
                    // separator so that no line shows above the first row.
                    if (ArticleLines.Count == 0)
                    {
                        communiceerButton.IsEnabled = false;
                    }
                    else if (ArticleLines[0].hasSeperator)
                    {
                        ArticleLines[0].hasSeperator = false;
                    }

                    // After a confirmed delete the page closes, and the call is not awaited.
                    Navigation.PopAsync();
                }
            }
            else
            {
                App.Current.MainPage.DisplayAlert("Error", "Artikel kan niet verwijderd worden omdat deze al is doorgestuurd naar de inventarisatie.", "OK");
            }
        }

        private void SendDataToServer(Object sender, EventArgs e)
        {
            // Disabled at once, so a second tap cannot start a second send.
            communiceerButton.IsEnabled = false;
            // The connectivity check and upload run off the UI thread. Every UI change inside is
            // posted back with BeginInvokeOnMainThread.
            Task.Run(async () =>
            {
                if (DependencyService.Get<IConnectionManager>(DependencyFetchTarget.GlobalInstance).IsConnected())
                {
                    var buttons = new List<Button>() { communiceerButton };
                    // Hides the back button and sets loading state on the send button and the
                    // loading image before the upload starts.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        ViewService.backbutton.IsVisible = false;
                        App.Current.loadingService.EnableDisableButtonsEntries(true, loadingImage, buttons, new List<Entry>());
                        App.Current.loadingService.ShowLoading(loadingImage);
                    });
                    try
                    {
                        // Only rows with status false are sent. Each becomes a ScannerData with
                        // this page's Name as User and the schaplabelPrinten value as text.
                        var datasetTableRows = new List<DataModels.ScannerData>();
                        foreach (InventariserenListRow invenLine in ArticleLines)
                        {
                            if (!invenLine.status)
                            {
                                ScannerData tableRow = new ScannerData()
                                {
                                    Eancode = invenLine.eancode,
                                    Amount = invenLine.aantal,
                                    User = Name,
                                    ShelfLabel = invenLine.schaplabelPrinten.ToString()
                                };
                                datasetTableRows.Add(tableRow);
                            }
                        }

                        // Code selects the inventory that receives the rows. If this call throws,
                        // the catch below runs and the lists are not cleared.
                        await App.Current.dallatoApiService.SendArticleLinesToInvenratisation(Code, datasetTableRows);

                        Device.BeginInvokeOnMainThread(() =>
                        {
                            Plugin.Toast.CrossToastPopUp.Current.ShowToastMessage("Voorraad Geinventariseerd.");

                            // On success both this page's rows and the previous page's rows are
                            // cleared before the page pops.
                            ArticleLines.Clear();
                            inventariserenPage.ClearArticleLines();

                            App.Current.loadingService.EnableDisableButtonsEntries(false, loadingImage, buttons, new List<Entry>());
                            Navigation.PopAsync();
                        });
                    }
                    catch (Exception)
                    {
                        // On failure the rows stay in place so the user can try the send again.
                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            await Xamarin.Forms.Application.Current.MainPage.DisplayAlert("Error", "Er is iets fout gegaan bij het inventariseren", "OK");
                        });
                    }
                    // Runs after both success and failure, restoring the back button and ending
                    // the loading state.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        App.Current.loadingService.EnableDisableButtonsEntries(false, loadingImage, buttons, new List<Entry>());
                        ViewService.backbutton.IsVisible = true;
                    });
                }
                else
                {
                    // Without a connection nothing is sent; the button is enabled again so the
                    // user can retry.
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        communiceerButton.IsEnabled = true;
                        await Xamarin.Forms.Application.Current.MainPage.DisplayAlert("Error", "U bent niet verbonden met het internet", "OK");
                    });
                }
            });
        }

        /// <summary>
        /// Returning true handles the back press at once. The check then runs on the main thread,
        /// and the page pops without animation only while the loading image is hidden.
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
