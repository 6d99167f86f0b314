/*
 * Builds a stock-check page in code: an article entry block from the view service, a numeric stock
 * field with a loading image and plus/minus buttons, and a column of action buttons. Most controls
 * bind to the binding context, where "NewPage" decides which article entry is visible and which
 * buttons are enabled, while "Eancode" and "Stock" carry the values. Scanned or typed codes go to
 * the inherited ScanningComplete or GetStockByEancode, and the buttons call inherited remove, save
 * and print methods with the "Voorraadcontrole" context. The handlers that read artikelEntry
 * depend on AddEventsToArtikelEntries having stored the controls first.
 */
using GaltaTia.Helpers;
using GaltaTia.ViewModels;
using GaltaTia.ViewModels.Converters;
using System;
using Xamarin.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GaltaTia.Services;
using System.Collections.Generic;
using Application = Xamarin.Forms.Application;


namespace GaltaTia.Views.Scannen.Carousel
{
    public class ArtikelPage : BaseArtikelPage
    {
        public ArtikelPage()
        {
            
            // AddEventsToArtikelEntries is passed as a callback that receives the controls this
            // layout contains, so the article entries are wired there rather than here.
            var artikelentrystacklayout = App.Current.viewService.CreateArticleEntryLayout(AddEventsToArtikelEntries);
            var opvoorraadlabel = App.Current.viewService.CreateDefaultLabel("Op voorraad");
            // The initial "1" is overwritten by the Stock binding once a binding context supplies
            // a value.
            opVoorraadEntry = new FocusedEntry(true) {Keyboard = Keyboard.Numeric, Text="1", HorizontalOptions = LayoutOptions.FillAndExpand };
            opVoorraadEntry.SetBinding(Entry.TextProperty, "Stock");
            // Manual edits of the stock value re-run the completeness check when focus leaves the
            // field.
            opVoorraadEntry.Unfocused += (a, c) => { AllFieldsFilledInCheck(); };
            loadingimage = new Image()
            {
                Source="loading.png",
                WidthRequest = 20,
                HeightRequest = 20,
                IsVisible = false,
                HorizontalOptions = LayoutOptions.Fill
            };
            var opvoorraadentrystacklayout = new StackLayout { Orientation = StackOrientation.Horizontal,Spacing=0,Padding=0 };
            opvoorraadentrystacklayout.Children.Add(opVoorraadEntry);
            opvoorraadentrystacklayout.Children.Add(loadingimage);
            // The plus/minus stack gets the same entry and check callback, so button changes are
            // checked like typed ones.
            plusminusbuttonsstack = App.Current.viewService.CreatePlusMinusButtonStack(opVoorraadEntry, AllFieldsFilledInCheck);


            verwijderenButton = App.Current.viewService.CreateDefaultButton("Verwijderen");
            // Removing is enabled only for an existing article, where NewPage is false.
            verwijderenButton.SetBinding(Button.IsEnabledProperty, "NewPage", converter: new BooleanInverter());
            verwijderenButton.Clicked += (a, c) => { RemoveArticle(artikelEntry.Text, "Voorraadcontrole"); };
            toevoegenButton = App.Current.viewService.CreateDefaultButton("Communiceren");
            toevoegenButton.IsEnabled = false;
            // The button starts disabled, and its label switches between the two texts as NewPage
            // changes.
            toevoegenButton.SetBinding(Button.TextProperty, "NewPage", converter: new BooleanToText("Communiceren", "Opslaan"));
            toevoegenButton.Clicked += (a, c) => { AddStockCorrection("Voorraadcontrole"); };

            scannenButton = App.Current.viewService.CreateDefaultButton("Scannen");
            // Camera scanning is only available on a new page.
            scannenButton.SetBinding(Button.IsEnabledProperty, "NewPage"); ;
            scannenButton.Clicked += async (a, c) => { await ScannerService.StartScanning(Navigation, "Voorraadcontrole", ScanningComplete); };


            schaplabelButton = App.Current.viewService.CreateDefaultButton("Schaplabel printen");
            schaplabelButton.IsEnabled = false;
            schaplabelButton.Clicked += (a, c) => { PrintSchaplabel(artikelEntry.Text); };


            var firstlayout = new StackLayout { HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.FillAndExpand, Spacing = 0, Padding = new Thickness(0, 0, 0, 20) };
            firstlayout.Children.Add(artikelentrystacklayout);
            firstlayout.Children.Add(opvoorraadlabel);
            firstlayout.Children.Add(opvoorraadentrystacklayout);
            firstlayout.Children.Add(plusminusbuttonsstack);

            var secondlayout = new StackLayout { HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.End, Spacing = 0 };

            secondlayout.Children.Add(schaplabelButton);
            secondlayout.Children.Add(verwijderenButton);
            secondlayout.Children.Add(toevoegenButton);
            secondlayout.Children.Add(scannenButton);



            // The 40 subtracted from the main page width matches the 20 padding on each side.
            StackLayout MainLayout = new StackLayout() { WidthRequest = Application.Current.MainPage.Width-40, VerticalOptions = LayoutOptions.FillAndExpand, Spacing = 0, Padding = new Thickness(20) };
            MainLayout.Children.Add(firstlayout);
            MainLayout.Children.Add(secondlayout);
            ScrollView scrollView = new ScrollView { Content = MainLayout };
            Content = scrollView;
        }
        /// <summary>
        /// Stores the controls built by the view service in fields so the constructor's button
        /// handlers and the inherited methods can use them, then binds their visibility and enabled
        /// state to NewPage and attaches the scan, edit and tap handlers.
        /// </summary>
        void AddEventsToArtikelEntries(Entry ScannerEntry,Entry ArtikelEntry, Image KeyboardImage,Image InfoImage, List<Label> InfoArticleLabels,Grid InfoArticleGrid)
        {
            keyboardimage = KeyboardImage;
            infoimage = InfoImage;
            infoArticleLabels = InfoArticleLabels;
            infoArticleGrid = InfoArticleGrid;
            scannerartikelEntry = ScannerEntry;
            artikelEntry = ArtikelEntry;
            scannerartikelEntry.SetBinding(VisualElement.IsEnabledProperty, "NewPage");
            scannerartikelEntry.SetBinding(VisualElement.IsVisibleProperty, "NewPage");
            scannerartikelEntry.TextChanged += (a, c) =>
            {
                // Non-empty text in the enabled scanner entry while the soft keyboard is off
                // counts as a finished hardware scan, and the entry is unfocused before processing
                // it.
                if (scannerartikelEntry.Text != string.Empty && scannerartikelEntry.IsEnabled && !UtilityService.keyboardactive)
                {
                    scannerartikelEntry.Unfocus();
                    ScanningComplete(scannerartikelEntry.Text, "Voorraadcontrole", false);
                }
            };
            artikelEntry.SetBinding(Entry.TextProperty, "Eancode");
            artikelEntry.SetBinding(VisualElement.IsEnabledProperty, "NewPage");
            artikelEntry.SetBinding(VisualElement.IsVisibleProperty, "NewPage", converter: new BooleanInverter());
            // Marks a manual edit, so the Unfocused handler loads stock only when the text
            // actually changed.
            artikelEntry.TextChanged += (a, c) => { artikelchanged = true; };
            scannerartikelEntry.TextChanged += (a, c) =>
            {
                string version = Android.OS.Build.VERSION.Release;
                // On devices whose Android release string starts with "6", this handler runs
                // together with the one above for the same change, so ScanningComplete is called
                // twice, once with "Voorraadcontrole" and once with "Voorraad".
                if (scannerartikelEntry.Text != string.Empty && scannerartikelEntry.IsEnabled && !UtilityService.keyboardactive && version.Substring(0, 1) == "6")
                {
                    ScanningComplete(scannerartikelEntry.Text, "Voorraad", false);
                }
            };
            artikelEntry.Unfocused += async (a, c) =>
            {

            //Do not reaload the ItemField when the page is closed
            if (artikelchanged && !string.IsNullOrWhiteSpace(artikelEntry.Text) && artikelEntry.IsEnabled && !ViewService.backbuttonpressed)
                {
                    await GetStockByEancode(artikelEntry.Text);
                }
                // A cleared article code disables saving whether or not a lookup ran.
                if (string.IsNullOrWhiteSpace(artikelEntry.Text)) 
                {
                    toevoegenButton.IsEnabled = false;
                }
                // Resetting the flag keeps a later unfocus without new edits from reloading the
                // same article.
                artikelchanged = false;
            };
            keyboardimage.SetBinding(VisualElement.IsVisibleProperty, "NewPage");
            keyboardimage.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                Command = new Command(() =>
                {
                    // Only when the keyboard is not yet active, any pending edit flag is dropped,
                    // so switching input mode does not trigger a lookup on the next unfocus.
                    if(!UtilityService.keyboardactive) { artikelchanged = false; }
                    App.Current.utilityService.KeyboardPressed(keyboardimage, artikelEntry, scannerartikelEntry);
                }),
                NumberOfTapsRequired = 1
            });
            infoimage.SetBinding(VisualElement.IsVisibleProperty, "NewPage");
            infoimage.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                Command = new Command(() =>
                {
                    // The view service receives the info labels and grid captured above and
                    // handles what the tap shows.
                    App.Current.viewService.InfoButtonClicked(infoimage, infoArticleLabels,infoArticleGrid);
                }),
                NumberOfTapsRequired = 1
            });
        }
        
    }
}
