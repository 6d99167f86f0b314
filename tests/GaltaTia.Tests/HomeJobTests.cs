/*
 * Walks two home page rows through the app's UI. Statistiek goes from the list of shops of the day
 * to a shop's hourly and weekly charts, moving across days with the arrow images and going
 * offline. Instellingen stores a new default shop and fetches the shop list again from the test
 * server. OpenHomeRow finds the home page under the main NavigationPage, waits for its list,
 * selects a row by description and waits for the page that row opens. Arrow waits for the shop
 * page's listViewDoneLoading flag before each tap.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using GaltaTia.DataModels;
using GaltaTia.ViewModels;
using GaltaTia.Views;
using GaltaTia.Views.Settings;
using GaltaTia.Views.Statistiek;
using Xamarin.Forms;
using Xunit;

namespace GaltaTia.Tests
{
    public class HomeJobTests
    {
        static async Task<T> OpenHomeRow<T>(TestApp t, string row) where T : Page
        {
            // The home page is the root of the NavigationPage set as main page, read on the UI
            // thread.
            var home = t.Ui(() => (HomePage)((NavigationPage)t.App.MainPage).RootPage);
            await t.Until(() => home.listView.IsVisible, "home list");
            t.Select(home.listView, r => ((HomePageListRow)r).description, row);
            return await t.UntilPage<T>();
        }

        [Fact]
        public async Task StatistiekShowsTheShopsOfTheDayAndChartsAShopPerHourAndPerWeek()
        {
            await using var t = await TestApp.Start("anna.smit@galtatia.example");
            var shops = await OpenHomeRow<StatistiekNavigationPage>(t, "Statistiek");
            await t.Until(() => shops.listView.ItemsSource != null, "shops of the day");
            var today = t.Ui(() => shops.listView.ItemsSource.Cast<StatistiekShop>().Single());
            // Today Winkel Centrum shows 34.90 turnover from 2 transactions and 13 sales.
            Assert.Equal(("Winkel Centrum", 34.90m, 2m, 13m), (today.Branch, today.TurnoverInclVAT, today.TransactionCount, today.SalesCount));

            // ◀ shows yesterday's figures, ▶ today's again.
            foreach (var (arrow, turnover) in new[] { ("dayNavigationButtonLeft", 29.80m), ("dayNavigationButtonRight", 34.90m) })
            {
                t.Tap(t.Field<Image>(shops, arrow));
                // The ?. keeps the polled condition from throwing while ItemsSource is null.
                await t.Until(() => (shops.listView.ItemsSource?.Cast<StatistiekShop>().Single().TurnoverInclVAT) == turnover, "figures of the day");
            }
            today = t.Ui(() => shops.listView.ItemsSource.Cast<StatistiekShop>().Single());

            // Selecting the shop row opens its page, charting the hours of the chosen day.
            t.Ui(() => shops.listView.SelectedItem = today);
            var shop = await t.UntilPage<StatistiekPage>();
            var chart = t.Field<Microcharts.Forms.ChartView>(shop, "chartView");
            await t.Until(() => chart.Chart.Entries != null, "hours charted");
            var hours = t.Ui(() => chart.Chart.Entries.ToList());
            // Fourteen hours are charted though only two, 09:00 and 14:00, are stored for today,
            // so the other entries are hours with no stored row.
            Assert.Equal(14, hours.Count);
            Assert.Equal(22.40f, hours.Single(e => e.Label == "09:00").Value, 2);
            Assert.Equal(12.50f, hours.Single(e => e.Label == "14:00").Value, 2);
            Assert.Equal(2, t.App.databaseService.GetStatistiekenFromShopPerHour(DateTime.Today, "Winkel Centrum").Count);

            // ◀ shows yesterday's hours, the week view yesterday's week, and ▶ today's week, whose
            // last day is fetched.
            await Arrow(t, shop, "dayNavigationButtonLeft");
            // Yesterday's 10:00 entry is 14.85; the float is compared within 0.001.
            await t.Until(() => chart.Chart.Entries.Any(e => e.Label == "10:00" && Math.Abs(e.Value - 14.85f) < 0.001f), "yesterday's hours");
            await t.Until(() => t.Field<bool>(shop, "listViewDoneLoading"), "hours loaded");
            Assert.Equal(Microcharts.Orientation.Vertical, t.Ui(() => ((Microcharts.BarChart)chart.Chart).ValueLabelOrientation));

            // Offline, a day never fetched shows the error, and the arrows take taps again.
            t.Services.Connection.Online = false;
            await Arrow(t, shop, "dayNavigationButtonLeft");
            await t.UntilDialog("Statistiek winkel: Geen internet");
            t.Services.Connection.Online = true;
            await Arrow(t, shop, "dayNavigationButtonRight");
            // Landing on yesterday shows the failed day had still moved the date back: ▶ from two
            // days ago returns to yesterday, whereas an unmoved date would have gone to today.
            await t.Until(() => t.Field<bool>(shop, "listViewDoneLoading") && t.Field<DatePicker>(shop, "datepicker").Date == DateTime.Today.AddDays(-1), "back to yesterday");
            // Index 1 of the type picker switches to the week chart: seven days ending on the
            // shown date, labelled dd-MM-yy.
            t.Ui(() => t.Field<Picker>(shop, "typePicker").SelectedIndex = 1);
            await t.Until(() => chart.Chart.Entries.Count() == 7 && chart.Chart.Entries.Last().Label == DateTime.Today.AddDays(-1).ToString("dd-MM-yy"), "yesterday's week");
            await Arrow(t, shop, "dayNavigationButtonRight");
            await t.Until(() => chart.Chart.Entries.Last().Label == DateTime.Today.ToString("dd-MM-yy"), "week charted");
            var week = t.Ui(() => chart.Chart.Entries.ToList());
            Assert.Equal(34.90f, week.Last().Value, 2);
            // Entry 5 of the seven is yesterday's 29.80, the day before today's 34.90.
            Assert.Equal(29.80f, week[5].Value, 2);
        }

        /// <summary>Taps a day arrow of the shop page once it takes taps again.</summary>
        static async Task Arrow(TestApp t, StatistiekPage shop, string arrow)
        {
            await t.Until(() => t.Field<bool>(shop, "listViewDoneLoading"), "arrows free");
            t.Tap(t.Field<Image>(shop, arrow));
        }

        [Fact]
        public async Task InstellingenChangesTheDefaultShopAndFetchesTheShopsAgain()
        {
            await using var t = await TestApp.Start("jan.devries@galtatia.example");
            var home = t.Ui(() => (HomePage)((NavigationPage)t.App.MainPage).RootPage);
            var choose = t.Button(home, "Selecteer winkel");
            await t.Until(() => ((View)choose.Parent).IsVisible, "shop choice");
            // The home page offers this user a shop choice; after it is clicked, the settings page
            // shows Winkel Centrum as current.
            t.Ui(() => choose.SendClicked());

            var settings = await OpenHomeRow<SettingsPage>(t, "Instellingen");
            var picker = t.Find<Picker>(settings);
            await t.Until(() => (string)picker.SelectedItem == "Winkel Centrum", "current shop");
            t.Ui(() => picker.SelectedItem = "Winkel Noord");
            // The choice is stored without waiting: the user's default shop becomes code W02 and
            // the app keeps the shop's name.
            Assert.Equal("W02", t.App.databaseService.GetUser().DefaultShop);
            Assert.Equal("Winkel Noord", t.App.defaultShop);

            // A third shop is added on the server and given to this user, so a refresh must list
            // three.
            t.Retail.Shops.Add(new RetailApi.ShopInfo { ShopCode = "W03", Description = "Winkel Zuid" });
            t.Retail.Users.Single(u => u.Name == "JDEVRIES").Shops.Add("W03");
            t.Ui(() => t.Button(settings, "Winkels opnieuw ophalen").SendClicked());
            await t.Until(() => picker.ItemsSource.Count == 3, "shops fetched again");
            Assert.Equal(3, t.App.databaseService.GetShops().Count);

            // With no shops on the server, a fetch loads once and not again until asked.
            var connection = new TestApp.CountingConnection();
            // From here the connection manager is one that counts its checks, so the two fetches
            // below can be counted.
            DependencyService.RegisterSingleton<Interfaces.IConnectionManager>(connection);
            var refresh = t.Button(settings, "Winkels opnieuw ophalen");
            var shops = t.Retail.Users.Single(u => u.Name == "JDEVRIES").Shops;
            var stored = shops.ToList();
            // The user's shops are copied, then cleared on the server so that the next fetch
            // returns none.
            shops.Clear();
            t.Ui(() => refresh.SendClicked());
            // Once none are stored, the fetch's end comes after its start on the UI thread.
            await t.Until(() => t.App.databaseService.GetShops().Count == 0, "no shops stored");
            await t.Until(() => refresh.IsEnabled, "fetch ended");
            shops.AddRange(stored);
            t.Ui(() => refresh.SendClicked());
            await t.Until(() => t.App.databaseService.GetShops().Count == 3, "shops stored again");
            await t.Until(() => refresh.IsEnabled, "second fetch ended");
            // Two clicks, two checks: the empty fetch made no further checks of its own.
            Assert.Equal(2, connection.Checks);
        }
    }
}
