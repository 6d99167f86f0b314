/*
 * Exercises the local database service on a fresh database per test. It covers user and role
 * registration, products stored by EAN, and the per-date update marks of the statistics. It also
 * covers their clean-up and the shop statistics saved and queried per hour and per week. Each save
 * replaces what was stored for the same key: the single user, the role list, an EAN, a date and
 * grouping, or a date's rows of one grouping. Statistics rows and their update marks are written
 * apart, and the clean-up removes all of a date's shop rows once that date's mark is older than
 * yesterday.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GaltaTia.DataModels;
using Xunit;

namespace GaltaTia.Tests
{
    public class DatabaseServiceTests
    {
        [Fact]
        public void UserAndRolesAreReplacedByEachRegistration()
        {
            var db = TestApp.NewDatabase();
            db.RegisterUser("A", "W01", "a");
            db.RegisterUser("B", "W02", "b", "Voorraad");
            // Reads the User table through the IDatabase connection directly: only one row
            // remains, the second registration's.
            Assert.Equal("B", Assert.Single(Xamarin.Forms.DependencyService.Get<Interfaces.IDatabase>().GetConnection().Table<User>().ToList()).APIUsername);
            // These update the single stored user in place, and GetUser reads both changes back.
            db.UpdateDefaultShop("W09");
            db.UpdateEditedScanPage("Nieuwe voorraad");
            Assert.Equal(("W09", "Nieuwe voorraad"), (db.GetUser().DefaultShop, db.GetUser().ScanPageEdited));

            // Each role registration replaces the whole list: two roles, then one, leave one.
            db.RegisterUserRoles(new List<string> { "AppLogistiek", "AppStatistiek" });
            db.RegisterUserRoles(new List<string> { "AppStatistiek" });
            Assert.Equal("AppStatistiek", Assert.Single(db.GetUserRoles()).RoleName);
            // A null list clears the roles instead of failing.
            db.RegisterUserRoles(null);
            Assert.Empty(db.GetUserRoles());
        }

        [Fact]
        public void LocalProductsAreKeyedOnTheirEan()
        {
            var db = TestApp.NewDatabase();
            db.AddProduct(new Product { Eancode = "1", NewStockQuantity = 2 });
            db.AddProduct(new Product { Eancode = "2", NewStockQuantity = 3 });
            // A product built anew (as the carousel page does) updates the stored row of its EAN.
            db.UpdateProduct(new Product { Eancode = "1", NewStockQuantity = 7 });
            // The update matched on Eancode "1" and changed its stock from 2 to 7.
            Assert.Equal(7, db.GetProductByEancode("1").NewStockQuantity);
            db.RemoveProductByEancode("2");
            Assert.Equal("1", Assert.Single(db.GetProducts()).Eancode);
        }

        [Fact]
        public void StatistiekUpdatedKeepsOneRowPerDateAndGrouping()
        {
            var db = TestApp.NewDatabase();
            string date = DateTime.Today.ToShortDateString();
            db.AddStatistiekUpdated(new StatistiekUpdated { Date = date, GroupBy = "Day", LastUpdated = DateTime.Now.AddHours(-2) });
            db.AddStatistiekUpdated(new StatistiekUpdated { Date = date, GroupBy = "Hour", LastUpdated = DateTime.Now.AddHours(-2) });
            var now = DateTime.Now;
            db.AddStatistiekUpdated(new StatistiekUpdated { Date = date, GroupBy = "Day", LastUpdated = now });
            // A second mark for the same date and Day grouping replaces the first; the Hour mark
            // is a separate row and keeps its time two hours back.
            Assert.Equal(now, db.GetLastUpdated(date, "Day").LastUpdated);
            Assert.Equal(now.AddHours(-2).Hour, db.GetLastUpdated(date, "Hour").LastUpdated.Hour);
        }

        /// <summary>
        /// Builds one shop statistic of a date, defaulting to branch Winkel Centrum, hour 0 and a
        /// turnover of 1.
        /// </summary>
        static StatistiekShop Stat(DateTime date, string groupedBy, string branch = "Winkel Centrum", int hour = 0, decimal turnover = 1) =>
            new StatistiekShop { Year = date.Year, Month = date.Month, Day = date.Day, Hour = hour, GroupedBy = groupedBy, Branch = branch, TurnoverInclVAT = turnover };

        [Fact]
        public void CleanUpRemovesStatisticsLastUpdatedBeforeYesterdayWithTheirShopRows()
        {
            var db = TestApp.NewDatabase();
            // The old date is five days back, with a mark at noon that day; the recent date is
            // yesterday, with a mark at 01:00 that the clean-up keeps.
            DateTime old = DateTime.Today.AddDays(-5), recent = DateTime.Today.AddDays(-1);
            db.SaveStatistiekenShop(new List<StatistiekShop> { Stat(old, "Hour", hour: 9), Stat(old, "Hour", hour: 10) });
            db.SaveStatistiekenShop(new List<StatistiekShop> { Stat(old, "Day") });
            db.SaveStatistiekenShop(new List<StatistiekShop> { Stat(recent, "Hour", hour: 9) });
            db.AddStatistiekUpdated(new StatistiekUpdated { Date = old.ToShortDateString(), GroupBy = "Hour", LastUpdated = old.AddHours(12) });
            db.AddStatistiekUpdated(new StatistiekUpdated { Date = recent.ToShortDateString(), GroupBy = "Hour", LastUpdated = recent.AddHours(1) });

            db.CleanUpStatistiek();

            Assert.Null(db.GetLastUpdated(old.ToShortDateString(), "Hour"));
            Assert.Empty(db.GetStatistiekenFromShopPerHour(old, "Winkel Centrum"));
            // The old date's Day row goes as well, though only its Hour grouping had a mark.
            Assert.Empty(db.GetStatistiekenShopPerDay(old));
            Assert.NotNull(db.GetLastUpdated(recent.ToShortDateString(), "Hour"));
            Assert.Single(db.GetStatistiekenFromShopPerHour(recent, "Winkel Centrum"));
        }

        [Fact]
        public void SavingADateAgainReplacesItsRowsAndTheQueriesPickTheirRows()
        {
            var db = TestApp.NewDatabase();
            DateTime today = DateTime.Today;
            // Eight Day rows, today back to seven days ago, plus one row of Winkel Noord for today
            // that the branch filter must leave out.
            var week = Enumerable.Range(0, 8).Select(i => Stat(today.AddDays(-i), "Day")).ToList();
            week.Add(Stat(today, "Day", "Winkel Noord"));
            db.SaveStatistiekenShop(week);
            // Saving today's Day row again with turnover 5 replaces the stored row of turnover 1.
            db.SaveStatistiekenShop(new List<StatistiekShop> { Stat(today, "Day", turnover: 5) });
            db.SaveStatistiekenShop(new List<StatistiekShop> { Stat(today, "Hour", hour: 9), Stat(today, "Hour", hour: 10) });
            // The second hourly save holds hours 9 and 11, so hour 10 of the first save is gone.
            db.SaveStatistiekenShop(new List<StatistiekShop> { Stat(today, "Hour", hour: 9, turnover: 3), Stat(today, "Hour", hour: 11) });

            // Seven days up to the date, of the one branch, "Day" rows only; the date saved twice once.
            var perWeek = db.GetStatistiekenFromShopPerWeek(today, "Winkel Centrum");
            Assert.Equal(7, perWeek.Count);
            Assert.Equal(5, perWeek.Single(s => s.Date == today).TurnoverInclVAT);
            // The row of seven days ago is left out: the week is today and the six days before it.
            Assert.DoesNotContain(perWeek, s => s.Date < today.AddDays(-6));

            // The hours of the last save replace those saved before for that date.
            var perHour = db.GetStatistiekenFromShopPerHour(today, "Winkel Centrum");
            Assert.Equal(new[] { 9, 11 }, perHour.Select(s => s.Hour).OrderBy(h => h).ToArray());
            Assert.Equal(3, perHour.Single(s => s.Hour == 9).TurnoverInclVAT);
        }
    }
}
