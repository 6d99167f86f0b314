/*
 * Runs the scan pages whose items can be kept in the local database, each opened from the scan
 * list, and Communiceren, which sends or wipes the kept items. Each page shows a carousel of
 * article pages, and Item reads one by index on the UI thread. Lookups are answered online by the
 * test server. Offline, or when a send fails, the article is stored locally and a page listing the
 * kept articles is pushed. Kept items edited on Nieuwe voorraad block opening Voorraadcontrole
 * until Communiceren resets them.
 */
using System.Linq;
using System.Threading.Tasks;
using GaltaTia.DataModels;
using GaltaTia.ViewModels.Carousel;
using GaltaTia.Views.Scannen;
using GaltaTia.Views.Scannen.Carousel;
using Xamarin.Forms;
using Xunit;

namespace GaltaTia.Tests
{
    /// <summary>The scan pages that keep their items locally, and Communiceren, which sends or resets them.</summary>
    public class LocalScanJobTests
    {
        const string Tulp = "8711111000011", Roos = "8711111000028", VaasHoog = "8711111000042";

        /// <summary>
        /// Returns a child of the page's carousel: the article being scanned at index 0, and kept
        /// articles after it.
        /// </summary>
        static T Item<T>(TestApp t, Page page, int index) where T : View =>
            t.Ui(() => (T)t.Field<CarouselLayout>(page, "carouselpage").Children[index]);

        [Fact]
        public async Task VoorraadcontroleSendsOnlineKeepsOfflineAndCommunicerenSendsTheKeptArticle()
        {
            var (t, page) = await TestApp.OpenScanPage<VoorraadControlePage>("Voorraadcontrole");
            await using var _ = t;
            var first = Item<ArtikelPage>(t, page, 0);
            var stock = t.Field<Entry>(first, "opVoorraadEntry");
            var send = t.Field<Button>(first, "toevoegenButton");

            // One offline lookup does not keep the page offline.
            t.Services.Connection.Online = false;
            // Setting the entry's text starts the lookup, as a scan would.
            t.Ui(() => first.scannerartikelEntry.Text = Tulp);
            await t.UntilDialog("Geen internet. Aanpassingen zullen lokaal worden opgeslagen.");
            t.Services.Connection.Online = true;
            t.Ui(() => first.scannerartikelEntry.Text = Roos);
            // Back online, the next lookup is answered by the server: Roos has 40 in stock, and
            // the fields are enabled again.
            await t.Until(() => stock.Text == "40" && stock.IsEnabled, "looked up");
            t.Type(stock, "38");
            t.Ui(() => send.SendClicked());
            await t.UntilToast("Voorraad van artikel is aangepast.");
            // The correction reached the server at once, without a local save.
            Assert.Equal(38, t.Retail.Article(Roos).Stock["W01"].Quantity);

            // An unknown code cannot be sent, not even as the article before it.
            t.Ui(() => first.scannerartikelEntry.Text = "8719999999999");
            // The unknown code's error comes as a dialog carrying the server's message.
            await t.UntilDialog("Error: Onbekend artikel");
            await t.Until(() => stock.IsEnabled, "lookup ended");
            t.Type(stock, "5");
            // With the unknown code shown, a typed count does not enable sending.
            Assert.False(t.Ui(() => send.IsEnabled));

            // Offline, the scanned article is kept, and Communiceren sends it later.
            t.Services.Connection.Online = false;
            t.Ui(() => first.scannerartikelEntry.Text = Tulp);
            // Offline, the button reads Toevoegen, and the count goes to the local store.
            await t.Until(() => send.Text == "Toevoegen" && stock.IsEnabled, "kept offline");
            t.Type(stock, "9");
            t.Ui(() => send.SendClicked());
            await t.UntilToast("Het artikel is lokaal opgeslagen");
            // After the local save, a second VoorraadControlePage is pushed to list the kept
            // articles.
            await t.Until(() => t.Top is VoorraadControlePage kept && kept != page, "list of kept articles");
            Assert.Equal(9, Assert.Single(t.App.databaseService.GetProducts(), p => p.Eancode == Tulp).NewStockQuantity);

            t.Services.Connection.Online = true;
            await t.Ui(() => t.Top.Navigation.PopAsync(false));
            var communiceren = await t.OpenScanRow<CommunicerenPage>("Communiceren");
            t.TapTwice(t.Button(communiceren, "Communiceren"));
            await t.UntilToast("Communicatie is geslaagd.");
            // After sending, the kept products are removed from the local store.
            await t.Until(() => t.App.databaseService.GetProducts().Count == 0, "kept articles sent");
            // The kept count of 9 went to the server as a single stock correction.
            Assert.Equal(9, Assert.Single(t.Retail.Requests, r => r.Kind == "Voorraadcorrectie" && r.Eancode == Tulp).Quantity);
            // A count without the stock fields leaves the article's "Voorraad artikel" flag alone.
            Assert.True(t.Retail.Article(Tulp).Stock["W01"].StockProduct);
            // Roos keeps the 38 sent online, so only the kept article was sent.
            Assert.Equal(38, t.Retail.Article(Roos).Stock["W01"].Quantity);
        }

