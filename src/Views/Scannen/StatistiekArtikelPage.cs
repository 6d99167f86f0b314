/*
 * Shows a six-week line chart of one article's sales, stock or turnover figures, plus the
 * article's description, price and supplier. A lookup can start from the camera scan button, from
 * text arriving in the scanner entry or the clipboard, from leaving the manual entry after editing
 * it, or from changing the week filter, and each of these runs ScanningComplete. ScanningComplete
 * fetches the KPIs for the chosen filter, pads them to six weeks with FillEmptyWeekNumbers, fills
 * the info labels from the latest week and redraws the chart through ShowDataOfSelectedProperty.
 * The padded list stays in the kpis field, so changing the property picker redraws from it without
 * fetching again.
 */
using Android.OS;
using Microcharts;
using Microcharts.Forms;
using Newtonsoft.Json;
using GaltaTia.DataModels;
using GaltaTia.Interfaces;
using GaltaTia.Services;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Xamarin.Forms;
using Color = Xamarin.Forms.Color;
using Entry = Xamarin.Forms.Entry;

namespace GaltaTia.Views.Scannen
{
    public class StatistiekArtikelPage : ScBaseContentPage
    {
        // setup controls
        private Entry artikelEntry, scannerartikelEntry;
        private Image keyboardImage, loadingimage, infoimage;
        private Button scannenButton;
        /// <summary>
        /// Milliseconds used for the chart's animation and also as the delay and fade time that
        /// keeps label and year changes in step with that animation.
        /// </summary>
        private int animationDuration = 500;

        private ChartView chartView;
        private Picker dropdownlistProperty, dropdownlistWeekFilterType;
        /// <summary>
        /// The padded six-week series behind the chart. It is null before the first lookup and
        /// after a failed one, and ShowDataOfSelectedProperty then draws nothing.
        /// </summary>
        private List<ProductKPI> kpis;
        /// <summary>
        /// Maps each picker text to the name of a ProductKPI property that is read by reflection.
        /// The turnover key is also compared literally in ShowDataOfSelectedProperty to choose
        /// currency formatting, so the two must stay identical.
        /// </summary>
        private List<KeyValuePair<string, string>> dropdowndataProperty = new List<KeyValuePair<string, string>>()
        {
            new KeyValuePair<string, string>("Aantal verkocht", "SalesCount"),
            new KeyValuePair<string, string>("Voorraad aantal", "StockCount"),
            new KeyValuePair<string, string>("Omzet inclusief btw", "TurnOverInclVAT"),
        };
        /// <summary>
        /// Maps each picker text to a filter code that is sent to the API and matched literally in
        /// FillEmptyWeekNumbers and ShowYearOfSelectedWeekFilter. A code missing from those
        /// switches gives an empty series and unchanged year labels.
        /// </summary>
        private List<KeyValuePair<string, string>> dropdowndataWeekFilterType = new List<KeyValuePair<string, string>>()
        {
            new KeyValuePair<string, string>("Afgelopen weken huidig jaar", "Afgelopen6WKHJ"),
            new KeyValuePair<string, string>("Volgende weken vorig jaar", "Volgende6WKVJ"),
            new KeyValuePair<string, string>("Beide", "Volgende4WKVJAfgelopen4WKHJ"),
        };

        //infolayout
        private Label firstYear, secondYear;
        private StackLayout yearLayout, chartDataLayout;
        /// <summary>
        /// The KPI with the latest year and week from the last lookup, or null, and the source of
        /// the info labels.
        /// </summary>
        private ProductKPI MostRecentKPI;
        /// <summary>
        /// Set by typing in the manual entry and cleared after each unfocus or keyboard toggle, so
        /// leaving the field starts a lookup only when its text was actually edited.
        /// </summary>
        private bool artikelchanged;
        private List<Label> infoArticleLabels;
        private Grid infoArticleGrid;


