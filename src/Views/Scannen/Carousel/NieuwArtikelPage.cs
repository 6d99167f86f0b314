/*
 * Builds a scrollable form for one article's stock figures (current, minimum and maximum stock,
 * plus a stock-article switch), bound by property name to a view model with Stock, Min, Max,
 * Stockproduct, Eancode and NewPage. The NewPage flag switches the page between a scanning mode
 * (scanner entry, Scannen button) and an editing mode (plain article entry, Verwijderen button).
 * The constructor builds the controls and hands AddEventsToArtikelEntries to
 * viewService.CreateArticleEntryLayout; that method's parameters are the article-row controls,
 * which it stores in inherited fields and wires to scanning and lookup. Leaving an entry runs
 * validation, and the buttons call inherited actions labelled "Nieuwe voorraad".
 */
using System;
using System.Collections.Generic;
using GaltaTia.ViewModels.Carousel;
using GaltaTia.ViewModels;
using Xamarin.Forms;
using Plugin.Toast;
using GaltaTia.ViewModels.Converters;
using GaltaTia.Services;

namespace GaltaTia.Views.Scannen.Carousel
{
    public class NieuwArtikelPage : BaseArtikelPage
    {
        public NieuwArtikelPage()
        {
            StackLayout ReferenceAndStockLayout = App.Current.viewService.CreateArticleEntryLayout(AddEventsToArtikelEntries);

            Label opVoorraadLabel = App.Current.viewService.CreateDefaultLabel("Op voorraad");

            opVoorraadEntry = new FocusedEntry(true)
            {
                Keyboard = Keyboard.Numeric,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            opVoorraadEntry.SetBinding(Entry.TextProperty, "Stock");
            // Pressing Enter moves focus to the minimum entry, so the keyboard walks stock, then
            // minimum, then maximum.
            opVoorraadEntry.Completed += (a, c) => { minVoorraadEntry.Focus(); };
            opVoorraadEntry.Unfocused += (a, c) => { AllFieldsFilledInCheck(); };

            // Starts hidden and sits beside the stock entry in the same horizontal row.
            loadingimage = new Image()
            {
                Source = "loading.png",
                WidthRequest = 20,
                HeightRequest = 20,
                IsVisible = false,
                HorizontalOptions = LayoutOptions.Fill
            };

            StackLayout opVoorraadLayout = new StackLayout()
            {
                Orientation = StackOrientation.Horizontal,
                Spacing = 0,
                Padding = 0,
            };
            opVoorraadLayout.Children.Add(opVoorraadEntry);
            opVoorraadLayout.Children.Add(loadingimage);

            Label minVoorraadLabel = App.Current.viewService.CreateDefaultLabel("Minimale voorraad");

            minVoorraadEntry = new FocusedEntry(true)
            {
                Keyboard = Keyboard.Numeric,
                HorizontalOptions = LayoutOptions.FillAndExpand,
            };
            minVoorraadEntry.SetBinding(Entry.TextProperty, "Min");
            minVoorraadEntry.Completed += (a, c) => { maxVoorraadEntry.Focus(); };
            // Both the minimum and maximum entries run MinimalMaximalCheck when left, so the pair
            // is checked whichever one is edited last.
            minVoorraadEntry.Unfocused += (a, c) => { MinimalMaximalCheck(); };


            Label maxVoorraadLabel = App.Current.viewService.CreateDefaultLabel("Maximale voorraad");

            maxVoorraadEntry = new FocusedEntry(true)
            {
                Keyboard = Keyboard.Numeric,
                HorizontalOptions = LayoutOptions.FillAndExpand,
            };
            maxVoorraadEntry.SetBinding(Entry.TextProperty, "Max");
            maxVoorraadEntry.Unfocused += (a, c) => { MinimalMaximalCheck(); };

            Label stockproductLabel = App.Current.viewService.CreateDefaultLabel("Voorraad artikel");

            stockproductSwitch = new Switch()
            {
                HorizontalOptions = LayoutOptions.End,
                Scale = 1.5,
                Margin = new Thickness(0, 0, 10, 0)
            };
            // OneWay keeps toggles from writing back to Stockproduct, so the model keeps its
            // original value and the Toggled handler can compare against it to detect a change.
            stockproductSwitch.SetBinding(Switch.IsToggledProperty, "Stockproduct", mode: BindingMode.OneWay);
            stockproductSwitch.Toggled += (a, c) =>
            {
                // Enables saving only in editing mode (article entry disabled) and only when the
                // switch differs from the model value; toggling back to the original does not
                // disable the button again.
                if (artikelEntry.IsEnabled == false && (BindingContext as NieuwArtikelModel).Stockproduct != stockproductSwitch.IsToggled)
                {
                    toevoegenButton.IsEnabled = true;
                }
            };

            StackLayout stockSwitchLayout = new StackLayout()
            {
                Margin = new Thickness(0, 5, 0, 5),
                Orientation = StackOrientation.Horizontal
            };
            stockSwitchLayout.Children.Add(stockproductLabel);
            stockSwitchLayout.Children.Add(stockproductSwitch);

            verwijderenButton = App.Current.viewService.CreateDefaultButton("Verwijderen");
            // BooleanInverter makes the button enabled only when NewPage is false.
            verwijderenButton.SetBinding(Button.IsEnabledProperty, "NewPage", BindingMode.Default, new BooleanInverter());
            verwijderenButton.Clicked += (a, c) => { RemoveArticle(artikelEntry.Text, "Nieuwe voorraad"); };

            toevoegenButton = App.Current.viewService.CreateDefaultButton("Communiceren");
            // Starts disabled, so nothing can be sent until a handler on this page enables it.
            toevoegenButton.IsEnabled = false;
            // The caption follows NewPage, switching between "Communiceren" and "Opslaan".
            toevoegenButton.SetBinding(Button.TextProperty, "NewPage", BindingMode.Default, new BooleanToText("Communiceren", "Opslaan"));
            toevoegenButton.Clicked += (a, c) => { AddStockCorrection("Nieuwe voorraad"); };

            scannenButton = App.Current.viewService.CreateDefaultButton("Scannen");
            scannenButton.SetBinding(Button.IsEnabledProperty, "NewPage");
            scannenButton.Clicked += async (a, c) =>
            {
                // ScanningComplete is passed as the callback for the scan result, together with
                // the same "Nieuwe voorraad" label.
                await ScannerService.StartScanning(Navigation,"Nieuwe voorraad",ScanningComplete);
            };

            schaplabelButton = App.Current.viewService.CreateDefaultButton("Schaplabel printen");
            schaplabelButton.IsEnabled = false;
            schaplabelButton.Clicked += (a, c) => { PrintSchaplabel(artikelEntry.Text); };

            StackLayout EntriesStockLayout = new StackLayout()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Spacing = 0,
                Padding = new Thickness(0, 0, 0, 20),
                Children =
                {
                                ReferenceAndStockLayout,
                                opVoorraadLabel,
                                opVoorraadLayout,
                                minVoorraadLabel,
                                minVoorraadEntry,
                                maxVoorraadLabel,
                                maxVoorraadEntry,
                                stockSwitchLayout
                    }
            };


            StackLayout ButtonsLayout = new StackLayout()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.End,
                Spacing = 0,
                Children = {
                        schaplabelButton,
                        verwijderenButton,
                        toevoegenButton,
                        scannenButton
                    }
            };

