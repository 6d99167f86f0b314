/*
 * Shows a bar chart of one shop's statistics for either the hours of a selected day or the seven
 * days ending on it, with a picker for which metric to plot. Each change of date, type or metric
 * goes through ShowDataOfSelectedType. It checks the stored "last updated" records. If they cover
 * the request, it reads the rows from the local database and builds chart entries. If not, it
 * calls GatherData, which fetches from the API, saves the rows and the update markers, then calls
 * ShowDataOfSelectedType again. The day arrows, the date picker and the back button share the
 * flags nextprevbuttonpressed and listViewDoneLoading so that reloads and animations don't
 * overlap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GaltaTia.DataModels;
using GaltaTia.Interfaces;
using Microcharts;
using SkiaSharp;
using Xamarin.Forms;
using Microcharts.Forms;
using System.Threading.Tasks;
using Entry = Microcharts.Entry;

namespace GaltaTia.Views.Statistiek
{
    public class StatistiekPage : ContentPage
    {
        ChartView chartView;

        DatePicker datepicker;
        /// <summary>
        /// The date the page was opened with; BackButtonPressed compares it with the picker's date
        /// to decide whether the previous page must be updated.
        /// </summary>
        DateTime currentdate;
        Grid dayNavigationLayer;
        Image loadingimage;
        Image dayNavigationButtonLeft;
        Image dayNavigationButtonRight;

        StackLayout statistiekPageLayout;
        StackLayout datetimeStack;
        Label lastupdated;
        int animationDuration = 500;
        /// <summary>
        /// Gates the day arrows: set false when a day change starts and back to true once the chart
        /// has been filled, emptied or the fetch has failed.
        /// </summary>
        bool listViewDoneLoading = true;
        Picker typePicker;
        Picker chartPicker;
        /// <summary>
        /// Maps each visible type label to the GroupBy value used in queries and API calls; the
        /// list order must match the picker items, because lookups index this list by
        /// typePicker.SelectedIndex.
        /// </summary>
        List<KeyValuePair<string, string>> dropdowndataType = new List<KeyValuePair<string, string>>
        {
            new KeyValuePair<string, string>("Gegevens van een dag", "Hour"),
            new KeyValuePair<string, string>("Gegevens van een week", "Day"),
        };
        /// <summary>
        /// Maps each metric label to the name of a StatistiekShop property, which is read by
        /// reflection when the chart entries are built.
        /// </summary>
        List<KeyValuePair<string, string>> dropdowndataChart = new List<KeyValuePair<string, string>>
        {
            new KeyValuePair<string, string>("Omzet inclusief btw", "TurnoverInclVAT"),
            new KeyValuePair<string, string>("Aantal transacties", "TransactionCount"),
            new KeyValuePair<string, string>("Aantal verkocht", "SalesCount"),
            new KeyValuePair<string, string>("Gemiddeld bonbedrag ", "AverageReceiptAmount"),
            new KeyValuePair<string, string>("Gemiddeld productbedrag", "AverageProductPrice"),
        };

        string branchname;
        /// <summary>
        /// Set by AddRemoveDay so that the DateSelected handler skips its own reload; the handler
        /// clears it again after every date change.
        /// </summary>
        bool nextprevbuttonpressed = false;

        public StatistiekPage(string winkelnaam, DateTime date)
        {
            NavigationPage.SetHasNavigationBar(this, false);

            branchname = winkelnaam;
            currentdate = date;

            // Navigation
            StackLayout uiTopLayer = new StackLayout
            {
                BackgroundColor = Color.White,
                Padding = 0,
                Spacing = -0.5,
            };
            ScrollView scrollView = new ScrollView
            {
                VerticalOptions = LayoutOptions.FillAndExpand
            };

            // The callback hands over the date picker, label, arrows and date stack, which
            // AddEventsToDayNavigationLayer stores in fields; later code relies on those fields
            // being set.
            dayNavigationLayer = App.Current.viewService.CreateDayNavigationLayer(date, (datepicker, label, leftb, rightb, stack) => AddEventsToDayNavigationLayer(datepicker, label, leftb, rightb, stack));

            typePicker = new Picker
            {
                Margin = new Thickness(0,0,0,0),
            };

            // Add all the options to the picker.
            foreach (KeyValuePair<string, string> value in dropdowndataType)
            {
                typePicker.Items.Add(value.Key);
            }
            // The index is set before the handler is attached, so building the picker does not
            // trigger a load.
            typePicker.SelectedIndex = 0;
            typePicker.SelectedIndexChanged += ShowDataOfSelectedType;

            chartPicker = new Picker
            {
                Margin = new Thickness(0, 0, 0, 0),
            };

            // Add all the options to the picker.
            foreach (KeyValuePair<string, string> value in dropdowndataChart)
            {
                chartPicker.Items.Add(value.Key);
            }
            chartPicker.SelectedIndex = 0;
            chartPicker.SelectedIndexChanged += ShowDataOfSelectedType;

            // Loading image
            loadingimage = new Image
            {
                Source = "loading.png",
                WidthRequest = 40,
                HeightRequest = 40,
                Margin = new Thickness(10),
                IsVisible = false,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
            };

            chartView = new ChartView
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
            };

            // The initial chart has no entries; ShowDataOfSelectedType uses a null Entries value
            // to skip the animation delay on the first fill.
            chartView.Chart = new BarChart()
            {
                LabelTextSize = 28f,
                MaxValue = 0.01f,
                AnimationDuration = new TimeSpan(0, 0, 0, 0, animationDuration),

                LabelOrientation = Orientation.Horizontal,
                ValueLabelOrientation = Orientation.Vertical,
            };

            var chartLayer = new Grid
            {
                Padding = new Thickness(-10, 0, -10, 0),
                Margin = new Thickness(0, 10, 0, 0),
                VerticalOptions = LayoutOptions.FillAndExpand,
            };

            // The chart and the loading image share cell 0,0, so the loading image is drawn on top
            // of the dimmed chart while a fetch runs.
            chartLayer.Children.Add(chartView, 0, 0);
            chartLayer.Children.Add(loadingimage, 0, 0);

            var refreshbutton = App.Current.viewService.CreateDefaultButton("Refresh");
            refreshbutton.Clicked += (a, c) => GatherData(); // Collect new statistics.
            statistiekPageLayout = new StackLayout
            {
                Padding = new Thickness(20, 10, 20, 20),
                VerticalOptions = LayoutOptions.FillAndExpand,
                Spacing = 0,
                Children =
                {
                    typePicker,
                    chartPicker,
                    chartLayer,
                    refreshbutton,
                },
            };

            // The first load needs datepicker and lastupdated, so it depends on
            // AddEventsToDayNavigationLayer having already run through the layer-creation
            // callback.
            ShowDataOfSelectedType();

            scrollView.Content = statistiekPageLayout;
            uiTopLayer.Children.Add(App.Current.viewService.CreateNavigation(winkelnaam, Navigation, BackButtonPressed, false, true));
            uiTopLayer.Children.Add(dayNavigationLayer);
            uiTopLayer.Children.Add(App.Current.viewService.CreateSeperator(false, 3));
            uiTopLayer.Children.Add(scrollView);
            Content = uiTopLayer;
        }

        #region Day navigation

        /// <summary>
        /// Stores the controls built by the view service and wires their events: the picker reloads
        /// on a manual date change, the arrows step one day, and tapping the date opens the
        /// calendar.
        /// </summary>
        void AddEventsToDayNavigationLayer(DatePicker dp, Label l, Image leftb, Image rightb, StackLayout stack)
        {
            datepicker = dp;
            lastupdated = l;
            dayNavigationButtonLeft = leftb;
            dayNavigationButtonRight = rightb;
            datetimeStack = stack;

            datepicker.DateSelected += (a, c) =>
            {
                // Prevent 2 api calls when date is changed to next / previous day.
                if (!nextprevbuttonpressed)
                {
                    lastupdated.Text = string.Empty;

                    ShowHideDateNavigationButtons();
                    ShowDataOfSelectedType();
                }
                // Always cleared here, so only the date change made by an arrow tap is skipped.
                nextprevbuttonpressed = false;
            };

            dayNavigationButtonLeft.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() =>
                {
                    if (listViewDoneLoading) // Wait till animation is finished.
                    {
                        AddRemoveDay(true);
                    }
                })
            });
            dayNavigationButtonRight.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() =>
                {
                    if (listViewDoneLoading) // Wait till animation is finished.
                    {
                        AddRemoveDay(false);
                    }
                })
            });

            datetimeStack.GestureRecognizers.Add(new TapGestureRecognizer // If you tap on the date, open the calendar.
            {
                Command = new Command(() => datepicker.Focus()),
                NumberOfTapsRequired = 1,
            });
        }

        /// <summary>
        /// Hides an arrow once the picker is at its maximum or minimum date, so the user can't step
        /// past the allowed range.
        /// </summary>
        void ShowHideDateNavigationButtons()
        {
            if (datepicker.Date >= datepicker.MaximumDate)
            {
                dayNavigationButtonRight.IsVisible = false;
            }
            else
            {
                dayNavigationButtonRight.IsVisible = true;
            }

            if (datepicker.Date <= datepicker.MinimumDate)
            {
                dayNavigationButtonLeft.IsVisible = false;
            }
            else
            {
                dayNavigationButtonLeft.IsVisible = true;
            }
        }

        #endregion

        // First check if the data is already gathered today, if so the data will be shown from the database.
        // Else it will gather new data from the API.
        void ShowDataOfSelectedType(System.Object sender = null, EventArgs e = null)
        {
            // Stays empty if no stored record is found; in that case the method only starts
            // GatherData.
            List<StatistiekShop> statistiekshopdata = new List<StatistiekShop>();

            // Get last updated data.
            var statistiekupdated = App.Current.databaseService.GetLastUpdated(datepicker.Date.ToShortDateString(), dropdowndataType[typePicker.SelectedIndex].Value);

            // Only for day value.
            // Only use last day (today) for "last updated". A selected day without a record is
            // fetched.
            if (statistiekupdated != null && dropdowndataType[typePicker.SelectedIndex].Value == "Day")
            {
                // For the week view, all seven days must have a LastUpdated record. The oldest of
                // them becomes the shown timestamp. For example, if today was updated at 10:00 and
                // yesterday at 09:00, the label shows the 09:00 record.
                var oldstatistiekupdated = statistiekupdated;

                for (int i = 1; i < 7; i++) // Gather statistiekupdated from all days.
                {
                    statistiekupdated = App.Current.databaseService.GetLastUpdated(datepicker.Date.AddDays(-i).ToShortDateString(), dropdowndataType[typePicker.SelectedIndex].Value);

                    if (statistiekupdated == null) // If one day is null. We need new data.
                    {
                        break;
                    }
                    else if (oldstatistiekupdated == null || oldstatistiekupdated.LastUpdated > statistiekupdated.LastUpdated) // Check if oldstatistiekupdated is null or statistiekupdated is less than oldstatistiekupdated.
                    {
                        oldstatistiekupdated = statistiekupdated;
                    }

                    // The result is the oldest LastUpdated across the seven days; if any of days
                    // 1–6 has no record the loop breaks and statistiekupdated stays null, which
                    // forces GatherData.
                    statistiekupdated = oldstatistiekupdated;
                }
            }

            if (statistiekupdated != null) // If there is a date then we have data. Else make api calls.
            {
                if (dropdowndataType[typePicker.SelectedIndex].Value == "Hour")
                {
                    // The hour view reads a single day's rows and pads them to the fixed 08–21
                    // range; the week view reads the week's rows and pads them to seven
                    // consecutive days.
                    statistiekshopdata = App.Current.databaseService.GetStatistiekenFromShopPerHour(datepicker.Date, branchname);
                    statistiekshopdata = FillDataWithEmptyHours(statistiekshopdata);
                }
                else
                {
                    statistiekshopdata = App.Current.databaseService.GetStatistiekenFromShopPerWeek(datepicker.Date, branchname);
                    statistiekshopdata = FillDataWithEmptyWeeks(statistiekshopdata);
                }

                // The label shows only the time when the record is from today, and only the date
                // when it is older.
                Device.BeginInvokeOnMainThread(() =>
                {
                    // Check if the lastupdate date isn't from another day. Otherwise check if it's from today then show time else date.
                    if (statistiekupdated.LastUpdated.ToShortDateString() == DateTime.Now.ToShortDateString())
                    {
                        lastupdated.Text = "Updated: " + statistiekupdated.LastUpdated.ToString("HH:mm:ss");
                    }
                    else
                    {
                        lastupdated.Text = "Updated: " + statistiekupdated.LastUpdated.ToString("dd-MM-yyyy");
                    }
                });

                if (statistiekshopdata.Any())
                {
                    string selectedvalue = chartPicker.Items[chartPicker.SelectedIndex];
                    // The picker text is mapped back to its property name. Each label in
                    // dropdowndataChart is unique, so FirstOrDefault finds the match.
                    var parameter = dropdowndataChart.Where(x => x.Key == selectedvalue).FirstOrDefault().Value;
                    List<Entry> entries = new List<Entry>();

                    // Used for vertical labels. Makes it easier to see all labels.
                    bool verticalLabels = false;

                    foreach (StatistiekShop s in statistiekshopdata)
                    {
                        // The property named by the picker is read by reflection and unboxed as
                        // decimal, so every listed property must be declared decimal, or the cast
                        // throws. Padded empty rows give 0.
                        float value = Convert.ToSingle((decimal)s.GetType().GetProperty(parameter).GetValue(s, null));

                        string valuelabel;
                        // Counts are shown as plain numbers and all other metrics as euro amounts
                        // with two decimals, e.g. 12.5 becomes "€ 12.50".
                        if(selectedvalue == "Aantal transacties" || selectedvalue == "Aantal verkocht")
                        {
                            valuelabel = value.ToString();
                        }
                        else
                        {
                            valuelabel = string.Format("€ {0:0.00}", Convert.ToDecimal(value));
                        }

                        // Max vallues that fit horizontal.
                        if (valuelabel.Length > 4 || dropdowndataType[typePicker.SelectedIndex].Value == "Hour")
                        {
                            verticalLabels = true;
                        }

                        entries.Add(new Entry(value)
                        {
                            Label = dropdowndataType[typePicker.SelectedIndex].Value == "Hour" ? s.Hour.ToString("00") + ":00" : s.Date.ToString("dd-MM-yy"),
                            ValueLabel = valuelabel,
                            Color = SKColor.Parse("#3f7999"),
                        });
                    }

                    // On the first fill there are no old entries, so the delay is 0. Otherwise the
                    // layout change and the re-enabling of the arrows wait the 500 ms animation.
                    // The new entries themselves are set at once, below.
                    Task.Delay(chartView.Chart.Entries == null ? 0 : animationDuration).ContinueWith(t => // Delay is used so the animation don't overlap.
                    {
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            (chartView.Chart as BarChart).ValueLabelOrientation = verticalLabels ? Orientation.Vertical : Orientation.Horizontal;

                            // A minimum height of 200 keeps the bars readable when the scroll view
                            // would give the chart less space.
                            if (chartView.Height < 200)
                            {
                                chartView.HeightRequest = 200;
                            }

                        });

                        listViewDoneLoading = true;
                    });

                    Device.BeginInvokeOnMainThread(() =>
                    {
                        // Set the entries to the chart. Chart will process the animation.
                        chartView.Chart.Entries = entries;
                    });
                }
                else
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        chartView.Chart.Entries = null;
                    });

                    // With no rows the chart is cleared and the arrows are enabled again at once,
                    // since no animation has to finish.
                    listViewDoneLoading = true;
                }
            }
            else
            {
                //Gather new data.
                GatherData();
            }
        }

        /// <summary>
        /// Builds exactly seven rows, walking back from the selected date and inserting an empty
        /// row for each missing day, then reverses them. For example, a selected date of the 10th
        /// gives the 4th through the 10th in ascending order. Dates are matched by their short date
        /// string, so the time of day is ignored.
        /// </summary>
        List<StatistiekShop> FillDataWithEmptyWeeks(List<StatistiekShop> data)
        {
            var olddate = datepicker.Date;
            var newData = new List<StatistiekShop>();
            for (int i = 0; i <= 6; i++)
            {
                var stat = data.Where(x => x.Date.ToShortDateString() == olddate.AddDays(-i).ToShortDateString()).FirstOrDefault();
                newData.Add(stat ?? new StatistiekShop {Date = olddate.AddDays(-i) });
            }

            newData.Reverse();

            return newData;
        }

        /// <summary>
        /// Returns one row per hour from 8 through 21 inclusive (14 rows), using the stored row
        /// when its Hour matches and an empty row otherwise; hours outside this range are dropped.
        /// </summary>
        List<StatistiekShop> FillDataWithEmptyHours(List<StatistiekShop> data)
        {
            var starthour = 8;
            var endhour = 21;
            var newData = new List<StatistiekShop>();

            for (int i = starthour; i <= endhour; i++)
            {
                var stat = data.Where(x => x.Hour == i).FirstOrDefault();
                newData.Add(stat ?? new StatistiekShop { Hour = i });
            }

            return newData;
        }

        /// <summary>
        /// remove=true steps back one day. The date slides out, fades, changes and slides back in
        /// from the opposite side, and the data is loaded only after the slide-in completes.
        /// </summary>
        void AddRemoveDay(bool remove)
        {
            listViewDoneLoading = false;
            // Changing datepicker.Date below raises DateSelected; this flag makes that handler
            // skip its reload so the data is loaded once, at the end of the animation.
            nextprevbuttonpressed = true;

            dayNavigationLayer.FadeTo(0, 200, Easing.Linear);
            // The slide direction follows the step: back moves the date right (+70) and then
            // brings it in from the left (-70); forward does the opposite.
            datetimeStack.TranslateTo(remove ? 70 : -70, 0, 200, Easing.Linear).ContinueWith(t =>
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    if (remove)
                    {
                        datepicker.Date = datepicker.Date.AddDays(-1);
                    }
                    else
                    {
                        datepicker.Date = datepicker.Date.AddDays(1);
                    }

                    ShowHideDateNavigationButtons();
                    lastupdated.Text = string.Empty;

                    datetimeStack.TranslationX = remove ? -70 : 70;
                    dayNavigationLayer.FadeTo(1, 200, Easing.Linear);
                    // This continuation runs off the main thread. ShowDataOfSelectedType marshals
                    // its UI changes through BeginInvokeOnMainThread.
                    datetimeStack.TranslateTo(0, 0, 200, Easing.Linear).ContinueWith(x => ShowDataOfSelectedType());
                });
            });
        }

        /// <summary>
        /// Refuses to leave while a fetch is shown as running. If the user changed the day, it
        /// copies the new date onto the page below in the navigation stack before popping without
        /// animation.
        /// </summary>
        void BackButtonPressed()
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                if (loadingimage.IsVisible)
                {
                    await DisplayAlert("Error", "Wacht alstublieft tot de gegevens zijn opgehaald.", "OK");
                    return;
                }
                if(currentdate != datepicker.Date) // If day is changed then set the previous page's date to the selected date
                {
                    // The page below is the second-to-last entry on the stack. Setting its
                    // nextprevbuttonpressed first makes it treat the date change like an arrow
                    // step, and its list is cleared.
                    var prevpage = Application.Current.MainPage.Navigation.NavigationStack.Count - 2;
                    (Application.Current.MainPage.Navigation.NavigationStack[prevpage] as StatistiekNavigationPage).nextprevbuttonpressed = true;
                    (Application.Current.MainPage.Navigation.NavigationStack[prevpage] as StatistiekNavigationPage).datepicker.Date = datepicker.Date;
                    (Application.Current.MainPage.Navigation.NavigationStack[prevpage] as StatistiekNavigationPage).listView.ItemsSource = null;
                }
                await Navigation.PopAsync(false);
            });
        }

        protected override bool OnBackButtonPressed()
        {
            BackButtonPressed();
            // Returning true stops the platform's default back navigation, so the loading check
            // above cannot be bypassed with the hardware button.
            return true; // The back navigation is handled by BackButtonPressed.
        }

        #region Collect new statistiek data

        /// <summary>
        /// Dims the chart and shows the loading image, then fetches on a background task. For the
        /// week view it requests from six days before the selected date up to that date; for the
        /// hour view it requests the selected date alone.
        /// </summary>
        async void GatherData()
        {
            try
            {
                Device.BeginInvokeOnMainThread(() => // Show loading image.
                {
                    chartView.Opacity = 0.5;
                    loadingimage.IsVisible = true;
                    App.Current.loadingService.ShowLoading(loadingimage);
                });

                await Task.Run(async () =>
                {
                    // Check internet.
                    if (DependencyService.Get<IConnectionManager>().IsConnected())
                    {
                        // Get statistics data from server.
                        var data = await App.Current.dallatoApiService.GetStatistiek(
                            (dropdowndataType[typePicker.SelectedIndex].Value == "Day" ? datepicker.Date.AddDays(-6) : datepicker.Date).ToString("yyyy-MM-ddTHH\\:mm\\:ss"),
                            datepicker.Date.ToString("yyyy-MM-ddTHH\\:mm\\:ss"),
                            dropdowndataType[typePicker.SelectedIndex].Value);

                        // Rows are saved only when the API returns some, but the update marker is
                        // written even for an empty result. That stops the same date from being
                        // refetched on every view.
                        if (data.Any())
                        {
                            // Save data to the database.
                            App.Current.databaseService.SaveStatistiekenShop(data);
                        }

                        // The marker is keyed by the date's short string and the GroupBy value,
                        // which is the key that ShowDataOfSelectedType looks up.
                        App.Current.databaseService.AddStatistiekUpdated(
                            new StatistiekUpdated { Date = datepicker.Date.ToShortDateString(), LastUpdated = DateTime.Now, GroupBy = dropdowndataType[typePicker.SelectedIndex].Value }
                        );

                        // Save LastUpdated for the last 7 days, so not all 7 days will have to been reloaded.
                        if (dropdowndataType[typePicker.SelectedIndex].Value == "Day")
                        {
                            // All seven markers get the same timestamp, so the oldest-record check
                            // in ShowDataOfSelectedType shows this fetch's time.
                            DateTime updated = DateTime.Now;

                            for (int i = 1; i < 7; i++)
                            {
                                App.Current.databaseService.AddStatistiekUpdated(
                                    new StatistiekUpdated { Date = datepicker.Date.AddDays(-i).ToShortDateString(), LastUpdated = updated, GroupBy = dropdowndataType[typePicker.SelectedIndex].Value }
                                    );
                            }
                        }

                        // The markers are now stored, so this call should find them and read from
                        // the database instead of starting another fetch.
                        ShowDataOfSelectedType();
                    }
                    else
                    {
                        // A missing connection is reported through the same alert path as any API
                        // or database error.
                        throw new Exception("Geen internet");
                    }
                });
            }
            catch (Exception e)
            {
                // No chart is loading, so the day arrows take taps again.
                listViewDoneLoading = true;
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await Application.Current.MainPage.DisplayAlert("Statistiek winkel", e.Message, "OK");
                });
            }

            // Runs after both success and failure, so the loading image never stays visible and
            // BackButtonPressed allows leaving again.
            Device.BeginInvokeOnMainThread(() => // Hide loading image.
            {
                chartView.Opacity = 1;
                loadingimage.IsVisible = false;
            });
        }
        #endregion

    }
}
