/*
 * Shows one day's statistics per shop, with a day navigation bar whose date picker, arrow images
 * and tappable date area come from the view service through the AddEventsToDayNavigationLayer
 * callback. A day change, by picker or arrows, clears the list and calls GetStatisticsOfDay. When
 * connected, that method fetches the day's figures from the API off the UI thread and pads them so
 * each shop in shoplist gets a row. nextprevbuttonpressed stops an arrow tap from fetching twice,
 * and listViewDoneLoading ignores arrow taps while a change is still loading. Selecting a row
 * opens the detail page for that branch and date.
 */
using GaltaTia.DataModels;
using GaltaTia.Services;
using GaltaTia.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace GaltaTia.Views.Statistiek
{
    public class StatistiekNavigationPage : ContentPage
    {
        public ListView listView;
        public DatePicker datepicker;
        Label lastupdated;
        StackLayout datetimeStack;
        Grid dayNavigationLayer;
        Image dayNavigationButtonLeft, dayNavigationButtonRight, loadingImage;
        StackLayout layout;
        /// <summary>
        /// Set by AddRemoveDay before it changes the picker date, so the DateSelected handler skips
        /// its own fetch once and then resets the flag.
        /// </summary>
        public bool nextprevbuttonpressed;
        /// <summary>
        /// False while a day change or fetch is running; arrow taps are ignored until
        /// GetStatisticsOfDay's last main-thread step sets it back to true.
        /// </summary>
        bool listViewDoneLoading = true;
        List<Shop> shoplist;
        public StatistiekNavigationPage()
        {
            NavigationPage.SetHasNavigationBar(this, false);
            layout = new StackLayout
            {
                BackgroundColor = Color.White,
                Spacing = -0.5,
                Padding = 0
            };

            // Read once here, so FillStatistiekenWithAllShops only pads rows for shops known when
            // the page was built.
            shoplist = App.Current.databaseService.GetShops();
            layout.Children.Add(App.Current.viewService.CreateNavigation("Statistiek", Navigation));
            // datepicker, lastupdated, the arrow images and datetimeStack are only assigned when
            // the view service invokes AddEventsToDayNavigationLayer, and the later handlers
            // depend on them.
            dayNavigationLayer = App.Current.viewService.CreateDayNavigationLayer(DateTime.Now, AddEventsToDayNavigationLayer);
            loadingImage = new Image { Source = "loading.png", WidthRequest = 40, HeightRequest = 40, Margin = new Thickness(10), IsVisible = false, HorizontalOptions = LayoutOptions.CenterAndExpand, VerticalOptions = LayoutOptions.CenterAndExpand };
            listView = new ListView { HasUnevenRows = true, ItemTemplate = new DataTemplate(typeof(StatistiekListCell)), SeparatorVisibility = SeparatorVisibility.Default, IsPullToRefreshEnabled = true };

            listView.ItemSelected += OnItemSelected;
            // Pull-to-refresh re-fetches the current date; GetStatisticsOfDay clears IsRefreshing
            // when it finishes.
            listView.Refreshing += (a, c) =>
            {
                GetStatisticsOfDay();
            };

            layout.Children.Add(dayNavigationLayer);
            layout.Children.Add(App.Current.viewService.CreateSeperator(false, 3));
            layout.Children.Add(loadingImage);
            layout.Children.Add(listView);
            Content = layout;
        }
        private void AddEventsToDayNavigationLayer(DatePicker dp, Label l, Image leftb, Image rightb, StackLayout stack)
        {
            datepicker = dp;
            lastupdated = l;
            dayNavigationButtonLeft = leftb;
            dayNavigationButtonRight = rightb;
            datetimeStack = stack;
            datepicker.DateSelected += (a, c) =>
            {
                // Only manual picker changes fetch here. After an arrow tap, AddRemoveDay fetches
                // itself once its animation ends, and resetting the flag lets the next manual
                // choice fetch again.
                if (!nextprevbuttonpressed)
                {
                    lastupdated.Text = string.Empty;
                    listView.ItemsSource = null;
                    ShowHideDateNavigationButtons();
                    GetStatisticsOfDay();
                }
                nextprevbuttonpressed = false;
            };
            dayNavigationButtonLeft.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() =>
                {
                    if (listViewDoneLoading)
                    {
                        AddRemoveDay(true);
                    }
                })
            });
            dayNavigationButtonRight.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() =>
                {
                    if (listViewDoneLoading)
                    {
                        AddRemoveDay(false);
                    }
                })
            });
            datetimeStack.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() =>
                {
                    datepicker.Focus();
                }),
                NumberOfTapsRequired = 1
            });
        }
        /// <summary>
        /// A statistic matches a shop when its Branch equals the shop's Description and its Day
        /// equals the picker's day of month. For the 5th, a Day 5 record matches, but a Day 4
        /// record from the two-day request does not. Shops without a match get an all-zero row, and
        /// branches missing from shoplist are dropped.
        /// </summary>
        private List<StatistiekShop> FillStatistiekenWithAllShops(List<StatistiekShop> statistieken)
        {
            var newStatistieken = new List<StatistiekShop>();

            foreach (var shop in shoplist.OrderBy(x => x.Description))
            {
                // With duplicate matches, only the first one is kept.
                StatistiekShop stat = statistieken.Where(x => x.Branch == shop.Description && x.Day == datepicker.Date.Day).FirstOrDefault();
                if (stat == null)
                {
                    newStatistieken.Add(new StatistiekShop
                    {
                        Branch = shop.Description,
                        AverageProductPrice = 0,
                        AverageReceiptAmount = 0,
                        Date = datepicker.Date,
                        GroupedBy = "Day",
                        SalesCount = 0,
                        TransactionCount = 0,
                        TurnoverInclVAT = 0
                    });
                }
                else
                {
                    newStatistieken.Add(stat);
                }
            }

            // Every row gets a separator except the last.
            newStatistieken.ForEach(x => x.hasSeperator = true);
            if (newStatistieken.Count > 0)
            {
                newStatistieken.Last().hasSeperator = false;
            }
            return newStatistieken;
        }
        /// <summary>
        /// true steps back one day and false forward one. The date area slides out 70 units, the
        /// date changes, then it slides back in from the opposite side, and only then does the
        /// fetch start.
        /// </summary>
        private void AddRemoveDay(bool remove)
        {
            listViewDoneLoading = false;
            nextprevbuttonpressed = true;
            listView.ItemsSource = null;
            dayNavigationLayer.FadeTo(0, 200);
            // The continuation runs off the UI thread, so the control updates are marshalled back
            // with BeginInvokeOnMainThread.
            datetimeStack.TranslateTo(remove ? 70 : -70, 0, 200).ContinueWith(t =>
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    if (remove) { datepicker.Date = datepicker.Date.AddDays(-1); }
                    else { datepicker.Date = datepicker.Date.AddDays(1); }
                    ShowHideDateNavigationButtons();
                    lastupdated.Text = string.Empty;
                    // Going back, the area slides right to +70, jumps to -70 and then moves to 0,
                    // so it appears to enter from the left.
                    datetimeStack.TranslationX = remove ? -70 : 70;
                    dayNavigationLayer.FadeTo(1, 200);
                    datetimeStack.TranslateTo(0, 0, 200).ContinueWith(x => GetStatisticsOfDay());
                });
            });
        }
        /// <summary>
        /// Hides an arrow once the date reaches the picker's maximum or minimum, so taps cannot
        /// step outside the picker's range.
        /// </summary>
        private void ShowHideDateNavigationButtons()
        {
            if (datepicker.Date >= datepicker.MaximumDate)
            {
                this.dayNavigationButtonRight.IsVisible = false;
            }
            else
            {
                dayNavigationButtonRight.IsVisible = true;
            }
            if (datepicker.Date <= datepicker.MinimumDate)
            {
                this.dayNavigationButtonLeft.IsVisible = false;
            }
            else
            {
                dayNavigationButtonLeft.IsVisible = true;
            }
        }
        /// <summary>
        /// Clearing the selection raises ItemSelected again with null, which the null check
        /// ignores; it also lets the same row be tapped again.
        /// </summary>
        async void OnItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            if (listView.SelectedItem != null)
            {
                await Navigation.PushAsync(new StatistiekPage((listView.SelectedItem as StatistiekShop).Branch, datepicker.Date), false);
            }
            listView.SelectedItem = null;
        }
        /// <summary>
        /// Being async void, callers do not wait for it. The loading state is always cleared at the
        /// end, whether the fetch succeeded, threw, or was skipped while offline.
        /// </summary>
        async void GetStatisticsOfDay()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                App.Current.loadingService.EnableDisableButtonsEntries(true, loadingImage, new List<Button>(), new List<Entry>());
                App.Current.loadingService.ShowLoading(loadingImage);
            });
            try
            {
                await Task.Run(async () =>
                {
                    // When offline nothing is fetched and no alert is shown, so the list stays
                    // empty after a day change.
                    if (DependencyService.Get<Interfaces.IConnectionManager>().IsConnected())
                    {
                        // The range runs from midnight of the previous day to midnight of the
                        // selected day. The colons are escaped so that they stay literal whatever
                        // the culture's time separator is.
                        List<StatistiekShop> statistieken = await App.Current.dallatoApiService.GetStatistiek(this.datepicker.Date.AddDays(-1).ToString("yyyy-MM-ddTHH\\:mm\\:ss"), this.datepicker.Date.ToString("yyyy-MM-ddTHH\\:mm\\:ss"), "Day");

                        Device.BeginInvokeOnMainThread(() =>
                        {
                            // Built on the main thread because it reads datepicker.Date and
                            // replaces the list's items.
                            this.listView.ItemsSource = FillStatistiekenWithAllShops(statistieken);
                        });
                    }
                });
            }
            catch (Exception e)
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await Application.Current.MainPage.DisplayAlert("Statistiek winkel", e.Message, "OK");
                });
            }
            Device.BeginInvokeOnMainThread(() =>
            {
                listViewDoneLoading = true;
                listView.IsRefreshing = false;
                App.Current.loadingService.EnableDisableButtonsEntries(false, loadingImage, new List<Button>(), new List<Entry>());
            });
        }
        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Blocks arrow taps until this fetch finishes. It runs on every appearance, including
            // when returning from the detail page.
            listViewDoneLoading = false;
            Task.Run(() => GetStatisticsOfDay());
        }
    }
}
