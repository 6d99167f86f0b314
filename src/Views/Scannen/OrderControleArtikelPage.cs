/*
 * Provides a warehouse order check screen in which scanned or typed article codes are matched
 * against an order's lines to record the delivered quantity. In automatic mode, which is on at
 * start, each scan adds one to the matched line's Delivered value. In manual mode the user enters
 * a quantity and confirms it with the add/update button. The page edits the order's own line
 * collection directly and keeps a JSON deep copy, which is written back to the previous page if
 * the user confirms leaving, so that the edits are discarded. Tapping the shown row opens a popup
 * in which the shared MagazijnLocatiesTableLayout looks up locations for that row's code.
 */
using Newtonsoft.Json;
using Plugin.Clipboard;
using GaltaTia.DataModels;
using GaltaTia.Services;
using GaltaTia.ViewModels;
using GaltaTia.Views.Scannen.MagazijnLocatie;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace GaltaTia.Views.Scannen
{
    public class OrderControleArtikelPage : MagazijnLocatiesBase
    {
        #region Fields
        Entry aantalgeteldEntry, artikelEntry, scannerartikelEntry;
        Label lastArticleCode;
        Button scannenButton;
        /// <summary>
        /// Set from outside the page; OnAppearing rebinds tableRow to the live order line with this
        /// row's code and then clears it.
        /// </summary>
        public OrderControleListRow savedrow;
        Button toevoegenButton, orderlijstButton;
        Image keyboardimage, infoimage;
        Label ExtraArticle;
        /// <summary>
        /// JSON deep copy of the order lines taken at construction, restored into the order when
        /// the user leaves via BackButtonPressed.
        /// </summary>
        ObservableCollection<OrderControleListRow> copiedOrderLines;
        /// <summary>
        /// Same collection instance as the order's Lines, so every add, remove or Delivered change
        /// here changes the order itself.
        /// </summary>
        ObservableCollection<OrderControleListRow> orderLines;
        /// <summary>
        /// Single-row display whose labels bind to Eancode, Ordered and Delivered of whatever line
        /// is set as its BindingContext.
        /// </summary>
        public StackLayout tableRow;
        StackLayout aantalGeteldStack, automatischOphogenStack;
        public Switch automatischOphogenSwitch;
        Label geteldLabel;
        List<Label> infoArticleLabels;
        Grid infoArticleGrid;
        ProductKPI MostRecentKPI;
        MagazijnLocatiesTableLayout _magazijnLocatiesTableLayout;
        #endregion

        /// <summary>
        /// Tracks whether CreatePopUp has replaced the content, so the hardware back button closes
        /// the popup instead of leaving the page.
        /// </summary>
        bool isModalOpen = false;

        public OrderControleArtikelPage(Order order)
        {
            NavigationPage.SetHasNavigationBar(this, false);
            // Keeps the reference, not a copy, so the list page opened from here sees the same
            // lines.
            orderLines = order.Lines;
            // Must run before any edit, since it snapshots the lines for undo on leaving; the copy
            // is assigned from a background task.
            CopyOrderLines(orderLines);

            layout = new StackLayout()
            {
                BackgroundColor = Color.White,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Spacing = -0.5,
                Padding = 0
            };

            // The on-screen back arrow goes through BackButtonPressed, so it shows the same
            // confirmation as the hardware back button.
            layout.Children.Add(App.Current.viewService.CreateNavigation("Order controle", Navigation, BackButtonPressed, true, true));
            // AddEventsToArtikelEntries is the callback that receives the scanner entry, typed
            // entry, images and info labels; the fields it stores are used by every scan handler.
            var articleStack = App.Current.viewService.CreateArticleEntryLayout(AddEventsToArtikelEntries);

            var lastArticleLabel = App.Current.viewService.CreateDefaultLabelArticle("Laatse Artikel: ");
            lastArticleCode = App.Current.viewService.CreateDefaultLabel("");
            var lastArticleStack = new StackLayout()
            {
                Orientation = StackOrientation.Horizontal
            };
            lastArticleStack.Children.Add(lastArticleLabel);
            lastArticleStack.Children.Add(lastArticleCode);

            var automatischOphogenLabel = App.Current.viewService.CreateDefaultLabel("Automatisch ophogen");
            // Starts toggled on, which is why the quantity stack below starts hidden and
            // transparent.
            automatischOphogenSwitch = new Switch
            {
                HorizontalOptions = LayoutOptions.End,
                Scale = 1.5,
                Margin = new Thickness(0, 0, 10, 0),
                IsToggled = true
            };
            automatischOphogenSwitch.Toggled += (a, c) =>
            {
                ToggleSwitch(automatischOphogenSwitch.IsToggled);
            };

            var automatischOphogenLayout = new StackLayout
            {
                Margin = new Thickness(0, 10, 0, 20),
                Orientation = StackOrientation.Horizontal
            };
            automatischOphogenLayout.Children.Add(automatischOphogenLabel);
            automatischOphogenLayout.Children.Add(automatischOphogenSwitch);

            var label = App.Current.viewService.CreateDefaultLabel("Aantal geleverd");
            // Default quantity "1.0" matches the value ResetPage and ToggleSwitch put back.
            aantalgeteldEntry = new FocusedEntry(true) { Keyboard = Keyboard.Numeric, Text = "1.0", HorizontalOptions = LayoutOptions.FillAndExpand };
            // Re-checks the add button after the quantity is edited by hand; the plus/minus
            // buttons call the same check.
            aantalgeteldEntry.Unfocused += (a, c) => CheckIfFormIsFilledIn();
            var plusminuteButtonStack = App.Current.viewService.CreatePlusMinusButtonStack(aantalgeteldEntry, CheckIfFormIsFilledIn);
            aantalGeteldStack = new StackLayout
            {
                Spacing = 0,
                Padding = 0,
            };
            aantalGeteldStack.Children.Add(label);
            aantalGeteldStack.Children.Add(aantalgeteldEntry);
            aantalGeteldStack.Children.Add(plusminuteButtonStack);
            // Hidden at start because automatic mode is on; ToggleSwitch fades it in when the
            // switch goes off.
            aantalGeteldStack.IsVisible = false;
            aantalGeteldStack.Opacity = 0;

            // Also creates tableRow and geteldLabel, which the scan handlers use.
            automatischOphogenStack = CreateAutomatischOphogenStack();

            var InputStack = new StackLayout()
            {
                Padding = new Thickness(20, 20, 20, 0),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Spacing = 0
            };
            InputStack.Children.Add(articleStack);
            InputStack.Children.Add(lastArticleStack);
            InputStack.Children.Add(automatischOphogenLayout);
            InputStack.Children.Add(aantalGeteldStack);
            InputStack.Children.Add(automatischOphogenStack);

            ExtraArticle = new Label() { Text = "Artikel staat niet in artikellijst.", TextColor = Color.Red, IsVisible = false, HorizontalOptions = LayoutOptions.CenterAndExpand };

            toevoegenButton = App.Current.viewService.CreateDefaultButton("Toevoegen");
            toevoegenButton.IsEnabled = false;
            toevoegenButton.Clicked += (a, c) =>
            {
                AddCountedArticleToOrderList();
            };

            orderlijstButton = App.Current.viewService.CreateDefaultButton("Artikellijst");
            orderlijstButton.Clicked += async (a, c) =>
            {
                // Passes this page so the list page can work with it.
                await Navigation.PushAsync(new OrderControleArtikelListPage(order, this), false);
            };

            scannenButton = App.Current.viewService.CreateDefaultButton("Scannen");
            scannenButton.Clicked += async (a, c) =>
            {
                // Camera scanning reports back through ScanningComplete, the same path as the
                // hardware scanner and typed codes.
                await ScannerService.StartScanning(Navigation, "Order controle", ScanningComplete);
            };

            var ButtonStack = new StackLayout()
            {
                VerticalOptions = LayoutOptions.End,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Padding = new Thickness(20, 0, 20, 20),
                Spacing = 0
            };
            ButtonStack.Children.Add(ExtraArticle);
            ButtonStack.Children.Add(toevoegenButton);
            ButtonStack.Children.Add(orderlijstButton);
            ButtonStack.Children.Add(scannenButton);

            var ResultaatStack = new StackLayout()
            {
                Padding = 0,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Spacing = 0
            };
            ResultaatStack.Children.Add(InputStack);
            ResultaatStack.Children.Add(ButtonStack);

            var content = new ScrollView()
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                Content = ResultaatStack
            };
            // One instance is reused for every popup; CreatePopUp places it in the popup frame and
            // ScanningComplete on it loads a code.
            _magazijnLocatiesTableLayout = new MagazijnLocatiesTableLayout(this);
            isModalForm = true;
            layout.Children.Add(content);
            Content = layout;
        }

        private void AddEventsToArtikelEntries(Entry ScannerEntry, Entry ArtikelEntry, Image KeyboardImage, Image InfoImage, List<Label> InfoArticleLabels, Grid InfoArticleGrid)
        {
            keyboardimage = KeyboardImage;
            infoimage = InfoImage;
            infoArticleLabels = InfoArticleLabels;
            infoArticleGrid = InfoArticleGrid;
            scannerartikelEntry = ScannerEntry;
            artikelEntry = ArtikelEntry;
            // A hardware scanner types into this entry, so any non-empty text is treated as a
            // finished scan unless the on-screen keyboard mode is active. The empty check stops
            // the clearing done by ScanningComplete from starting a second scan.
            scannerartikelEntry.TextChanged += (a, c) =>
            {
                if (scannerartikelEntry.Text != String.Empty)
                {
                    if (scannerartikelEntry.IsEnabled && !UtilityService.keyboardactive)
                    {
                        ScanningComplete(scannerartikelEntry.Text, "Order controle", false);
                    }
                }
            };
            // A typed code is processed only when the user leaves the field; an empty field just
            // disables the add button.
            artikelEntry.Unfocused += (a, c) =>
            {
                if (!String.IsNullOrEmpty(artikelEntry.Text))
                {
                    ScanningComplete(artikelEntry.Text, "Order controle", false);
                }
                else
                {
                    toevoegenButton.IsEnabled = false;
                }
            };

            keyboardimage.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                Command = new Command(() =>
                {
                    App.Current.utilityService.KeyboardPressed(keyboardimage, artikelEntry, scannerartikelEntry);
                }),
                NumberOfTapsRequired = 1,
            });

            infoimage.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                Command = new Command(() =>
                {
                    App.Current.viewService.InfoButtonClicked(infoimage, infoArticleLabels, infoArticleGrid);
                }),
                NumberOfTapsRequired = 1,
            });
        }

        /// <summary>
        /// Manual-mode confirm. For a known line it overwrites Delivered with the entered text as
        /// typed (not added to the old value). It removes the line when both Ordered and Delivered
        /// parse to zero, which drops unordered extras set back to 0. For an unknown code it offers
        /// to add a new line, but only for a quantity above zero. ResetPage always runs afterwards,
        /// also after a refused dialog.
        /// </summary>
        private async void AddCountedArticleToOrderList()
        {
            var article = GetProduct(artikelEntry.Text);
            if (article != null)
            {
                article.Delivered = aantalgeteldEntry.Text;
                // Both values are parsed with the invariant culture, so they must use a dot as
                // decimal separator.
                if (Decimal.Parse(article.Ordered, CultureInfo.InvariantCulture) == 0 && Decimal.Parse(article.Delivered, CultureInfo.InvariantCulture) == 0)
                {
                    orderLines.Remove(article);
                }
            }
            else
            {
                if (Decimal.Parse(aantalgeteldEntry.Text, CultureInfo.InvariantCulture) > 0)
                {
                    if (await Application.Current.MainPage.DisplayAlert("Waarschuwing", "Artikel staat niet in de artikellijst. Toch toevoegen?", "Ja", "Nee"))
                    {
                        // Ordered "0.0" marks the line as not part of the original order;
                        // ExtraArticle shows for such lines.
                        var newArticle = new OrderControleListRow()
                        {
                            Eancode = artikelEntry.Text,
                            Ordered = "0.0",
                            Delivered = aantalgeteldEntry.Text
                        };
                        tableRow.BindingContext = newArticle;
                        orderLines.Add(newArticle);
                    }
                }
            }
            ResetPage();
        }

        /// <summary>
        /// Handles every code source: hardware scanner, typed entry, camera, and ToggleSwitch. In
        /// automatic mode it adds one to a matched line or offers to add an unknown code with
        /// Delivered 1.0, then clears both entries for the next scan. In manual mode it only loads
        /// the line and quantity into the form and leaves the add button to commit.
        /// </summary>
        public async void ScanningComplete(string eancode, string page, bool scanningfromcamera)
        {
            lastArticleCode.Text = eancode;
            if (automatischOphogenSwitch.IsToggled)
            {
                var article = GetProduct(eancode);
                if (article != null)
                {
                    // The red note shows when the matched line has Ordered 0, meaning it was added
                    // as an extra.
                    ExtraArticle.IsVisible = Decimal.Parse(article.Ordered, CultureInfo.InvariantCulture) == 0;
                    App.Current.utilityService.HighlightLabel(geteldLabel);
                    tableRow.Opacity = 0;
                    tableRow.FadeTo(1, 1000, Easing.CubicInOut);
                    // Decimal keeps the scale, so "2.0" + 1 gives 3.0. ToString uses the current
                    // culture, which may give "3,0", and the Replace turns it back into "3.0" so
                    // later invariant parsing works.
                    article.Delivered = (Decimal.Parse(article.Delivered, CultureInfo.InvariantCulture) + Decimal.One).ToString().Replace(',', '.');
                    // Rebinding the row updates the displayed Delivered value, since the line
                    // object does not notify the view itself.
                    tableRow.BindingContext = article;
                    artikelEntry.Text = String.Empty;
                    scannerartikelEntry.Text = String.Empty;
                }
                else
                {
                    if (await Application.Current.MainPage.DisplayAlert("Waarschuwing", "Artikel staat niet in de artikellijst. Toch toevoegen?", "Ja", "Nee"))
                    {
                        var newArticle = new OrderControleListRow()
                        {
                            Eancode = eancode,
                            Ordered = "0.0",
                            Delivered = "1.0"
                        };

                        orderLines.Add(newArticle);
                        tableRow.BindingContext = newArticle;
                        App.Current.utilityService.HighlightLabel(geteldLabel);
                        tableRow.Opacity = 0;
                        tableRow.FadeTo(1, 1000, Easing.CubicInOut);
                        ExtraArticle.IsVisible = true;
                    }
                    // Entries are cleared whether or not the unknown code was added, so a refused
                    // code is not scanned again.
                    artikelEntry.Text = String.Empty;
                    scannerartikelEntry.Text = String.Empty;
                }
            }
            else
            {
                var article = GetProduct(eancode);
                if (article != null)
                {
                    // Loads the live line into the row. The quantity entry gets its current
                    // Delivered value, or "1.0" when nothing is delivered yet: Delivered "3.0"
                    // shows "3.0" and the button reads "Updaten", Delivered "0.0" shows "1.0" and
                    // "Toevoegen".
                    tableRow.BindingContext = article;
                    ExtraArticle.IsVisible = Decimal.Parse(article.Ordered, CultureInfo.InvariantCulture) == 0;
                    aantalgeteldEntry.Text = Decimal.Parse(article.Delivered, CultureInfo.InvariantCulture) == 0 ? "1.0" : article.Delivered;
                    if (Decimal.Parse(article.Delivered, CultureInfo.InvariantCulture) > 0)
                    {
                        toevoegenButton.Text = "Updaten";
                    }
                    else
                    {
                        toevoegenButton.Text = "Toevoegen";
                    }
                }
                else
                {
                    toevoegenButton.Text = "Toevoegen";
                    ExtraArticle.IsVisible = true;
                }
                // Both entries keep the code in manual mode, because AddCountedArticleToOrderList
                // reads the code from artikelEntry.
                artikelEntry.Text = eancode;
                scannerartikelEntry.Text = eancode;
                CheckIfFormIsFilledIn();
            }

            // After a camera scan the page switches to keyboard mode: typed entry shown, scanner
            // entry hidden, and the global keyboardactive flag set.
            if (scanningfromcamera)
            {
                keyboardimage.Source = "keyboardnotactive.png";
                artikelEntry.IsVisible = true;
                UtilityService.keyboardactive = true;
                scannerartikelEntry.IsVisible = false;
            }

            // Article info is fetched only while the info panel is open. The API call runs on a
            // background task and the labels are filled on the main thread. On failure the labels
            // are reset to dashes before the error is shown.
            if (App.Current.viewService.infoactive)
            {
                if (DependencyService.Get<Interfaces.IConnectionManager>().IsConnected())
                {
                    await Task.Run(async () =>
                    {
                        try
                        {
                            var kpis = await App.Current.dallatoApiService.GetKPIArticle(eancode, "Afgelopen6WKHJ");
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                FillMostRecentKPI(kpis);
                            });
                        }
                        catch (Exception e)
                        {
                            Device.BeginInvokeOnMainThread(async () =>
                            {
                                FillMostRecentKPI();
                                await Application.Current.MainPage.DisplayAlert("Error", e.Message, "OK");
                            });
                        }
                    });
                }
                else
                {
                    await Application.Current.MainPage.DisplayAlert("Error", "U bent niet verbonden met het internet", "OK");
                }
            }

            // Unfocus then Focus keeps the hidden scanner entry focused so the next hardware scan
            // lands in it.
            if (!UtilityService.keyboardactive)
            {
                scannerartikelEntry.Unfocus();
                scannerartikelEntry.Focus();
            }
        }

        /// <summary>
        /// After confirmation it pops this page and then replaces the order lines of the page now
        /// on top, which must be an OrderControlePage, with the snapshot. This undoes every count
        /// made here.
        /// </summary>
        private async void BackButtonPressed()
        {
            if (await Application.Current.MainPage.DisplayAlert("Waarschuwing", "Weet u zeker dat u terug wilt gaan? Gegevens van order controle gaan verloren.", "Ja", "Nee"))
            {
                await Navigation.PopAsync(false);
                int index = Application.Current.MainPage.Navigation.NavigationStack.Count - 1;
                ((OrderControlePage)Application.Current.MainPage.Navigation.NavigationStack[index]).order.Lines = copiedOrderLines;
            }
                
        }

        /// <summary>
        /// Takes the current content (the main layout), dims and disables it, and places it under
        /// an AbsoluteLayout with the location table centered on top. Tapping the black background
        /// calls ClosePopUp, which puts the main layout back.
        /// </summary>
        public override void CreatePopUp()
        {
            isModalOpen = true;
            View temp = Content;

            AbsoluteLayout popup = new AbsoluteLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Color.Black
            };
            TapGestureRecognizer popupTap = new TapGestureRecognizer { NumberOfTapsRequired = 1 };
            popupTap.Tapped += (sender, args) =>
            {
                ClosePopUp();
            };
            popup.GestureRecognizers.Add(popupTap);

            Grid popupGrid = new Grid();
            Frame popupFrame = new Frame
            {
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                BackgroundColor = Color.White,
                CornerRadius = 12,
            };

            StackLayout popupStack = new StackLayout();

            Button closeButton = new Button
            {
                VerticalOptions = LayoutOptions.Center,
                Text = "Close"
            };
            closeButton.Clicked += (sender, args) =>
            {
                ClosePopUp();
            };
            popupStack.Children.Add(closeButton);
            popupFrame.Content = _magazijnLocatiesTableLayout;

            popupGrid.Children.Add(popupFrame);
            Content.IsEnabled = false;
            Content.Opacity = 0.3;

            // The old content fills the whole absolute layout (proportional 0,0,1,1) while the
            // grid is centered at 0.5,0.5 with its own size.
            AbsoluteLayout.SetLayoutFlags(temp, AbsoluteLayoutFlags.All);
            AbsoluteLayout.SetLayoutBounds(temp, new Rectangle(0, 0, 1, 1));
            AbsoluteLayout.SetLayoutFlags(popupGrid, AbsoluteLayoutFlags.XProportional | AbsoluteLayoutFlags.YProportional);
            AbsoluteLayout.SetLayoutBounds(popupGrid, new Rectangle(0.5, 0.5, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));

            Content = popup;
            popup.Children.Add(temp);
            popup.Children.Add(popupGrid);
        }

        void OnItemSelected(object sender, ItemTappedEventArgs args)
        {
            SingleTapped(args);
        }

        private void SingleTapped(ItemTappedEventArgs args)
        {
            if (args.Item != null)
            {
                // Popup creation is queued on the main thread because it swaps the page content.
                Device.BeginInvokeOnMainThread(() =>
                {
                    CreatePopUp();
                    _magazijnLocatiesTableLayout.ScanningComplete((args.Item as OrderControleListRow).Eancode);
                });
            }
        }

        /// <summary>
        /// Restores the layout saved before CreatePopUp dimmed it; the popup view is dropped.
        /// </summary>
        public override void ClosePopUp()
        {
            isModalOpen = false;
            layout.Opacity = 1;
            layout.IsEnabled = true;
            Content = layout;
        }

        /// <summary>
        /// Returning true always consumes the hardware back press; leaving the page happens only
        /// through the confirmation in BackButtonPressed.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            if (isModalOpen)
                ClosePopUp();
            else
                BackButtonPressed();

            return true;
        }

        private void CopyOrderLines(ObservableCollection<OrderControleListRow> orderlines)
        {
            // The JSON round trip creates new row objects, so later edits to orderLines do not
            // reach the copy. It runs on a background task, so copiedOrderLines is assigned after
            // the constructor returns.
            Task.Run(() =>
            {
                copiedOrderLines = JsonConvert.DeserializeObject<ObservableCollection<OrderControleListRow>>(JsonConvert.SerializeObject(orderlines));
            });
        }

        private void CheckIfFormIsFilledIn()
        {
            // The add button is enabled only in manual mode with a code and a quantity of zero or
            // more; zero is allowed so a line can be set back to nothing delivered.
            if (!String.IsNullOrEmpty(artikelEntry.Text) && !String.IsNullOrEmpty(aantalgeteldEntry.Text) && Decimal.Parse(aantalgeteldEntry.Text, CultureInfo.InvariantCulture) >= 0 && !automatischOphogenSwitch.IsToggled)
            {
                toevoegenButton.IsEnabled = true;
            }
            else
            {
                toevoegenButton.IsEnabled = false;
            }
        }

        /// <summary>
        /// Switches between automatic and manual mode with 250 ms fades. ContinueWith runs off the
        /// UI thread, so the visibility and height changes are sent back to the main thread.
        /// </summary>
        public void ToggleSwitch(bool toggled)
        {
            // With no row shown there is no line for the red "not in list" note to refer to.
            if(tableRow.BindingContext == null)
            {
                ExtraArticle.IsVisible = false;
            }
            if (toggled)
            {
                scannerartikelEntry.Text = String.Empty;
                scannerartikelEntry.Focus();
                aantalGeteldStack.FadeTo(0, 250, Easing.Linear).ContinueWith((t) =>
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        aantalGeteldStack.IsVisible = false;
                        automatischOphogenStack.HeightRequest = 100;
                        if (tableRow != null && tableRow.BindingContext != null)
                        {
                            // Rebinds the row to the line found again by code, so it shows the
                            // counts after any manual changes.
                            tableRow.BindingContext = GetProduct(((OrderControleListRow)tableRow.BindingContext).Eancode);
                        }
                        automatischOphogenStack.FadeTo(1, 250, Easing.Linear);
                    });
                });
                toevoegenButton.IsEnabled = false;
            }
            else
            {
                // When a line is shown, running ScanningComplete with the switch already off fills
                // the quantity entry and button text for that line.
                if (tableRow.BindingContext != null && tableRow.BindingContext.GetType() == typeof(OrderControleListRow))
                {
                    ScanningComplete(((OrderControleListRow)tableRow.BindingContext).Eancode, "Order controle", false);
                }
                else
                {
                    aantalgeteldEntry.Text = "1.0";
                    scannerartikelEntry.Focus();
                }
                automatischOphogenStack.FadeTo(0, 250, Easing.Linear).ContinueWith((t) =>
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        automatischOphogenStack.HeightRequest = 0;
                        aantalGeteldStack.IsVisible = true;
                        aantalGeteldStack.FadeTo(1, 250, Easing.Linear);
                    });
                });
                CheckIfFormIsFilledIn();
            }
        }

        /// <summary>
        /// Builds the header ("Eancode", "Besteld", "Geleverd"), a separator and tableRow. The
        /// fixed label widths keep the header columns above the bound values. Tapping the row opens
        /// the location popup.
        /// </summary>
        private StackLayout CreateAutomatischOphogenStack()
        {
            var labelstack = new StackLayout()
            {
                Orientation = StackOrientation.Horizontal,
                Padding = 0,
                HeightRequest = 30,
                MinimumHeightRequest = 30,
                Spacing = 0
            };
            var eanlabel = App.Current.viewService.CreateDefaultLabel("Eancode");
            var orderedlabel = App.Current.viewService.CreateDefaultLabel("Besteld");
            orderedlabel.WidthRequest = 65;
            orderedlabel.HorizontalOptions = LayoutOptions.End;
            orderedlabel.HorizontalTextAlignment = TextAlignment.Center;
            orderedlabel.Margin = new Thickness(0);
            var deliveredlabel = App.Current.viewService.CreateDefaultLabel("Geleverd");
            deliveredlabel.WidthRequest = 70;
            deliveredlabel.HorizontalOptions = LayoutOptions.End;
            deliveredlabel.HorizontalTextAlignment = TextAlignment.Center;
            deliveredlabel.Margin = new Thickness(0, 0, 4, 0);
            labelstack.Children.Add(eanlabel);
            labelstack.Children.Add(orderedlabel);
            labelstack.Children.Add(deliveredlabel);
            var seperator = App.Current.viewService.CreateSeperator(false, 3);
            seperator.Margin = new Thickness(4,0);


            var labelEancode = new Label
            {
                HorizontalOptions = LayoutOptions.StartAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                LineBreakMode = LineBreakMode.TailTruncation,
                Margin = new Thickness(4,0,0,0),
                FontSize = 18,
                VerticalTextAlignment = TextAlignment.Center
            };
            labelEancode.SetBinding(Label.TextProperty, new Binding("Eancode"));

            var labelOrdered = new Label
            {
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Margin = new Thickness(15, 0, 15, 0),
                WidthRequest = 55,
                MinimumWidthRequest = 55,
                FontSize = 18,
                HorizontalTextAlignment = TextAlignment.Center
            };
            labelOrdered.SetBinding(Label.TextProperty, new Binding("Ordered"));

            geteldLabel = new Label
            {
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Margin = new Thickness(0, 0, 4, 0),
                WidthRequest = 55,
                MinimumWidthRequest = 55,
                FontSize = 18,
                HorizontalTextAlignment = TextAlignment.Center
            };
            geteldLabel.SetBinding(Label.TextProperty, new Binding("Delivered"));

            tableRow = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HeightRequest = 30,
                MinimumHeightRequest = 30,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Padding = 0,
                Spacing = 0
            };
            tableRow.Children.Add(labelEancode);
            tableRow.Children.Add(labelOrdered);
            tableRow.Children.Add(geteldLabel);
            var tapGestureRecognizerSelectedItem = new TapGestureRecognizer();
            tapGestureRecognizerSelectedItem.Tapped += ArticleTapGestureTapped;
            tableRow.GestureRecognizers.Add(tapGestureRecognizerSelectedItem);

            var vertlayout = new StackLayout();
            vertlayout.IsVisible = true;
            vertlayout.Children.Add(labelstack);
            vertlayout.Children.Add(seperator);
            vertlayout.Children.Add(tableRow);
            return vertlayout;
        }

        /// <summary>
        /// A tap on an empty row does nothing; otherwise the popup is opened and loaded with the
        /// shown row's code.
        /// </summary>
        private void ArticleTapGestureTapped(object sender, EventArgs e)
        {
            var row = tableRow.BindingContext as OrderControleListRow;
            if (row == null)
            {
                return;
            }
            CreatePopUp();
            _magazijnLocatiesTableLayout.ScanningComplete(row.Eancode);
        }

        /// <summary>
        /// Puts the form back to its start state and focuses whichever entry matches the current
        /// keyboard mode. It leaves tableRow's binding alone, so the last counted line stays
        /// visible.
        /// </summary>
        public override void ResetPage()
        {
            toevoegenButton.IsEnabled = false;
            ExtraArticle.IsVisible = false;
            artikelEntry.Text = "";
            scannerartikelEntry.Text = "";
            aantalgeteldEntry.Text = "1.0";
            toevoegenButton.Text = "Toevoegen";
            if (UtilityService.keyboardactive)
            {
                artikelEntry.Focus();
            }
            else
            {
                scannerartikelEntry.Focus();
            }
        }

        /// <summary>
        /// Finds the order line for a code, trying several forms in turn and stopping at the first
        /// hit: the exact code, the code left-padded with zeros to 13, then to 8, then the last 8
        /// digits of the 13-digit form when it starts with five zeros. After that it tries a
        /// UPC-A/UPC-E conversion. For example "5012345" is tried as itself, "0000005012345" and
        /// "05012345". It returns null when nothing matches.
        /// </summary>
        private OrderControleListRow GetProduct(string Eancode)
        {
            var orderLine = orderLines.Where(x => x.Eancode == Eancode).FirstOrDefault();

            if (orderLine == null && Eancode.Length < 13)
            {
                orderLine = orderLines.Where(x => x.Eancode == Eancode.PadLeft(13, '0')).FirstOrDefault();
            }
            if (orderLine == null && Eancode.Length < 8)
            {
                orderLine = orderLines.Where(x => x.Eancode == Eancode.PadLeft(8, '0')).FirstOrDefault();
            }
            if (orderLine == null && Eancode.PadLeft(13, '0').StartsWith("00000"))
            {
                orderLine = orderLines.Where(x => x.Eancode == Eancode.PadLeft(13, '0').Substring(5)).FirstOrDefault();
            }
            if (orderLine == null)
            {
                string upc = string.Empty;
                // Codes of at most 8 digits, or 13-digit forms with five leading zeros, are
                // treated as short codes and expanded; longer ones are compressed.
                if (Eancode.Length <= 8)
                {
                    upc = GetUPC_A(Eancode.PadLeft(8, '0'));
                }
                else if (Eancode.PadLeft(13, '0').StartsWith("00000"))
                {
                    upc = GetUPC_A(Eancode.PadLeft(13, '0').Substring(5));
                }
                else
                {
                    upc = GetUPC_E(Eancode.PadLeft(13, '0'));
                }

                // An empty result means the code did not fit the conversion pattern, so no further
                // lookup is made.
                if (!string.IsNullOrEmpty(upc))
                {
                    orderLine = orderLines.Where(x => x.Eancode == upc).FirstOrDefault();
                }
            }

            return orderLine;
        }

        /// <summary>
        /// Compresses a 12-digit code, or a 13-digit one with a leading zero, when digits 3 to 7
        /// are "10000". It builds 7 digits and pads them to 8. Example: "0012100003455" becomes
        /// "012100003455" and then "1234515", returned as "01234515". Any other input gives an
        /// empty string.
        /// </summary>
        static string GetUPC_E(string UPC_A_Or_Ean13)
        {
            if (UPC_A_Or_Ean13.Length == 13 && UPC_A_Or_Ean13.First() == '0')
            {
                UPC_A_Or_Ean13 = UPC_A_Or_Ean13.Substring(1, 12);
            }

            if (UPC_A_Or_Ean13.Length == 12 && UPC_A_Or_Ean13.Substring(3, 5) == "10000")
            {
                string result = UPC_A_Or_Ean13[1].ToString() + UPC_A_Or_Ean13[2].ToString() + UPC_A_Or_Ean13[8].ToString() + UPC_A_Or_Ean13[9].ToString() + UPC_A_Or_Ean13[10].ToString() + "1" + UPC_A_Or_Ean13[11].ToString();
                while (result.Length < 8)
                {
                    result = "0" + result;
                }
                return result;
            }
            return string.Empty;
        }

        /// <summary>
        /// Reverse of GetUPC_E: expands an 8-digit code with a leading zero, or a 7-digit one,
        /// whose sixth digit is '1', and pads the result to 13. Example: "01234515" becomes
        /// "1234515" and then "12100003455", returned as "0012100003455". Any other input gives an
        /// empty string.
        /// </summary>
        static string GetUPC_A(string UPC_E_Or_Ean8)
        {
            if (UPC_E_Or_Ean8.Length == 8 && UPC_E_Or_Ean8.First() == '0')
            {
                UPC_E_Or_Ean8 = UPC_E_Or_Ean8.Substring(1, 7);
            }

            if (UPC_E_Or_Ean8.Length == 7 && UPC_E_Or_Ean8.Substring(5, 1) == "1")
            {
                string result = UPC_E_Or_Ean8[0].ToString() + UPC_E_Or_Ean8[1].ToString() + "10000" + UPC_E_Or_Ean8[2].ToString() + UPC_E_Or_Ean8[3].ToString() + UPC_E_Or_Ean8[4].ToString() + UPC_E_Or_Ean8[6].ToString();
                while (result.Length < 13)
                {
                    result = "0" + result;
                }
                return result;
            }
            return string.Empty;
        }

        /// <summary>
        /// Picks the newest KPI entry, where a later year always wins and the week decides only
        /// within the same year. It then fills the description, advice price and supplier labels.
        /// With no list or no entries every label shows "-".
        /// </summary>
        private void FillMostRecentKPI(List<ProductKPI> kpis = null)
        {
            MostRecentKPI = null;
            if (kpis != null)
            {
                foreach (var kpi in kpis)
                {
                    if (MostRecentKPI == null || kpi.Year > MostRecentKPI.Year || (kpi.Week > MostRecentKPI.Week && kpi.Year == MostRecentKPI.Year))
                    {
                        MostRecentKPI = kpi;
                    }
                }
            }

            infoArticleLabels[0].Text = MostRecentKPI == null || MostRecentKPI.Description == string.Empty ? "-" : MostRecentKPI.Description;
            // The price uses two decimals with the current culture's separator.
            infoArticleLabels[1].Text = MostRecentKPI == null ? "-" : String.Format("€ {0:0.00}", Convert.ToDecimal(MostRecentKPI.AdvicePrice));
            infoArticleLabels[2].Text = MostRecentKPI == null || MostRecentKPI.SupplierName == string.Empty ? "-" : MostRecentKPI.SupplierName;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Runs on every return to the page, including after the article list page is closed.
            App.Current.utilityService.FocusOnRightArticleEntry(artikelEntry, scannerartikelEntry);
            if(savedrow != null)
            {
                // Looks the line up again in orderLines, so the row shows the live object and not
                // the passed one.
                tableRow.BindingContext = GetProduct(savedrow.Eancode);
                savedrow = null;
            }
            // With nothing bound, the form is reset so the entries and quantity start clean.
            if(tableRow != null && tableRow.BindingContext == null)
            {
                ResetPage();
            }
        }
    }
}
