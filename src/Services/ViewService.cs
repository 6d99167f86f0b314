/*
 * Builds the Xamarin.Forms building blocks that pages assemble: a header bar with title, optional
 * shop name and back image, a day-by-day date bar, styled buttons and labels, plus/minus buttons
 * for an entry, and article and supplier input blocks. Most builders create their controls, pass
 * them to a caller-supplied callback so the page can attach handlers and keep references, and only
 * then arrange them into layouts and return the root. State is shared through the static
 * back-button fields, which each CreateNavigation call replaces, and the instance flag infoactive,
 * which CreateNavigation resets and InfoButtonClicked changes.
 */
using System;
using System.Collections.Generic;
using GaltaTia.ViewModels;
using GaltaTia.Views;
using Xamarin.Forms;

namespace GaltaTia.Services
{
    public class ViewService
    {
        /// <summary>
        /// Static, so it holds the image from the most recent CreateNavigation call on any
        /// ViewService instance; earlier headers keep their own images but lose this reference.
        /// </summary>
        public static Image backbutton;
        /// <summary>
        /// Set true only when the default back path pops the page; every CreateNavigation call
        /// resets it to false, and a custom back callback leaves it false.
        /// </summary>
        public static bool backbuttonpressed;
        /// <summary>
        /// Whether the article info grid is shown; read and written by both InfoButtonClicked
        /// overloads.
        /// </summary>
        public bool infoactive;
        private const int fontsizebutton = 18;
        private const int fontsizelabel = 16;

        /// <summary>
        /// The header is a 60-high grid of three columns (30, star, 30); the empty right column
        /// balances the back image so the title stays centred. The grid and a separator are stacked
        /// vertically and returned.
        /// </summary>
        public StackLayout CreateNavigation(string title, INavigation navigation, Action callOtherFuncOnBack = null, bool showShop = true, bool renderBackButton = true)
        {
            var GRID = new Grid {Padding = new Thickness(20, 0, 20, 0), ColumnSpacing = 0, RowSpacing = 0};
            GRID.RowDefinitions.Add(new RowDefinition {Height = 60});
            GRID.ColumnDefinitions.Add(new ColumnDefinition() {Width = 30});
            GRID.ColumnDefinitions.Add(new ColumnDefinition() {Width = GridLength.Star});
            GRID.ColumnDefinitions.Add(new ColumnDefinition() {Width = 30});

            var STACKMAIN = new StackLayout
                {Orientation = StackOrientation.Vertical, HorizontalOptions = LayoutOptions.FillAndExpand, Spacing = 0, Padding = 0, BackgroundColor = Color.FromHex("e2e4e8")};

            var TITLESTACK = new StackLayout {Padding = 0, VerticalOptions = LayoutOptions.Center, HorizontalOptions = LayoutOptions.Center, Spacing = 0};
            var TITLELABEL = new Label
            {
                HorizontalOptions = LayoutOptions.Center, HorizontalTextAlignment = TextAlignment.Center, VerticalOptions = LayoutOptions.CenterAndExpand, Text = title, TextColor = Color.FromHex("3f7999"), FontSize = 24
            };
            TITLESTACK.Children.Add(TITLELABEL);
            if (showShop)
            {
                // The shop line is added only when showShop is true and App.Current.defaultShop is
                // non-null; long names are cut at the tail.
                if (App.Current.defaultShop != null)
                {
                    var SHOPTEXTLABEL = new Label
                    {
                    HorizontalOptions = LayoutOptions.Center, HorizontalTextAlignment = TextAlignment.Center, VerticalOptions = LayoutOptions.CenterAndExpand, Text = App.Current.defaultShop, LineBreakMode = LineBreakMode.TailTruncation, TextColor = Color.FromHex("3f7999"), 
                    };
                    TITLESTACK.Children.Add(SHOPTEXTLABEL);
                }
            }

            // The image is built and the static field replaced even when renderBackButton is
            // false, so the field then refers to an image that is never placed on screen.
            backbutton = new Image();
            backbutton.WidthRequest = 30;
            backbutton.HeightRequest = 30;
            backbutton.Source = "backbutton.png";
            backbuttonpressed = false;
            backbutton.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                Command = new Command(() =>
                {
                    // A supplied callback replaces the default behaviour entirely: nothing is
                    // popped and backbuttonpressed stays false, so the callback must navigate
                    // itself if it needs to.
                    if (callOtherFuncOnBack != null)
                    {
                        callOtherFuncOnBack();
                    }
                    else
                    {
                        backbuttonpressed = true;
                        // The pop is not awaited and runs without animation; the flag is set just
                        // before it.
                        navigation.PopAsync(false);
                    }
                })
            });