        [Fact]
        public async Task NieuweVoorraadSendsStockMinAndMaxAndSavesAKeptArticle()
        {
            var (t, page) = await TestApp.OpenScanPage<NieuweVoorraadPage>("Nieuwe voorraad");
            await using var _ = t;
            var first = Item<NieuwArtikelPage>(t, page, 0);
            var (stock, min, max) = (t.Field<Entry>(first, "opVoorraadEntry"), t.Field<Entry>(first, "minVoorraadEntry"), t.Field<Entry>(first, "maxVoorraadEntry"));
            var send = t.Field<Button>(first, "toevoegenButton");

            t.Ui(() => first.scannerartikelEntry.Text = Tulp);
            // The lookup fills stock 12 and minimum 5 and enables the fields.
            await t.Until(() => stock.Text == "12" && min.Text == "5" && stock.IsEnabled, "looked up");
            // An emptied count is not sent; a comma is the decimal separator.
            t.Ui(() =>
            {
                stock.Text = "";
                send.SendClicked();
            });
            // After the emptied count the button stays disabled, so nothing was sent.
            Assert.False(t.Ui(() => send.IsEnabled));
            t.Type(stock, "14,5");
            t.Type(min, "6");
            t.Type(max, "20");
            t.Ui(() => send.SendClicked());
            await t.UntilToast("Voorraad van artikel is aangepast.");
            var tulp = t.Retail.Article(Tulp).Stock["W01"];
            // "14,5" arrives as 14.5, with minimum 6 and maximum 20 stored on the server for W01.
            Assert.Equal((14.5m, 6m, 20m), (tulp.Quantity, tulp.Minimum, tulp.Maximum));

            // A send that fails keeps the looked-up article; saving it again keeps its stored data,
            // and a change of "Voorraad artikel" alone can be saved.
            t.Ui(() => first.scannerartikelEntry.Text = VaasHoog);
            await t.Until(() => stock.Text == "6" && stock.IsEnabled, "looked up");
            // With the server unreachable, the looked-up data stays on the page and the send falls
            // back to a local save.
            t.Reachable(false);
            t.Ui(() => send.SendClicked());
            await t.UntilToast("Het artikel is lokaal opgeslagen");
            t.Reachable(true);
            await t.Until(() => t.Top is NieuweVoorraadPage kept && kept != page, "list of kept articles");
            // On the list of kept articles, index 1 holds the kept VaasHoog article.
            var kept = Item<NieuwArtikelPage>(t, t.Top, 1);
            var save = t.Field<Button>(kept, "toevoegenButton");
            t.Ui(() => t.Field<Switch>(kept, "stockproductSwitch").IsToggled = false);
            // Turning off the switch alone enables saving.
            Assert.True(t.Ui(() => save.IsEnabled));
            t.Ui(() => save.SendClicked());
            var stored = t.App.databaseService.GetProductByEancode(VaasHoog);
            // The stored row took the switch's false and kept the article identifier A1004 from
            // the lookup.
            Assert.Equal((false, "A1004"), (stored.StockProduct, stored.ArtikelIdentifier));
        }

