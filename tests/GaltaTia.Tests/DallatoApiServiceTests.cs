/*
 * Drives the app's Dallato API service against the test retail server after a signed-in start. The
 * tests check that a stock correction is read back by the next lookup and which weeks each KPI
 * filter covers. They also check how unknown articles are answered, and that with the base address
 * pointed where nothing listens the sends throw while the lookups answer null or empty. Each test
 * awaits SignedIn first, so its calls run after sign-in has stored its user.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using GaltaTia.DataModels;
using GaltaTia.Services;
using Xunit;

namespace GaltaTia.Tests
{
    public class DallatoApiServiceTests
    {
        const string Tulp = "8711111000011";

        /// <summary>
        /// Starts the app and polls until the local database holds a user, so the service calls
        /// below run only after sign-in has finished.
        /// </summary>
        static async Task<TestApp> SignedIn()
        {
            var t = await TestApp.Start("anna.smit@galtatia.example");
            await t.Until(() => t.App.databaseService.GetUser() != null, "signed in");
            return t;
        }

        [Fact]
        public async Task StockCorrectionIsSeenByTheNextLookup()
        {
            await using var t = await SignedIn();
            var api = t.App.dallatoApiService;
            var product = await api.GetStockByEAN(Tulp);
            // The tulp starts with 12 in stock at branch W01; the same object is then edited and
            // sent back as the correction.
            Assert.Equal((12m, "W01"), (product.NewStockQuantity, product.BranchIdentifier));

            product.NewStockQuantity = 9;
            product.Maximum = 25;
            product.Reason = "Breuk";
            await api.SendStockCorrection(new List<Product> { product });

            var after = await api.GetStockByEAN(Tulp);
            // Maximum comes back as sent (25) while Minimum keeps its stored 5, since only stock,
            // maximum and reason were changed.
            Assert.Equal((9m, 25m, 5m), (after.NewStockQuantity, after.Maximum.Value, after.Minimum.Value));
            // The server logs the correction for this EAN with the reason as its detail.
            Assert.Contains(t.Retail.Requests, r => r.Kind == "Voorraadcorrectie" && r.Eancode == Tulp && r.Detail == "Breuk");
        }

        /// <summary>
        /// Week numbers with Monday as first day, where week 1 is the first week with four days in
        /// the new year; the KPI weeks are compared against this rule.
        /// </summary>
        static int Week(DateTime d) => CultureInfo.InvariantCulture.Calendar.GetWeekOfYear(d, CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday);

        [Fact]
        public async Task KpisOfTheThreeFiltersCoverTheirWeeks()
        {
            await using var t = await SignedIn();
            var api = t.App.dallatoApiService;
            DateTime today = DateTime.Today, lastYear = today.AddYears(-1);

            var past = await api.GetKPIArticle(Tulp, "Afgelopen6WKHJ");
            // Six weeks, oldest first: for i from 6 down to 1, the week of today minus 7·i days,
            // so the last entry is last week.
            Assert.Equal(Enumerable.Range(1, 6).Select(i => Week(today.AddDays(-7 * i))).Reverse(), past.Select(k => k.Week));
            // The week before this one holds the sale of 8 days ago (5 tulips at 4.95), unless
            // that day falls in this week.
            if (Week(today.AddDays(-8)) == Week(today.AddDays(-7)))
                Assert.Equal((5m, 24.75m), (past.Last().SalesCount, past.Last().TurnOverInclVAT));
            Assert.All(past, k => Assert.Equal(("Tulp geel", "Kwekerij Hollandia", 4.95m), (k.Description, k.SupplierName, k.AdvicePrice)));

            var next = await api.GetKPIArticle(Tulp, "Volgende6WKVJ");
            // The six weeks after today's date one year back, in ascending order.
            Assert.Equal(Enumerable.Range(1, 6).Select(i => Week(lastYear.AddDays(7 * i))), next.Select(k => k.Week));
            // Those six weeks of last year hold 19 sales of the tulp in total.
            Assert.Equal(19m, next.Sum(k => k.SalesCount));

            var both = await api.GetKPIArticle(Tulp, "Volgende4WKVJAfgelopen4WKHJ");
            // The combined filter lists last year's next four weeks first, then this year's past
            // four weeks, oldest first.
            Assert.Equal(Enumerable.Range(1, 4).Select(i => Week(lastYear.AddDays(7 * i))).Concat(Enumerable.Range(1, 4).Select(i => Week(today.AddDays(-7 * i))).Reverse()),
                both.Select(k => k.Week));
        }

        [Fact]
        public async Task UnknownArticlesGiveNullOrOnbekendArtikel()
        {
            await using var t = await SignedIn();
            var api = t.App.dallatoApiService;
            // A code the server does not know gives null, not an exception.
            Assert.Null(await api.GetStockByEAN("123"));
            // The tulp has no replacement and gives null; 8711111000035 is replaced by
            // 8711111000042.
            Assert.Null(await api.GetReplacementByEancode(Tulp));
            Assert.Equal("8711111000042", (await api.GetReplacementByEancode("8711111000035")).ReplacementEancode);
            // Unlike GetStockByEAN, the KPI and order-control lookups throw for an unknown code,
            // carrying the server's message.
            Assert.Equal("Onbekend artikel", (await Assert.ThrowsAsync<Exception>(() => api.GetKPIArticle("123", "Afgelopen6WKHJ"))).Message);
            Assert.Contains("niet gevonden", (await Assert.ThrowsAsync<Exception>(() => api.GetOrderControlArticles("999"))).Message);
            // GetProduct is run on the UI thread and answers true for 8711111000059 and false for
            // the tulp.
            Assert.True(t.Ui(() => api.GetProduct("8711111000059")));
            Assert.False(t.Ui(() => api.GetProduct(Tulp)));
        }

        [Fact]
        public async Task WhereNothingListensSendsThrowAndUnguardedLookupsAnswerEmpty()
        {
            await using var t = await SignedIn();
            var api = t.App.dallatoApiService;
            // BaseAddress is static, so every later call of this service in the test goes to an
            // address where nothing listens.
            DallatoApiService.BaseAddress = "http://127.0.0.1:9/";
            await Assert.ThrowsAnyAsync<Exception>(() => api.SendStockCorrection(new List<Product> { new Product { Eancode = Tulp, BranchIdentifier = "W01" } }));
            await Assert.ThrowsAnyAsync<Exception>(() => api.SendOrderAdviceArticle(new List<Product> { new Product { Eancode = Tulp } }));
            // The lookups swallow the connection failure: null for stock and app version, and an
            // empty list for the order-line update.
            Assert.Null(await api.GetStockByEAN(Tulp));
            Assert.Null(await api.GetAppVersion());
            Assert.Empty(await api.UpdateCustomerOrderLine(new List<OrderLine> { new OrderLine { RowId = 1 } }, "W01", false));
        }
    }
}