            if (renderBackButton)
            {
                GRID.Children.Add(backbutton, 0, 0);
            }

            GRID.Children.Add(TITLESTACK, 1, 0);

            var SEPERATOR = CreateSeperator();
            STACKMAIN.Children.Add(GRID);
            STACKMAIN.Children.Add(SEPERATOR);
            // Resetting here means a freshly built page starts with the info grid hidden, so the
            // first one-argument toggle shows it.
            infoactive = false;
            return STACKMAIN;
        }

        /// <summary>
        /// The callback receives the picker, text label, both arrow images and the title stack
        /// before they are placed in the grid, so it can attach date-change and tap handlers and
        /// fill the label.
        /// </summary>
        public Grid CreateDayNavigationLayer(DateTime date, Action<DatePicker,Label, Image, Image, StackLayout > callback)
        {
            // The selectable range runs from two years before to the moment this method runs; both
            // bounds come from DateTime.Now at build time.
            var DATEPICKER = new DatePicker
                {Date = date, HorizontalOptions = LayoutOptions.Center, Margin = new Thickness(0, -5, 0, -10), TextColor = Color.Black, FontSize = 17, FontAttributes = FontAttributes.Bold, Format = "dd-MM-yyyy", MaximumDate = DateTime.Now, MinimumDate = DateTime.Now.AddYears(-2)};
            var TEXTLABEL = new Label {TextColor = Color.Black, Margin = new Thickness(0, 0, 0, 10), HorizontalOptions = LayoutOptions.CenterAndExpand, FontSize = 15};

            var TITLESTACK = new StackLayout {HorizontalOptions = LayoutOptions.Center, Spacing = 0, Padding = 0};
            TITLESTACK.Children.Add(DATEPICKER);
            TITLESTACK.Children.Add(TEXTLABEL);
            // Arrow visibility is computed once from the incoming date: the previous arrow shows
            // only when date is after MinimumDate, the next arrow only when date is before
            // MaximumDate. Nothing here updates them later, so the callback must do so when the
            // date changes.
            var PREVIOUSDAYIMAGE = new Image
                {WidthRequest = 30, HeightRequest = 30, IsVisible = (date > DATEPICKER.MinimumDate), Source = "blackbackbuttonleft.png"};
            var NEXTDAYIMAGE = new Image
                {WidthRequest = 30, HeightRequest = 30, IsVisible = (date < DATEPICKER.MaximumDate), Source = "blackbackbuttonright.png"};


            // Same three-column shape as the header: left arrow, centred date stack, right arrow.
            var GRID = new Grid {Padding = new Thickness(20,3,20,1), ColumnSpacing = 0, RowSpacing = 0};
            GRID.RowDefinitions.Add(new RowDefinition {Height = 60});
            GRID.ColumnDefinitions.Add(new ColumnDefinition() {Width = 30});
            GRID.ColumnDefinitions.Add(new ColumnDefinition() {Width = GridLength.Star});
            GRID.ColumnDefinitions.Add(new ColumnDefinition() {Width = 30});

            callback(DATEPICKER, TEXTLABEL, PREVIOUSDAYIMAGE, NEXTDAYIMAGE, TITLESTACK);
            GRID.Children.Add(PREVIOUSDAYIMAGE, 0, 0);
            GRID.Children.Add(TITLESTACK, 1, 0);
            GRID.Children.Add(NEXTDAYIMAGE, 2, 0);
            return GRID;
        }

        /// <summary>
        /// size sets the height; with margin true the line is inset 10 on each side, otherwise it
        /// spans the full width.
        /// </summary>
        public BoxView CreateSeperator(bool margin = false, int size = 3)
        {
            return new BoxView {BackgroundColor = Color.FromHex("d3d3d3"), HeightRequest = size, Margin = margin ? new Thickness(10, 0, 10, 0) : new Thickness(0) };
        }

        /// <summary>
        /// The shared blue, rounded, full-width button used as the standard action button.
        /// </summary>
        public Button CreateDefaultButton(string text)
        {
            return new Button {Text = text, FontSize = fontsizebutton, Margin = new Thickness(3), TextColor = Color.White, CornerRadius = 8, HeightRequest = 50, BackgroundColor = Color.FromHex("3f7999"),
                HorizontalOptions = LayoutOptions.FillAndExpand};
        }

        public Label CreateDefaultLabel(string text)
        {
            return new Label {Margin = new Thickness(4, 0, 0, 0), FontSize = fontsizelabel, Text = text, HorizontalOptions = LayoutOptions.StartAndExpand, FontAttributes = FontAttributes.Bold, TextColor = Color.Black };
        }

        /// <summary>
        /// Same as CreateDefaultLabel but without StartAndExpand, so the label keeps its default
        /// horizontal placement.
        /// </summary>
        public Label CreateDefaultLabelArticle(string text)
        {
            return new Label { Margin = new Thickness(4, 0, 0, 0), FontSize = fontsizelabel, Text = text, FontAttributes = FontAttributes.Bold, TextColor = Color.Black };
        }

        /// <summary>
        /// Each button first has the utility service change the entry's text (true for plus, false
        /// for minus) and then calls callback, so the callback sees the updated value.
        /// </summary>
        public StackLayout CreatePlusMinusButtonStack(Entry entry, Action callback)
        {

            var MINUSBUTTON = new Button {Text = "−", FontSize = 25, Margin = new Thickness(1, 0, 3, 3), HeightRequest = 50, CornerRadius = 8, TextColor = Color.White,
                BackgroundColor = Color.FromHex("3f7999"), HorizontalOptions = LayoutOptions.FillAndExpand};
            MINUSBUTTON.Clicked += (a, c) =>
            {
                App.Current.utilityService.PlusMinusTextField(false, entry);
                callback();
            };

            var PLUSBUTTON = new Button
            {
                Text = "+", FontSize = 25, HeightRequest = 50, CornerRadius = 8, Margin = new Thickness(3, 0, 1, 3), TextColor = Color.White,
                BackgroundColor = Color.FromHex("3f7999"), HorizontalOptions = LayoutOptions.FillAndExpand
            };
            PLUSBUTTON.Clicked += (a, c) =>
            {
                App.Current.utilityService.PlusMinusTextField(true, entry);
                callback();
            };

            var STACKMAIN = new StackLayout
                {Orientation = StackOrientation.Horizontal, HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.Fill, Spacing = 0, Padding = new Thickness(0, 0, 0, 10)};
            // Plus is added first, so it sits on the left and minus on the right; their margins
            // mirror each other.
            STACKMAIN.Children.Add(PLUSBUTTON);
            STACKMAIN.Children.Add(MINUSBUTTON);

            return STACKMAIN;
        }

        /// <summary>
        /// Two article entries share one row and only one is visible, chosen by
        /// UtilityService.keyboardactive; the image shows the icon for the other mode. The callback
        /// is expected to wire the switching, the lookup, the info toggle and the info labels.
        /// </summary>
        public StackLayout CreateArticleEntryLayout(Action<Entry, Entry, Image, Image, List<Label>, Grid> callback)
        {
            var ARTICLELABEL = App.Current.viewService.CreateDefaultLabel("Artikel");
            // The FocusedEntry is visible when keyboardactive is false, and the plain Entry below
            // when it is true.
            var ARTICLEENTRY = new FocusedEntry(false)
                {Keyboard = Keyboard.Numeric, Placeholder = "800123456", HorizontalOptions = LayoutOptions.FillAndExpand, IsEnabled = true, IsVisible = !(UtilityService.keyboardactive) };
            var ARTICLEENTRYCAM = new Entry
                {Keyboard = Keyboard.Numeric, Placeholder = "800123456", HorizontalOptions = LayoutOptions.FillAndExpand, IsEnabled = true, IsVisible = UtilityService.keyboardactive};
            
            var ARTICLECAMERAIMAGE = new Image
                {Source = UtilityService.keyboardactive ? "keyboardnotactive.png" : "keyboardactive.png", WidthRequest = 30, HeightRequest = 30, HorizontalOptions = LayoutOptions.Fill};
            var ARTICLEINFOIMAGE = new Image {Source = "moreinfonotactive.png", WidthRequest = 24, HeightRequest = 24, Margin = new Thickness(3, 0), HorizontalOptions = LayoutOptions.Fill };

            var ARTICLEDESCRIPTIONCAPTION = App.Current.viewService.CreateDefaultLabel("Omschrijving:");
            var ARTICLEPRICECAPTION = App.Current.viewService.CreateDefaultLabel("Verkoopprijs:");
            var ARTICLESUPPLIERCAPTION = App.Current.viewService.CreateDefaultLabel("Leverancier:");

            var ARTICLEDESCRIPTIONLABEL = new Label {FontSize = fontsizelabel, HorizontalOptions = LayoutOptions.EndAndExpand, LineBreakMode = LineBreakMode.WordWrap, HorizontalTextAlignment = TextAlignment.End, Text = "-"};
            var ARTICLEPRICELABEL = new Label { FontSize = fontsizelabel, HorizontalOptions = LayoutOptions.EndAndExpand, HorizontalTextAlignment = TextAlignment.End, Text = "-"};
            var ARTICLESUPPLIERLABEL = new Label { FontSize = fontsizelabel, HorizontalOptions = LayoutOptions.EndAndExpand, HorizontalTextAlignment = TextAlignment.End, Text = "-" };

            // The order (description, price, supplier) matches grid rows 0 to 2, so a callback
            // filling the labels by index writes to the matching caption. Each starts as "-".
            var INFOLABELS = new List<Label>
            {
                ARTICLEDESCRIPTIONLABEL,
                ARTICLEPRICELABEL,
                ARTICLESUPPLIERLABEL
            };
            // Auto-width captions on the left and star-width values on the right; hidden until
            // InfoButtonClicked shows it.
            var ARTICLEINFOGRID = new Grid {ColumnDefinitions = {new ColumnDefinition {Width = GridLength.Auto}, new ColumnDefinition { Width = GridLength.Star } }, RowDefinitions = { new RowDefinition {Height = GridLength.Auto},new RowDefinition { Height = GridLength.Auto}, new RowDefinition { Height = GridLength.Auto} }, RowSpacing = 5, ColumnSpacing = 5, IsVisible = false, Padding = new Thickness(20, 0, 22, 0), VerticalOptions = LayoutOptions.FillAndExpand};
            ARTICLEINFOGRID.Children.Add(ARTICLEDESCRIPTIONCAPTION,0,0);
            ARTICLEINFOGRID.Children.Add(ARTICLEDESCRIPTIONLABEL,1,0);
            ARTICLEINFOGRID.Children.Add(ARTICLEPRICECAPTION,0,1);
            ARTICLEINFOGRID.Children.Add(ARTICLEPRICELABEL, 1, 1);
            ARTICLEINFOGRID.Children.Add(ARTICLESUPPLIERCAPTION, 0, 2);
            ARTICLEINFOGRID.Children.Add(ARTICLESUPPLIERLABEL, 1, 2);
            // The callback runs before the controls are placed in their stacks, matching the other
            // builders.
            callback(ARTICLEENTRY, ARTICLEENTRYCAM, ARTICLECAMERAIMAGE, ARTICLEINFOIMAGE, INFOLABELS, ARTICLEINFOGRID);

            var STACKARTICLEINPUT =
                new StackLayout {Orientation = StackOrientation.Horizontal, Padding = 0, Spacing = 0, Children = {ARTICLEENTRY, ARTICLEENTRYCAM, ARTICLECAMERAIMAGE, ARTICLEINFOIMAGE}};

            var STACKMAIN = new StackLayout {Orientation = StackOrientation.Horizontal, Padding = 0, Spacing = 0, Children = { ARTICLEINFOGRID } };
            
            return new StackLayout {Spacing = 0, Padding = 0, Children = {ARTICLELABEL, STACKARTICLEINPUT, STACKMAIN}};
        }

        /// <summary>
        /// Same dual-entry switch as CreateArticleEntryLayout, without the info image or info grid.
        /// </summary>
        public StackLayout CreateSimpleArticleEntryLayout(Action<Entry, Entry, Image> callback)
        {
            var ARTICLELABEL = App.Current.viewService.CreateDefaultLabel("Artikel");
            var ARTICLEENTRY = new FocusedEntry(false)
                { Keyboard = Keyboard.Numeric, Placeholder = "800123456", HorizontalOptions = LayoutOptions.FillAndExpand, IsEnabled = true, IsVisible = !(UtilityService.keyboardactive) };
            var ARTICLEENTRYCAM = new Entry
                { Keyboard = Keyboard.Numeric, Placeholder = "800123456", HorizontalOptions = LayoutOptions.FillAndExpand, IsEnabled = true, IsVisible = UtilityService.keyboardactive };
            var ARTICLECAMERAIMAGE = new Image
                { Source = UtilityService.keyboardactive ? "keyboardnotactive.png" : "keyboardactive.png", WidthRequest = 30, HeightRequest = 30, HorizontalOptions = LayoutOptions.Fill };

            callback(ARTICLEENTRY, ARTICLEENTRYCAM, ARTICLECAMERAIMAGE);

            var STACKARTICLEINPUT =
                new StackLayout { Orientation = StackOrientation.Horizontal, Padding = 0, Spacing = 0, Children = { ARTICLEENTRY, ARTICLEENTRYCAM, ARTICLECAMERAIMAGE } };

            return new StackLayout { Spacing = 0, Padding = 0, Children = { ARTICLELABEL, STACKARTICLEINPUT } };
        }

        /// <summary>
        /// A text filter entry sits above the supplier picker; the callback is expected to fill the
        /// picker and narrow it from the entry's text.
        /// </summary>
        public StackLayout CreateSupplierEntryLayout(Action<Entry, Picker> callback)
        {
            var SUPPLIERLABEL = App.Current.viewService.CreateDefaultLabel("Leverancier");
            var SUPPLIERENTRY = new Entry
                { Keyboard = Keyboard.Text, Placeholder = "Filter", HorizontalOptions = LayoutOptions.FillAndExpand, IsEnabled=true, IsVisible=true};

            var SUPPLIERPICKER = new Picker { HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.End, Title = "Leverancier" };

            callback(SUPPLIERENTRY, SUPPLIERPICKER);

            var STACKARTICLEINPUT =
                new StackLayout { Orientation = StackOrientation.Horizontal, Padding = 0, Spacing = 0, Children = { SUPPLIERENTRY } };

            var STACKSUPPLIERINPUT =
                new StackLayout { Orientation = StackOrientation.Horizontal, Padding = 0, Spacing = 0, Children = { SUPPLIERPICKER } };

            return new StackLayout { Spacing = 0, Padding = 0, Children = { SUPPLIERLABEL, STACKARTICLEINPUT, STACKSUPPLIERINPUT } };
        }

        /// <summary>
        /// Toggles relative to the shared infoactive flag, so if several article layouts use one
        /// ViewService they flip together from the same state.
        /// </summary>
        public void InfoButtonClicked(Image infoImage, List<Label> InfoArticleLabels, Grid InfoArticleGrid)
        {
            InfoButtonClicked(infoImage, InfoArticleLabels, InfoArticleGrid, !infoactive);
        }

        /// <summary>
        /// Sets the flag explicitly, then brings the image, grid and every label in line with it,
        /// so a caller can force the info area open or closed whatever its current state.
        /// </summary>
        public void InfoButtonClicked(Image infoImage, List<Label> InfoArticleLabels, Grid InfoArticleGrid, bool InfoActive)
        {
            infoactive = InfoActive;
            if (infoactive)
                infoImage.Source = "moreinfo.png";
            else
                infoImage.Source = "moreinfonotactive.png";
            InfoArticleGrid.IsVisible = infoactive;
            // Each label's own visibility is set as well, so labels hidden earlier become visible
            // again when the grid is shown.
            foreach (Label label in InfoArticleLabels)
            {
                label.IsVisible = infoactive;
            }
        }
    }
}