        public StatistiekArtikelPage()
        {
            NavigationPage.SetHasNavigationBar(this, false);

            var source = new StackLayout
            {
                BackgroundColor = Color.White,
                Spacing = -0.5,
                Padding = 0,
            };

            source.Children.Add(
                App.Current.viewService.CreateNavigation("Statistiek artikel", Navigation)
            );
            
            // The callback assigns artikelEntry, scannerartikelEntry, keyboardImage, infoimage and
            // the info controls. Everything later in this constructor, including FillMostRecentKPI
            // and FocusArticleField, uses those fields and relies on them being set by now.
            var articleentrylayout = App.Current.viewService.CreateArticleEntryLayout(AddEventsToArtikelEntries);

            dropdownlistProperty = new Picker();
            foreach (var item in dropdowndataProperty)
            {
                dropdownlistProperty.Items.Add(item.Key);
            }
            dropdownlistProperty.SelectedIndex = 0;
            dropdownlistProperty.HorizontalOptions = LayoutOptions.FillAndExpand;
            // Registered before the handler below, so the chart is redrawn before the info panel
            // is updated.
            dropdownlistProperty.SelectedIndexChanged += ShowDataOfSelectedProperty;
            // Any change of the figure also calls InfoButtonClicked with false, which keeps the
            // chart view in step with the new selection.
            dropdownlistProperty.SelectedIndexChanged += (a, c) =>
            {
                App.Current.viewService.InfoButtonClicked(infoimage,infoArticleLabels, infoArticleGrid, false);
            };

            var dropdownlistpropertylayout = new StackLayout { Orientation = StackOrientation.Horizontal, Spacing = 0, Padding = 0 };
            dropdownlistpropertylayout.Children.Add(dropdownlistProperty);

            dropdownlistWeekFilterType = new Picker();
            foreach (var item in dropdowndataWeekFilterType)
            {
                dropdownlistWeekFilterType.Items.Add(item.Key);
            }
            dropdownlistWeekFilterType.SelectedIndex = 0;
            // Changing the week period needs new data from the API, so this repeats the whole
            // lookup for the current article. With an empty article field it does nothing.
            dropdownlistWeekFilterType.SelectedIndexChanged += (a,c) => {
                if (!string.IsNullOrEmpty(artikelEntry.Text)) {
                    App.Current.viewService.InfoButtonClicked(infoimage,infoArticleLabels, infoArticleGrid, false);
                    ScanningComplete(artikelEntry.Text, "Statistiek artikel", false);
                }
            };

            loadingimage = new Image
            {
                Source = "loading.png",
                WidthRequest = 40,
                HeightRequest = 40,
                Margin = new Thickness(10),
                IsVisible = false,
                HorizontalOptions = LayoutOptions.CenterAndExpand
            };

            chartView = new ChartView
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                Margin = new Thickness(0,0,0,-10),
                Chart = new LineChart
                {
                    LabelTextSize = 28,
                    MaxValue = 0.01f,
                    LineMode = LineMode.Straight,
                    LineSize = 5,
                    PointSize = 20,
                    AnimationDuration = new TimeSpan(0, 0, 0, 0, animationDuration),
                    LabelOrientation = Orientation.Horizontal,
                    ValueLabelOrientation = Orientation.Horizontal
                }
            };

            firstYear = App.Current.viewService.CreateDefaultLabel("");
            firstYear.HorizontalOptions = LayoutOptions.CenterAndExpand;
            secondYear = App.Current.viewService.CreateDefaultLabel("");
            secondYear.HorizontalOptions = LayoutOptions.CenterAndExpand;
            secondYear.IsVisible = false;

            yearLayout = new StackLayout { Padding = new Thickness(0, 0, 0, 10), Spacing = 0, Opacity = 0, Orientation = StackOrientation.Horizontal };
            yearLayout.Children.Add(firstYear);
            yearLayout.Children.Add(secondYear);


            chartDataLayout = new StackLayout { HorizontalOptions = LayoutOptions.FillAndExpand, Padding = new Thickness(0), Spacing = 0 };
            chartDataLayout.Children.Add(chartView);
            chartDataLayout.Children.Add(yearLayout);

            var chartlayout = new Grid { Padding = new Thickness(-20, 10, -20, 0), VerticalOptions = LayoutOptions.FillAndExpand };
            chartlayout.Children.Add(chartDataLayout, 0, 0);
            chartlayout.Children.Add(loadingimage, 0, 0);