            StackLayout listStackLayout = new StackLayout()
            {
                WidthRequest = Application.Current.MainPage.Width - 40,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Spacing = 0,
                Padding = new Thickness(20, 20),
                Children =
                {
                    EntriesStockLayout,
                    ButtonsLayout
                }
            };

            ScrollView scrollView = new ScrollView()
            {
                Content = listStackLayout
            };

            Content = scrollView;
        }


        // methods

        private void MinimalMaximalCheck()
        {
            // Warns only when both texts parse, min exceeds max, and max is above zero. For
            // example, min 10 with max 5 shows the toast, while min 10 with max 0 does not.
            // AllFieldsFilledInCheck runs in every case.
            double minVoorraad;
            double maxVoorraad;
            if (double.TryParse(minVoorraadEntry.Text, out minVoorraad) && double.TryParse(maxVoorraadEntry.Text, out maxVoorraad)
                && minVoorraad > maxVoorraad && maxVoorraad > 0)
            {
                CrossToastPopUp.Current.ShowToastMessage("Minimale voorraad kan niet groter zijn dan maximale voorraad.");
            }
            AllFieldsFilledInCheck();
        }

        /// <summary>
        /// Stores the article-row controls in the page's fields, binds their visibility and enabled
        /// state to NewPage, and attaches the scan, lookup, keyboard and info handlers.
        /// </summary>
        private void AddEventsToArtikelEntries(Entry ScannerEntry,Entry ArtikelEntry,Image KeyboardImage,Image InfoImage,List<Label> InfoArticleLabels, Grid InfoArticleGrid)
        {
            keyboardimage = KeyboardImage;
            infoimage = InfoImage;
            infoArticleLabels = InfoArticleLabels;
            infoArticleGrid = InfoArticleGrid;
            scannerartikelEntry = ScannerEntry;
            artikelEntry = ArtikelEntry;

            scannerartikelEntry.SetBinding(Entry.IsEnabledProperty, "NewPage");
            scannerartikelEntry.SetBinding(Entry.IsVisibleProperty, "NewPage");
            scannerartikelEntry.TextChanged += (a, c) => {
                // Any non-empty text in the enabled scanner entry counts as a finished scan. The
                // entry loses focus and the code goes to ScanningComplete without a manual step.
                if (scannerartikelEntry.Text != string.Empty && scannerartikelEntry.IsEnabled)
                {
                    scannerartikelEntry.Unfocus();
                    ScanningComplete(scannerartikelEntry.Text, "Nieuwe voorraad", false);
                }
            };

            artikelEntry.SetBinding(Entry.TextProperty, "Eancode");
            artikelEntry.SetBinding(Entry.IsEnabledProperty, "NewPage");
            // The inverted binding makes this entry visible only in editing mode, while the
            // scanner entry is visible only in scanning mode, so exactly one of the two is shown.
            artikelEntry.SetBinding(Entry.IsVisibleProperty, "NewPage", BindingMode.Default, new BooleanInverter());

            artikelEntry.TextChanged += (a, c) =>
            {
                // Marks an edit, so the unfocus handler looks up stock only after the text has
                // actually changed.
                artikelchanged = true;
            };


            // A second handler on the same event runs after the first. It fires only when the
            // on-screen keyboard is inactive and the first character of the Android release string
            // is "6": "6.0.1" matches, while "10" does not because its first character is "1". It
            // passes the label "Voorraad".
            scannerartikelEntry.TextChanged += (a, c) => {
                var version = Android.OS.Build.VERSION.Release;
                if (scannerartikelEntry.Text != string.Empty && scannerartikelEntry.IsEnabled && UtilityService.keyboardactive == false && version.Substring(0, 1) == "6")
                {
                    ScanningComplete(scannerartikelEntry.Text, "Voorraad", false);
                }
            };


            artikelEntry.Unfocused += async (a, c) =>
            {
                    // The lookup needs a change since the last unfocus, non-blank text, an enabled
                    // entry, and no back-button press in progress.
                    if (artikelchanged == true && !string.IsNullOrWhiteSpace(artikelEntry.Text) && artikelEntry.IsEnabled == true && ViewService.backbuttonpressed == false)
                    {
                        await GetStockByEancode(artikelEntry.Text);
                    }
                    // Blank text disables saving whether or not a lookup ran.
                    if (string.IsNullOrWhiteSpace(artikelEntry.Text)) {
                        toevoegenButton.IsEnabled = false;
                    }
                    // Cleared after every unfocus, so leaving the field again without typing does
                    // not repeat the lookup.
                    artikelchanged = false;
               };

            keyboardimage.SetBinding(Image.IsVisibleProperty, "NewPage");
            keyboardimage.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                Command = new Command(() =>
                {
                    // When the keyboard is about to be activated, pending edits are forgotten so
                    // the mode switch does not trigger a stock lookup.
                    if (UtilityService.keyboardactive == false)
                    {
                        artikelchanged = false;
                    }
                    App.Current.utilityService.KeyboardPressed(keyboardimage, artikelEntry, scannerartikelEntry);

                }),
                NumberOfTapsRequired = 1
            });

            infoimage.SetBinding(Image.IsVisibleProperty, "NewPage");
            infoimage.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                Command = new Command(() =>
                {
                    // Showing the article details is delegated to viewService, using the grid and
                    // labels stored earlier.
                    App.Current.viewService.InfoButtonClicked(infoimage, infoArticleLabels, infoArticleGrid);
                }),
                NumberOfTapsRequired = 1
            });
        }
    }
}