        [Fact]
        public async Task EtiketScannenRequestsAShelfLabelAndScrollsToAKeptArticle()
        {
            var (t, page) = await TestApp.OpenScanPage<EtiketScannenPage>("Etiket scannen");
            await using var _ = t;
            var first = Item<ArtikelPage>(t, page, 0);
            var label = t.Field<Button>(first, "schaplabelButton");
            t.Ui(() => first.scannerartikelEntry.Text = Tulp);
            await t.Until(() => label.IsEnabled, "looked up");
            t.Ui(() => label.SendClicked());
            await t.UntilToast("Schaplabel is aangevraagd.");
            // The server logs a label request for this EAN at shop W01.
            Assert.Contains(t.Retail.Requests, r => r.Kind == "Etiket" && r.Eancode == Tulp && r.Shop == "W01");

            // A kept Roos is stored and marked as edited on Voorraadcontrole, and Etiket scannen
            // is opened again so its carousel is built anew.
            t.App.databaseService.AddProduct(new Product { Eancode = Roos, NewStockQuantity = 38, BranchIdentifier = "W01" });
            t.App.databaseService.UpdateEditedScanPage("Voorraadcontrole");
            await t.Ui(() => page.Navigation.PopAsync(false));
            page = await t.OpenScanRow<EtiketScannenPage>("Etiket scannen");
            first = Item<ArtikelPage>(t, page, 0);
            t.Ui(() => first.scannerartikelEntry.Text = Roos);
            // Scanning a kept article moves the carousel to that article's item at index 1.
            await t.Until(() => t.Field<CarouselLayout>(page, "carouselpage").SelectedIndex == 1, "scrolled to the kept article");
        }

        [Fact]
        public async Task CommunicerenResetsTheKeptArticlesSoTheBlockedRowOpensAgain()
        {
            var (t, communiceren) = await TestApp.OpenScanPage<CommunicerenPage>("Communiceren");
            await using var _ = t;
            t.App.databaseService.AddProduct(new Product { Eancode = Tulp, NewStockQuantity = 3, BranchIdentifier = "W01" });
            // Marks the kept tulip as edited on Nieuwe voorraad, which blocks the Voorraadcontrole
            // row.
            t.App.databaseService.UpdateEditedScanPage("Nieuwe voorraad");
            await t.Ui(() => communiceren.Navigation.PopAsync(false));
            var scannen = await t.UntilPage<ScannenNavigationPage>();
            t.Select(t.Field<ListView>(scannen, "listView"), r => ((ViewModels.ScannerListRow)r).text, "Voorraadcontrole");
            // Choosing Voorraadcontrole only shows this dialog and leaves the scan list on top.
            await t.UntilDialog("U heeft nog items van Nieuwe voorraad lokaal staan. Communiceer deze eerst.");
            Assert.Same(scannen, t.Top);

            communiceren = await t.OpenScanRow<CommunicerenPage>("Communiceren");
            t.Ui(() => t.Button(communiceren, "Resetten").SendClicked());
            await t.UntilToast("De lokale gegevens zijn gewist!");
            // Resetten empties the local products.
            Assert.Empty(t.App.databaseService.GetProducts());
            await t.Ui(() => communiceren.Navigation.PopAsync(false));
            // With nothing kept, Voorraadcontrole opens.
            await t.OpenScanRow<VoorraadControlePage>("Voorraadcontrole");
        }
    }
}