            // With no list, this sets every info label to "-" until the first lookup succeeds.
            FillMostRecentKPI();

            scannenButton = App.Current.viewService.CreateDefaultButton("Scannen");
            scannenButton.Clicked += async (a, c) =>
            {
                // The scanner service calls ScanningComplete with the scanned code, the same path
                // used by manual and clipboard input.
                await ScannerService.StartScanning(Navigation, "Statistiek artikel", ScanningComplete);
            };

            var scannenlayout = new StackLayout { HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.End, Padding = new Thickness(20, 0, 20, 20), Spacing = 0, };
            scannenlayout.Children.Add(scannenButton);

            var articlelayout = new StackLayout { Padding = new Thickness(20, 20, 20, 0), HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.FillAndExpand, Spacing = 0,
                
            };
            articlelayout.Children.Add(articleentrylayout);
            articlelayout.Children.Add(dropdownlistpropertylayout);
            articlelayout.Children.Add(dropdownlistWeekFilterType);
            articlelayout.Children.Add(chartlayout);

            var layout = new StackLayout { Spacing = 0, VerticalOptions = LayoutOptions.FillAndExpand, Padding = 0 };
            layout.Children.Add(articlelayout);
            layout.Children.Add(scannenlayout);

            var scrollview = new ScrollView() { Padding=0, VerticalOptions=LayoutOptions.FillAndExpand};
            scrollview.Content = layout;
            source.Children.Add(scrollview);

            this.Content = source;

            // Puts focus on the article field that matches the current keyboard mode as soon as
            // the page is built.
            App.Current.utilityService.FocusArticleField(artikelEntry, scannerartikelEntry, keyboardImage);
        }


        /// <summary>
        /// Redraws the chart for the selected figure from kpis. A null sender means the call came
        /// from a completed lookup rather than from the picker, and only then are the year labels
        /// refreshed, because a change of figure does not change the weeks shown.
        /// </summary>
        private void ShowDataOfSelectedProperty(object sender = null, EventArgs e = null)
        {
            if (kpis != null)
            {
                string selectedvalue = dropdownlistProperty.Items[dropdownlistProperty.SelectedIndex];

                // Picker items come from the same list, so the key always matches and val is a
                // property name such as "SalesCount".
                string val = dropdowndataProperty.Where(x => x.Key == selectedvalue).FirstOrDefault().Value;

                List<Microcharts.Entry> entries = new List<Microcharts.Entry>();

                bool verticalLabels = false;

                foreach (var item in kpis)
                {
                    Type type = item.GetType();
                    // Reads the chosen property by name through reflection and converts it to
                    // float. A name that does not match a ProductKPI property would throw here.
                    float property = Convert.ToSingle(type.GetProperty(val).GetValue(item, null));

                    string label;
                    if (selectedvalue == "Omzet inclusief btw")
                    {
                        // Turnover is shown as currency with two decimals. For example, 1234.5
                        // becomes "€ 1234,50" or "€ 1234.50", depending on the current culture.
                        label = string.Format("€ {0:0.00}", Convert.ToDecimal(property));
                    }
                    else
                    {
                        label = property.ToString();
                    }       

                    // Long value labels would overlap when written horizontally, so any one label
                    // that is too long turns all of them vertical. "€ 123,45" has 8 characters and
                    // stays horizontal, while "€ 1234,50" has 9 and turns vertical. For counts the
                    // limit is 6 characters, so "1234567" turns vertical.
                    if ((selectedvalue == "Omzet inclusief btw" && label.Length > 8) || (selectedvalue != "Omzet inclusief btw" && label.Length > 6))
                    {
                        verticalLabels = true;
                    }

                    entries.Add(
                        new Microcharts.Entry(property)
                       {
                           Label = "Wk " + item.Week.ToString(),
                           ValueLabel = label,        
                           Color = SKColor.Parse("#3f7999")
                       }
                    );
                }

                if (sender == null)
                {
                    // Called before the new entries are assigned at the end, so the check inside
                    // it for earlier entries still sees the old chart.
                    ShowYearOfSelectedWeekFilter();
                }

                // When the chart already held entries, the orientation and minimum height change
                // is delayed by one animation duration, so it is applied after the animation
                // started by the entry assignment below. On the first draw it applies at once. The
                // delay is computed before Entries is replaced.
                Task.Delay(chartView.Chart.Entries == null ? 0 : animationDuration).ContinueWith(t => Device.BeginInvokeOnMainThread(() =>
                {
                    ((LineChart)chartView.Chart).ValueLabelOrientation = verticalLabels == true ? Orientation.Vertical : Orientation.Horizontal;

                    // Keeps the chart at least 190 units tall once it holds data, so it stays
                    // readable.
                    if (chartView.Height < 190)
                    {
                        chartView.HeightRequest = 190;
                    }
                }));
                
                // Assigning new entries starts the chart's animation. The continuation above is
                // already queued and runs after this line either way.
                chartView.Chart.Entries = entries;
            }
        }
        /// <summary>
        /// Fades the year labels out, sets them for the selected filter and fades them back in. The
        /// fade-out is instant when the chart has no entries yet. For the combined filter, the left
        /// label shows the current year and the right label shows last year, matching the order of
        /// the series built in FillEmptyWeekNumbers.
        /// </summary>
        private void ShowYearOfSelectedWeekFilter()
        {
            yearLayout.FadeTo(0, Convert.ToUInt32(chartView.Chart.Entries == null ? 0 : animationDuration), Easing.Linear).ContinueWith(t =>  Device.BeginInvokeOnMainThread(() =>
            {
   
                var val = dropdowndataWeekFilterType[dropdownlistWeekFilterType.SelectedIndex].Value;
                switch (val)
                {
                    case "Afgelopen6WKHJ":
                        secondYear.IsVisible = false;
                        firstYear.Text = DateTime.Now.Year.ToString();
                        break;
                    case "Volgende6WKVJ":
                        secondYear.IsVisible = false;
                        firstYear.Text = DateTime.Now.AddYears(-1).Year.ToString();
                        break;
                    case "Volgende4WKVJAfgelopen4WKHJ":
                        secondYear.IsVisible = true;
                        firstYear.Text = DateTime.Now.Year.ToString();
                        secondYear.Text = DateTime.Now.AddYears(-1).Year.ToString();
                        break;
                }
                yearLayout.FadeTo(1, Convert.ToUInt32(animationDuration), Easing.Linear);
            }));
        }
    
        /// <summary>
        /// Looks up the article and refreshes the chart and info labels. While the request runs,
        /// the chart and year labels are dimmed and the pickers, entries and scan button are
        /// disabled, and all of these are restored at the end on every path.
        /// </summary>
        private async void ScanningComplete(string eancode, string page, bool scanningfromcamera)
        {
            artikelEntry.Text = eancode;
            artikelEntry.TextColor = Color.Black;
            scannerartikelEntry.TextColor = Color.Black;

            List<Entry> entries = new List<Entry> { scannerartikelEntry, artikelEntry };
            List<Button> buttons = new List<Button> { scannenButton };

            chartView.Opacity = 0.5;

            // Dims the year labels only if they are fully shown. Labels still hidden after a
            // failed or first lookup stay hidden.
            if (yearLayout.Opacity == 1)
            {
                yearLayout.Opacity = 0.5;
            }
            
            dropdownlistProperty.IsEnabled = false;
            dropdownlistWeekFilterType.IsEnabled = false;
           
            // After a camera scan, the page switches to showing the manual entry with the keyboard
            // mode active. Setting the text above raised TextChanged and set artikelchanged, and
            // clearing it here keeps the next unfocus of that entry from starting the same lookup
            // again.
            if (scanningfromcamera)
            {
                keyboardImage.Source = "keyboardnotactive.png";
                artikelEntry.IsVisible = true;
                artikelchanged = false;
                UtilityService.keyboardactive = true;
                scannerartikelEntry.IsVisible = false;
            }

            App.Current.loadingService.EnableDisableButtonsEntries(true, loadingimage, buttons, entries);
            App.Current.loadingService.ShowLoading(loadingimage);

            if (DependencyService.Get<IConnectionManager>().IsConnected())
            {
                await Task.Run(async () =>
                {
                    try
                    {
                        // The period comes from the week filter picker at the time of the request.
                        // The API call and the padding run off the main thread.
                        var prekpis = await App.Current.dallatoApiService.GetKPIArticle(eancode, dropdowndataWeekFilterType[dropdownlistWeekFilterType.SelectedIndex].Value);
                        kpis = FillEmptyWeekNumbers(prekpis);
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            // Receives the raw API list rather than the padded one, so the
                            // zero-filled placeholder weeks never become the most recent KPI.
                            FillMostRecentKPI(prekpis);
                            // Called without a sender, so the year labels are refreshed along with
                            // the chart.
                            ShowDataOfSelectedProperty();
                        });

                    }
                    catch (Exception ex)
                    {
                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            // For an unknown article, the field is cleared and focused so the user
                            // can type or scan again. Any other error keeps the entered text.
                            if (ex.Message == "Onbekend artikel")
                            {
                                artikelEntry.Text = "";
                                artikelEntry.Focus();
                            }

                            // On any failure, the chart, the kpis series, the info labels and the
                            // year labels are all reset, so no data from an earlier article
                            // remains on screen.
                            chartView.Chart.Entries = null;
                            kpis = null;
                            FillMostRecentKPI();
                            yearLayout.FadeTo(0, Convert.ToUInt32(animationDuration));

                            await Application.Current.MainPage.DisplayAlert("Statistiek artikel", ex.Message, "OK");
                        });
                    }
                });
            }
            else
            {
                await Application.Current.MainPage.DisplayAlert("Error", "U bent niet verbonden met het internet", "OK");
            }
            // In scanner mode, unfocusing and then focusing the scanner entry puts input back
            // there, so the next hardware scan lands in it.
            if (!UtilityService.keyboardactive)
            {
                scannerartikelEntry.Unfocus();
                scannerartikelEntry.Focus();
            }
           
            chartView.Opacity = 1;
            dropdownlistWeekFilterType.IsEnabled = true;
            dropdownlistProperty.IsEnabled = true;

            // Re-enables the scan button and entries after the loading image was shown at the
            // start.
            App.Current.loadingService.EnableDisableButtonsEntries(false, loadingimage, buttons, entries);
        }
        
        /// <summary>
        /// Receives the entry controls built by the view service, stores them in fields and wires
        /// the events that start lookups. The hidden scanner entry reacts to each text change,
        /// while the manual entry reacts only when it loses focus after an edit.
        /// </summary>
        private void AddEventsToArtikelEntries(Entry ScannerEntry, Entry ArtikelEntry, Image KeyboardImage, Image InfoImage, List<Label> InfoArticleLabels, Grid InfoArticleGrid)
        {
            this.keyboardImage = KeyboardImage;
            this.infoimage = InfoImage;
            this.infoArticleLabels = InfoArticleLabels;
            this.infoArticleGrid = InfoArticleGrid;
            this.scannerartikelEntry = ScannerEntry;
            this.artikelEntry = ArtikelEntry;
            
            scannerartikelEntry.TextChanged += (a, c) =>
            {
                // Only in scanner mode (keyboard inactive): a non-empty change to an enabled entry
                // starts a lookup. A change made while the entry is disabled during a lookup is
                // ignored.
                if (scannerartikelEntry.Text != string.Empty && scannerartikelEntry.IsEnabled == true && UtilityService.keyboardactive == false)
                {
                    ScanningComplete(scannerartikelEntry.Text, "Statistiek artikel", false);
                }
            };
            
            scannerartikelEntry.TextChanged += (a, c) =>
            {
                var version = Build.VERSION.Release;
                // Only the first character of the Android release string is checked, so "6.0.1"
                // matches and "10" does not. On a match, a lookup also runs from this handler.
                if (scannerartikelEntry.Text != string.Empty && scannerartikelEntry.IsEnabled == true && UtilityService.keyboardactive == false && version.Substring(0, 1) == "6")
                {
                    ScanningComplete(scannerartikelEntry.Text, "Voorraad", false);
                }
            };

            artikelEntry.TextChanged += (a, c) => { 
                this.artikelchanged = true;
            };
            
            artikelEntry.Unfocused += (a, c) =>
            {
                // Starts a lookup on leaving the field only if the text was edited, is not empty,
                // the field is enabled and the back button was not pressed. The flag is then
                // cleared, so a second unfocus without editing does nothing.
                if (artikelchanged && !string.IsNullOrEmpty(artikelEntry.Text) && artikelEntry.IsEnabled == true && ViewService.backbuttonpressed == false)
                {
                    ScanningComplete(artikelEntry.Text, "Statistiek artikel", false);
                }
                artikelchanged = false;
            };

            artikelEntry.Focused += App.Current.utilityService.OnEntryFocusedSelectAll;
            
            keyboardImage.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() =>
                {            
                    // When the tap switches from scanner mode to keyboard mode, any earlier edit
                    // flag is dropped, so the focus change that follows does not start a lookup.
                    if (UtilityService.keyboardactive == false)
                    {
                        this.artikelchanged = false;
                    }

                    scannerartikelEntry.Unfocus();
                    App.Current.utilityService.KeyboardPressed(keyboardImage, artikelEntry, scannerartikelEntry);
                }),
                NumberOfTapsRequired = 1
            });

            // A tap on the info icon shows or hides the article info, switches back to scanner
            // mode and puts focus on the matching field.
            InfoImage.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() =>
                {
                    App.Current.viewService.InfoButtonClicked(InfoImage,InfoArticleLabels, InfoArticleGrid);
                    App.Current.utilityService.KeyboardDisable(keyboardImage, artikelEntry, scannerartikelEntry);
                    App.Current.utilityService.FocusArticleField(artikelEntry, scannerartikelEntry, keyboardImage);
                }),
                NumberOfTapsRequired = 1
            });
        }


        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Coming back to the page focuses whichever entry matches the current keyboard mode.
            App.Current.utilityService.FocusOnRightArticleEntry(artikelEntry, scannerartikelEntry);
        }
        /// <summary>
        /// The parameter shadows the kpis field. Pass the raw API list, or nothing to reset the
        /// labels. infoArticleLabels must hold at least three labels: description, price and
        /// supplier, in that order.
        /// </summary>
        private void FillMostRecentKPI(List<ProductKPI> kpis = null)
        {
            MostRecentKPI = null;
            if (kpis != null)
            {
                foreach (var item in kpis)
                {
                    // An item replaces the current pick when it is a later week of the same year,
                    // or any week of a later year. Items are compared one at a time in list order.
                    if (MostRecentKPI == null ||   (item.Week > MostRecentKPI.Week && item.Year == MostRecentKPI.Year)  || item.Year > MostRecentKPI.Year)
                    {
                        MostRecentKPI = item;
                    }
                }
            }

            //Omschrijving
            infoArticleLabels[0].Text = (MostRecentKPI == null || MostRecentKPI.Description == string.Empty ? "-" : MostRecentKPI.Description);

            //Verkoopprijs
            infoArticleLabels[1].Text = (MostRecentKPI == null ? "-" : string.Format("€ {0:0.00}", Convert.ToDecimal(MostRecentKPI.AdvicePrice)));

            //Leverancier
            infoArticleLabels[2].Text = (MostRecentKPI == null || MostRecentKPI.SupplierName == string.Empty ? "-" : MostRecentKPI.SupplierName);
        }
        /// <summary>
        /// Builds exactly six chart points for the selected filter, matching API items by week
        /// number alone and taking the first one found. Weeks with no data get a new ProductKPI
        /// with zero stock, sales and turnover, so the chart always shows six evenly spaced points
        /// in date order. A null list throws here, and the exception reaches the catch in
        /// ScanningComplete.
        /// </summary>
        private List<ProductKPI> FillEmptyWeekNumbers(List<ProductKPI> kpis)
        {
            List<ProductKPI> MyKPIs = new List<ProductKPI>();

            DateTime now = DateTime.Now;

            var currentfilter = dropdowndataWeekFilterType[dropdownlistWeekFilterType.SelectedIndex];

            switch (currentfilter.Value)
            {
                // Steps back one week at a time from today, so the current week is excluded. If
                // today is in week 20, the series is weeks 14 to 19, reversed so the oldest comes
                // first.
                case "Afgelopen6WKHJ":
                    for (int i = 0; i < 6; i++)
                    {
                        now = now.AddDays(-7);

                        // Weeks start on Monday, and week 1 is the first week with at least four
                        // days in the new year.
                        int weeknummer = CultureInfo.InvariantCulture.Calendar.GetWeekOfYear(now, CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday);
                        var MyKPI = kpis.Where(x => x.Week == weeknummer).FirstOrDefault();

                        if (MyKPI == null)
                        {
                            MyKPI = new ProductKPI();
                            MyKPI.Week = weeknummer;
                            MyKPI.StockCount = 0;
                            MyKPI.SalesCount = 0;
                            MyKPI.TurnOverInclVAT = 0;
                        }

                        MyKPIs.Add(MyKPI);
                    }
                    MyKPIs.Reverse();
                    break;

                case "Volgende6WKVJ":
                    // Starts from the same date last year and steps forward, so the current week
                    // is excluded. If today is in week 20, the series is weeks 21 to 26 of last
                    // year, already in date order.
                    now = DateTime.Now.AddYears(-1);
                    for (int i = 0; i < 6; i++)
                    {
                        now = now.AddDays(7);

                        int weeknummer = CultureInfo.InvariantCulture.Calendar.GetWeekOfYear(now, CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday);
                        var MyKPI = kpis.Where(x => x.Week == weeknummer).FirstOrDefault();

                        if (MyKPI == null)
                        {
                            MyKPI = new ProductKPI();
                            MyKPI.Week = weeknummer;
                            MyKPI.StockCount = 0;
                            MyKPI.SalesCount = 0;
                            MyKPI.TurnOverInclVAT = 0;
                        }

                        MyKPIs.Add(MyKPI);
                    }
                    break;

                case "Volgende4WKVJAfgelopen4WKHJ":
                    // Three past weeks of this year, in date order, followed by three coming weeks
                    // of last year. If today is in week 20, the series is 17, 18, 19, then 21, 22,
                    // 23.
                    for (int i = 0; i < 3; i++)
                    {
                        now = now.AddDays(-7);

                        int weeknummer = CultureInfo.InvariantCulture.Calendar.GetWeekOfYear(now, CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday);
                        var MyKPI = kpis.Where(x => x.Week == weeknummer).FirstOrDefault();

                        if (MyKPI == null)
                        {
                            MyKPI = new ProductKPI();
                            MyKPI.Week = weeknummer;
                            MyKPI.StockCount = 0;
                            MyKPI.SalesCount = 0;
                            MyKPI.TurnOverInclVAT = 0;
                        }

                        MyKPIs.Add(MyKPI);
                    }
                    MyKPIs.Reverse();

                    // Resets from today, because the loop above moved now three weeks back.
                    now = DateTime.Now.AddYears(-1);
                    for (int i = 0; i < 3; i++)
                    {
                        now = now.AddDays(7);

                        int weeknummer = CultureInfo.InvariantCulture.Calendar.GetWeekOfYear(now, CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday);
                        var MyKPI = kpis.Where(x => x.Week == weeknummer).FirstOrDefault();

                        if (MyKPI == null)
                        {
                            MyKPI = new ProductKPI();
                            MyKPI.Week = weeknummer;
                            MyKPI.StockCount = 0;
                            MyKPI.SalesCount = 0;
                            MyKPI.TurnOverInclVAT = 0;
                        }

                        MyKPIs.Add(MyKPI);
                    }
                    break;
            }


            return MyKPIs;
        }
        
        /// <summary>
        /// Handles a value delivered through the clipboard event: a non-empty value starts a
        /// lookup, and the keyboard mode is then switched off.
        /// </summary>
        public async override void NewScanValue(object sender, EventArgs e)
        {
            var clipboardvalue = ((ClipboardChangedEvent)e).Value;

            if (!string.IsNullOrEmpty(clipboardvalue))
            {
                ScanningComplete(clipboardvalue, "Statistiek artikel", false);
            }
            // After the lookup has started and disabled the scanner entry, so the code it copies
            // there starts no second lookup.
            App.Current.utilityService.KeyboardDisable(keyboardImage, artikelEntry, scannerartikelEntry);
        }
    }
}
