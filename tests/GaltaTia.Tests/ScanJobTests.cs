/*
 * Drives the scan pages of the app end to end against a fake retail server, feeding codes through
 * the hardware scanner's clipboard hook, the camera page or the scanner entry, and then checking
 * both the screen and what the server recorded. Each test opens its page through
 * TestApp.OpenScanPage, disposes the returned TestApp with await using, and waits on UI state with
 * Until, UntilDialog, UntilToast or UntilPage before acting further. Alert and action-sheet
 * answers are queued on the fake device before the step that asks. Two helpers build the
 * warehouse-locations page and add a location for the last two tests.
 */
using System.Linq;
using System.Threading.Tasks;
using GaltaTia.Views.Scannen;
using Xamarin.Forms;
using Xunit;

namespace GaltaTia.Tests
{
    public class ScanJobTests
    {
        /// <summary>
        /// Tulp looks up with stock 12, minimum 5, maximum 30 and 0 in order; Vaas has stock 3 and
        /// a replacement, which the later tests accept or decline through queued alert answers.
        /// </summary>
        const string Tulp = "8711111000011", Vaas = "8711111000035";

        [Fact]
        public async Task VoorraadLooksUpAHardwareScanAndSendsTheCorrectedStock()
        {
            // Tulp's stock of 12 becomes 9 on the server, so the correction lowers it by three and
            // asks for a reason.
            var (t, page) = await TestApp.OpenScanPage<VoorraadPage>("Voorraad");
            await using var _ = t;
            var stock = t.Field<Entry>(page, "aantalopvoorraadEntry");

            t.Services.Scanner.ClipboardChanged(Tulp);
            // The entry being enabled as well as filled marks the end of the lookup, so typing
            // afterwards is not overwritten by the lookup's results.
            await t.Until(() => stock.Text == "12" && stock.IsEnabled, "stock of the scanned article");
            Assert.Equal(("5", "30", "Actief", "0"), t.Ui(() => (t.Field<Entry>(page, "minvoorraadEntry").Text, t.Field<Entry>(page, "maxvoorraadEntry").Text,
                t.Field<Entry>(page, "statusEntry").Text, t.Field<Entry>(page, "inbestellingEntry").Text)));

            // A minimum of only "-" is no number: Communiceren stays off until it is one again.
            var min = t.Field<Entry>(page, "minvoorraadEntry");
            t.Type(min, "-");
            Assert.False(t.Ui(() => t.Button(page, "Communiceren").IsEnabled));
            t.Type(min, "5");
            // Typing 9 below the looked-up 12 makes the loss-reason picker's container visible,
            // which the next lines check before a reason is chosen.
            t.Type(stock, "9");
            var reason = t.Field<Picker>(page, "dervingredenPicker");
            Assert.True(t.Ui(() => ((View)reason.Parent).IsVisible));
            t.Ui(() => reason.SelectedItem = "Breuk");
            var send = t.Button(page, "Communiceren");
            await t.Until(() => send.IsEnabled, "Communiceren enabled");
            t.Ui(() => send.SendClicked());

            await t.UntilToast("Voorraad van artikel is aangepast.");
            Assert.Equal(9, t.Retail.Article(Tulp).Stock["W01"].Quantity);
            Assert.Contains(t.Retail.Requests, r => r.Kind == "Voorraadcorrectie" && r.Detail == "Breuk" && r.Shop == "W01");

            // A new maximum alone leaves a non-stock article one (its replacement is not shown).
            t.Device.AlertAnswers.Enqueue(false);
            t.Services.Scanner.ClipboardChanged(Vaas);
            var max = t.Field<Entry>(page, "maxvoorraadEntry");
            await t.Until(() => stock.Text == "3" && max.IsEnabled, "non-stock article looked up");
            // A comma is the decimal separator.
            t.Type(max, "7,0");
            await t.Until(() => send.IsEnabled, "Communiceren enabled");
            t.Ui(() => send.SendClicked());
            await t.Until(() => t.Retail.Article(Vaas).Stock["W01"].Maximum == 7, "maximum sent");
            // StockProduct staying false checks that sending only a maximum did not also change
            // the article's stock status.
            Assert.False(t.Retail.Article(Vaas).Stock["W01"].StockProduct);

            // After an unknown code nothing can be sent, not even the article before it.
            int requests = t.Retail.Requests.Count;
            t.Services.Scanner.ClipboardChanged("8711111999998");
            await t.UntilDialog("Error: Onbekend artikel");
            var scan = t.Button(page, "Scannen");
            // The Scannen button coming back enabled marks the end of the failed lookup; only then
            // is the click on Communiceren meaningful.
            await t.Until(() => scan.IsEnabled, "lookup ended");
            t.Ui(() => send.SendClicked());
            // The button is still disabled and the count unchanged, so the previously loaded Vaas
            // was not sent either.
            Assert.False(t.Ui(() => send.IsEnabled));
            Assert.Equal(requests, t.Retail.Requests.Count);
        }
    
        [Fact]
        public async Task VoorraadWarnsOfUnknownExpiredAndReplacedArticles()
        {
            // Walks the warning dialogs of the stock page: offline, leaving, unknown code, not
            // deliverable, replacement shown and unknown replacement.
            var (t, page) = await TestApp.OpenScanPage<VoorraadPage>("Voorraad");
            await using var _ = t;
            var stock = t.Field<Entry>(page, "aantalopvoorraadEntry");

            // Offline nothing is looked up; leaving then asks first.
            t.Services.Connection.Online = false;
            t.Services.Scanner.ClipboardChanged(Tulp);
            await t.UntilDialog("Error: U bent niet verbonden met het internet.");
            t.Services.Connection.Online = true;
            // False answers the leave question with no, so the page stays open for the rest of the
            // test.
            t.Device.AlertAnswers.Enqueue(false);
            t.Tap(t.Find<Image>(page, i => (i.Source as FileImageSource)?.File == "backbutton.png"));
            await t.UntilDialog("Waarschuwing: Weet u zeker dat u terug wilt gaan?");

            t.Services.Scanner.ClipboardChanged("123");
            await t.UntilDialog("Error: Onbekend artikel");
            // With no article loaded, a count can still be typed.
            await t.Until(() => stock.IsEnabled, "lookup ended");
            t.Type(stock, "5");

            t.Services.Scanner.ClipboardChanged("8711111000059");
            await t.UntilDialog("Let op: Dit artikel is niet meer leverbaar.");

            // The replaced vase: "Ja" shows its replacement.
            t.Device.AlertAnswers.Enqueue(true);
            t.Services.Scanner.ClipboardChanged("8711111000035");
            await t.UntilDialog("Dit product heeft een vervanger. Wilt u de vervanger zien?");
            await t.Until(() => stock.Text == "6" && t.Field<Entry>(page, "artikelEntry").Text == "8711111000042", "replacement shown");
            Assert.Equal("Uitlopend", t.Ui(() => t.Field<Entry>(page, "statusEntry").Text));

            // Its shelf label is for the replacement shown.
            t.Ui(() => t.Button(page, "Label printen").SendClicked());
            var labels = await t.UntilPage<EtiketofSchaplabelListPage>();
            // Single asserts the label list holds exactly one row, and that row carries the
            // replacement's code rather than Vaas's.
            Assert.Equal("8711111000042", t.Ui(() => t.Field<ListView>(labels, "listView").ItemsSource.Cast<ViewModels.EtiketofSchaplabelListRow>().Single().eancode));
            await t.Ui(() => labels.Navigation.PopAsync(false));

            // A replacement the server does not know is reported.
            t.Retail.Article(Vaas).Replacement = "8719999999999";
            t.Device.AlertAnswers.Enqueue(true);
            t.Services.Scanner.ClipboardChanged(Vaas);
            await t.UntilDialog("Error: Product niet bekend");
        }

        [Fact]
        public async Task ArtikelenBestellenOrdersTheListedArticlesScannedByCameraAndScanner()
        {
            // Tulp comes in through the camera page with 3 ordered, a second article through the
            // hardware scanner with 1.5; the second row is removed, so only Tulp's 3 reach the
            // server.
            var (t, page) = await TestApp.OpenScanPage<ArtikelBestellenPage>("Artikelen bestellen");
            await using var _ = t;
            var stock = t.Field<Entry>(page, "aantalopvoorraadEntry");
            var add = t.Button(page, "Toevoegen");

            t.Ui(() => t.Button(page, "Scannen").SendClicked());
            var camera = await t.UntilPage<ZXing.Net.Mobile.Forms.ZXingScannerPage>();
            t.Ui(() => camera.Scan(Tulp));
            // Top being the order page again shows the camera page closed itself after the scan
            // before the lookup filled the fields.
            await t.Until(() => t.Top == page && stock.Text == "12" && add.IsEnabled, "camera scan looked up");
            t.Type(t.Field<Entry>(page, "aantalbestellenEntry"), "3");
            t.Ui(() => add.SendClicked());

            t.Services.Scanner.ClipboardChanged("8711111000028");
            await t.Until(() => stock.Text == "40" && add.IsEnabled, "hardware scan looked up");
            t.Type(t.Field<Entry>(page, "aantalbestellenEntry"), "1.5");
            t.Ui(() => add.SendClicked());

            t.Ui(() => t.Button(page, "Artikellijst").SendClicked());
            var list = await t.UntilPage<ArtikelenBestellenListPage>();
            var rows = t.Field<ListView>(list, "listView");
            // Both Toevoegen clicks produced a row, so the list starts with two.
            Assert.Equal(2, t.Ui(() => rows.ItemsSource.Cast<object>().Count()));

            // The row's trash icon removes it, after the question is answered "Ja".
            t.TapIcon(rows, 1);
            await t.UntilDialog("niet wilt bestellen?");
            await t.Until(() => rows.ItemsSource.Cast<object>().Count() == 1, "row removed");

            // A double tap on Communiceren still leaves Ordered at 3 for Tulp, so the order is
            // sent once, and nothing at all for the removed article.
            t.TapTwice(t.Button(list, "Communiceren"));
            await t.UntilToast("Artikelen zijn besteld.");
            Assert.Equal(3, t.Retail.Article(Tulp).Stock["W01"].Ordered);
            Assert.DoesNotContain(t.Retail.Requests, r => r.Eancode == "8711111000028");
            await t.Until(() => t.Top == page, "back on the order page");
        }
    
        [Fact]
        public async Task InkopenZonderOrderAddsTheDeliveredArticlesToStockWithTheChosenSupplier()
        {
            // Tulp is counted 2 by two scans, set to 0 and kept from going below it, typed to 3,
            // edited to 5 on the row's edit page, and bought from supplier L02; the server's stock
            // then goes from 12 to 17.
            var (t, page) = await TestApp.OpenScanPage<ArtikelInkopenPage>("Inkopen zonder order");
            await using var _ = t;
            var scanner = t.Field<Entry>(page, "scannerartikelEntry");
            var count = t.Field<Entry>(page, "aantalgeteldEntry");
            // The hardware scanner types into the scanner entry; each scan counts one more.
            t.Ui(() => scanner.Text = Tulp);
            // Each scan is counted and then clears the scanner entry, which is what lets the next
            // identical scan count again.
            await t.Until(() => count.Text == "1" && scanner.Text == "", "first scan counted");
            t.Ui(() => scanner.Text = Tulp);
            await t.Until(() => count.Text == "2", "second scan counted");
            // With "Automatisch ophogen" off, a typed count is stored as +/- stores it.
            t.Ui(() => page.automatischOphogenSwitch.IsToggled = false);
            // Turning the switch off shows the delivered count to edit, keeping the 2 counted so
            // far.
            await t.Until(() => ((View)count.Parent).IsVisible && count.Text == "2", "Aantal geleverd shown");
            // Set to 0, + and − keep the article one line.
            t.Type(count, "0");
            t.Ui(() => t.Button(page, "+").SendClicked());
            t.Ui(() => t.Button(page, "−").SendClicked());
            t.Ui(() => t.Button(page, "−").SendClicked());
            // After 0, then +, −, − the single product line still holds 0, so − does not take the
            // count below zero or split the article into another line.
            Assert.Equal(0, t.Field<System.Collections.Generic.List<DataModels.Product>>(page, "ArtikelInkopen").Single().NewStockQuantity);
            t.Type(count, "3");

            t.Ui(() => t.Button(page, "Artikellijst").SendClicked());
            var list = await t.UntilPage<ArtikelenInkopenListPage>();
            Assert.Equal("3", t.Ui(() => t.Field<ListView>(list, "listView").ItemsSource.Cast<ViewModels.ArtikelInkopenListRow>().Single().aantal));
            // A count typed on the row's edit page is written back.
            t.TapIcon(t.Field<ListView>(list, "listView"), 0);
            // The edit page is matched by type name and found with t.Find, with no field on the
            // list page used for it.
            await t.Until(() => t.Top.GetType().Name == "ArtikelenInkopenListEditPage", "edit page");
            var edit = t.Top;
            t.Type(t.Find<Entry>(edit), "5");
            await t.Ui(() => edit.Navigation.PopAsync(false));
            await t.Until(() => t.Top == list, "back on the list");

            // Offline, or with two suppliers under one identifier, the supplier page says so and
            // can be left.
            t.Services.Connection.Online = false;
            t.Ui(() => t.Button(list, "Leverancier").SendClicked());
            var offline = await t.UntilPage<CommunicerenLeverancierPage>();
            await t.UntilDialog("Error: U bent niet verbonden met het internet");
            t.Ui(() => offline.SendBackButtonPressed());
            await t.Until(() => t.Top == list, "offline supplier page left");
            t.Services.Connection.Online = true;
            // Adding a second supplier with the same identifier L02 makes the supplier page show a
            // duplicate-key error; the twin is removed again so the picker later shows exactly two
            // suppliers.
            var twin = new RetailApi.SupplierInfo { Identifier = "L02", Name = "Glas en Co Noord" };
            t.Retail.Suppliers.Add(twin);
            t.Ui(() => t.Button(list, "Leverancier").SendClicked());
            var twins = await t.UntilPage<CommunicerenLeverancierPage>();
            await t.UntilDialog("Error: An item with the same key");
            t.Ui(() => twins.SendBackButtonPressed());
            await t.Until(() => t.Top == list, "supplier page with twins left");
            t.Retail.Suppliers.Remove(twin);

            t.Ui(() => t.Button(list, "Leverancier").SendClicked());
            var suppliers = await t.UntilPage<CommunicerenLeverancierPage>();
            var picker = t.Find<Picker>(suppliers);
            await t.Until(() => picker.ItemsSource != null && picker.ItemsSource.Count == 2, "suppliers loaded");
            t.Ui(() => picker.SelectedItem = "Glas en Co");
            t.Ui(() => t.Button(suppliers, "Selecteren").SendClicked());
            await t.Until(() => t.Top == list, "back on the list");

            // Stock goes from 12 to 17, which adds the 5 typed on the edit page, not the 3 shown
            // before it.
            t.TapTwice(t.Button(list, "Communiceren"));
            await t.UntilToast("Artikel is ingekocht, voorraad is aangepast.");
            Assert.Equal(17, t.Retail.Article(Tulp).Stock["W01"].Quantity);
            Assert.Contains(t.Retail.Requests, r => r.Kind == "Inkoop" && r.Quantity == 5 && r.Detail == "L02");
        }

        [Fact]
        public async Task LabelPrintenRequestsTheCountedLabels()
        {
            // The camera adds one article and + makes it 2; Tulp is scanned twice and then typed
            // to 7; Vaas is scanned once and − twice leaves it at 0, so it is left out of the
            // print list.
            var (t, page) = await TestApp.OpenScanPage<EtiketofSchaplabelPrintenPage>("Label printen");
            await using var _ = t;
            var print = t.Button(page, "Printlijst");
            // A camera scan lists the article once the page has appeared again, so "+" raises it.
            t.Ui(() => t.Button(page, "Scannen").SendClicked());
            var camera = await t.UntilPage<ZXing.Net.Mobile.Forms.ZXingScannerPage>();
            t.Ui(() => camera.Scan("8711111000028"));
            var plus = t.Button(page, "+");
            // The camera-scanned article only becomes the current row once the page is on top
            // again; the enabled + button marks that point.
            await t.Until(() => t.Top == page && plus.IsEnabled, "camera scan listed");
            t.Ui(() => plus.SendClicked());
            t.Services.Scanner.ClipboardChanged(Tulp);
            await t.Until(() => print.IsEnabled, "first label listed");
            t.Services.Scanner.ClipboardChanged(Tulp);
            // A typed quantity is stored as +/- stores it.
            var count = t.Field<Entry>(page, "aantalEntry");
            await t.Until(() => count.Text == "2", "second label counted");
            t.Type(count, "7");
            // − to 0 takes a row off the list, and a further − leaves it off.
            t.Services.Scanner.ClipboardChanged("8711111000035");
            // Vaas starts at 1, the first − brings it to 0 and removes its row, and the second −
            // leaves the count at 0 rather than going negative.
            await t.Until(() => count.Text == "1", "third label listed");
            t.Ui(() => t.Button(page, "−").SendClicked());
            t.Ui(() => t.Button(page, "−").SendClicked());
            Assert.Equal("0", t.Ui(() => count.Text));
            t.Ui(() => print.SendClicked());
            var list = await t.UntilPage<EtiketofSchaplabelListPage>();
            var rows = t.Field<ListView>(list, "listView");
            // The list holds exactly the two counted rows in scan order, 2 for the camera article
            // and 7 for Tulp, with no row for Vaas.
            Assert.Equal(new[] { "8711111000028:2", Tulp + ":7" }, t.Ui(() => rows.ItemsSource.Cast<ViewModels.EtiketofSchaplabelListRow>().Select(r => r.eancode + ":" + r.aantal)));

            // The row's pen opens the edit page, where "+" and a typed count change the listed count.
            t.TapIcon(rows, 1);
            var edit = await t.UntilPage<Views.EtiketofSchaplabelListEditPage>();
            t.Ui(() => t.Button(edit, "+").SendClicked());
            t.Type(t.Find<Entry>(edit), "9");
            await t.Ui(() => edit.Navigation.PopAsync(false));
            await t.Until(() => t.Top == list, "back on the list");

            // Assert.Single below shows the double tap produced one Tulp label request, with the
            // typed 9 and shop W01.
            t.TapTwice(t.Button(list, "Communiceren"));
            await t.UntilToast("Labels worden geprint");
            Assert.Single(t.Retail.Requests, r => r.Kind == "Etiket" && r.Eancode == Tulp && r.Quantity == 9 && r.Shop == "W01");
            Assert.Contains(t.Retail.Requests, r => r.Kind == "Etiket" && r.Eancode == "8711111000028" && r.Quantity == 2);
        }
    
        [Fact]
        public async Task InventariserenSendsEachBatchOfFiveLinesAndTheRestFromTheList()
        {
            // Seven scans of six distinct codes send the first five lines as a batch and leave the
            // sixth for the list; offline, a batch that fails is kept and later sent from the list
            // with the rest.
            var (t, login) = await TestApp.OpenScanPage<InventariserenLoginPage>("Inventariseren");
            await using var _ = t;
            t.Ui(() => t.Field<Entry>(login, "naamEntry").Text = "Anna");
            // An inactive count does not open.
            t.Ui(() => t.Field<Entry>(login, "codeEntry").Text = "1999");
            t.Ui(() => t.Button(login, "Inloggen").SendClicked());
            Assert.Same(login, t.Top);
            t.Ui(() => t.Field<Entry>(login, "codeEntry").Text = "2024");
            t.Ui(() => t.Button(login, "Inloggen").SendClicked());
            var page = await t.UntilPage<InventariserenPage>();

            var scanner = t.Field<Entry>(page, "scannenartikelEntry");
            foreach (string code in new[] { "1001", "1002", "1002", "1003", "1004", "1005", "1006" })
            {
                t.Ui(() => scanner.Text = code);
            }
            await t.UntilToast("Vorige 5 artikelregels verstuurd.");
            var count = t.Retail.Inventarisations.Single(i => i.Code == "2024");
            Assert.Equal(5, count.Lines.Count);
            Assert.Equal("2", count.Lines[1].GetProperty("Amount").GetString());
            // Each line carries the name entered on the login page as its user.
            Assert.Equal("Anna", count.Lines[0].GetProperty("User").GetString());

            t.Ui(() => t.Button(page, "Artikellijst").SendClicked());
            var list = await t.UntilPage<InventariserenListPage>();
            t.TapTwice(t.Button(list, "Communiceren"));
            await t.UntilToast("Voorraad Geinventariseerd.");
            Assert.Equal("1006", count.Lines.Last().GetProperty("Eancode").GetString());
            // The list sends only the sixth line, 1006, bringing the total to 6.
            Assert.Equal(6, count.Lines.Count);

            // A batch that could not be sent stays in the list, and is sent from there.
            await t.UntilPage<InventariserenPage>();
            // With the server unreachable the batch of 2001 to 2005 fails with the error dialog
            // and is kept; sending from the list later adds those five plus 2006, so the count
            // goes from 6 to 12 lines.
            t.Reachable(false);
            foreach (string code in new[] { "2001", "2002", "2003", "2004", "2005", "2006" })
            {
                t.Ui(() => scanner.Text = code);
            }
            await t.UntilDialog("Error: Er is iets fout gegaan bij het inventariseren");
            t.Reachable(true);
            t.Ui(() => t.Button(page, "Artikellijst").SendClicked());
            list = await t.UntilPage<InventariserenListPage>();
            t.Ui(() => t.Button(list, "Communiceren").SendClicked());
            await t.Until(() => count.Lines.Count == 12, "the kept batch sent from the list");

            // In manual mode a count of only "-" leaves Toevoegen disabled.
            await t.UntilPage<InventariserenPage>();
            // With the switch off, the article and count are entered by hand instead of by
            // scanning.
            t.Ui(() => page.automatischOphogenSwitch.IsToggled = false);
            t.Ui(() => t.Field<Entry>(page, "artikelEntry").Text = "3001");
            t.Type(t.Field<Entry>(page, "aantalopvoorraadEntry"), "-");
            Assert.False(t.Ui(() => t.Button(page, "Toevoegen").IsEnabled));
        }
    
        [Fact]
        public async Task OrderControleChecksTheDeliveryAndProcessesItPartly()
        {
            // Order 999 is not found, order 5001 is, and Tulp is scanned three times against it; a
            // partial send adds those 3 to Tulp's stock of 12, giving 15.
            var (t, page) = await TestApp.OpenScanPage<OrderControlePage>("Order controle");
            await using var _ = t;
            var number = t.Field<Entry>(page, "ordernrEntry");
            t.Type(number, "999");
            await t.UntilDialog("Order 999 is niet gevonden.");

            t.Type(number, "5001");
            var check = t.Button(page, "Controleer order");
            await t.Until(() => t.Field<Label>(page, "supplierLabelResult").Text == "Kwekerij Hollandia" && check.IsEnabled, "order shown");
            Assert.Equal(("2", "Open"), t.Ui(() => (t.Field<Label>(page, "aantalArtikelenLabelResult").Text, t.Field<Label>(page, "statusOrderResult").Text)));
            t.Ui(() => check.SendClicked());
            var articles = await t.UntilPage<OrderControleArtikelPage>();

            var scanner = t.Field<Entry>(articles, "scannerartikelEntry");
            // Three scans of the same code make one row with 3 delivered, which shows later as
            // "3.0".
            for (int i = 0; i < 3; i++)
            {
                t.Ui(() => scanner.Text = Tulp);
            }

            // Tapping the counted row opens its warehouse locations; a location removed there is
            // queued until Communiceren.
            t.Tap(t.Ui(() => articles.tableRow));
            // The locations table is the one embedded in the article page, found through its
            // private field, not a separate page.
            var table = t.Field<Views.Scannen.MagazijnLocatie.MagazijnLocatiesTableLayout>(articles, "_magazijnLocatiesTableLayout");
            var locations = t.Field<ListView>(table, "_magezijnListView");
            await t.Until(() => locations.ItemsSource != null && locations.ItemsSource.Cast<object>().Count() == 2, "locations of the article");
            t.Ui(() => locations.SelectedItem = locations.ItemsSource.Cast<object>().First());
            t.Tap(t.Field<Image>(table, "_trashImage"));
            Assert.Equal("Communiceren (1 Update)", t.Ui(() => t.Field<Button>(table, "_communicerenButton").Text));
            // The removed location is only queued in the shared CacheService list; clearing it
            // leaves that list empty so the queued removal is not sent when Communiceren is
            // clicked later.
            Assert.Single(Helpers.CacheService.ToDeleteStockLocations);
            Helpers.CacheService.ToDeleteStockLocations.Clear();
            t.Ui(() => articles.ClosePopUp());

            // Switching off "Automatisch ophogen" shows the count to edit by hand.
            t.Ui(() => articles.automatischOphogenSwitch.IsToggled = false);
            var delivered = t.Ui(() => (View)t.Find<Label>(articles, l => l.Text == "Aantal geleverd").Parent);
            // Visible alone is not enough here: opacity must also reach 1 before the count entry
            // is checked.
            await t.Until(() => delivered.IsVisible && delivered.Opacity == 1 && t.Field<Entry>(articles, "aantalgeteldEntry").Text == "3.0", "Aantal geleverd shown");

            t.Ui(() => t.Button(articles, "Artikellijst").SendClicked());
            var list = await t.UntilPage<OrderControleArtikelListPage>();
            var rows = t.Ui(() => t.Field<ListView>(list, "listView").ItemsSource.Cast<ViewModels.OrderControleListRow>().ToList());
            Assert.Equal("3.0", rows.Single(r => r.Eancode == Tulp).Delivered);
            Assert.Equal(Color.Red, rows.Single(r => r.Eancode == Tulp).DefaultColor);

            // A dismissed choice sends nothing.
            var send = t.Button(list, "Communiceren");
            // A null answer stands for the action sheet being dismissed; the button comes back
            // enabled, the loading image hides, and the order stays Open.
            t.Device.ActionSheetAnswers.Enqueue(null);
            t.Ui(() => send.SendClicked());
            await t.UntilDialog("Wil u dit order gedeeltelijk of volledig verwerken?");
            await t.Until(() => send.IsEnabled && !t.Field<Image>(list, "loadingimage").IsVisible, "choice dismissed");
            Assert.Equal("Open", t.Retail.PurchaseOrders.Single().Status);

            // Communiceren is enabled again only once the send has ended.
            bool enabledWhileSending = false;
            // The handler records any change of IsEnabled to true that happens before the success
            // toast exists; the later Assert.False shows the button stays off until the partial
            // send has finished.
            t.Ui(() => send.PropertyChanged += (s, e) => enabledWhileSending |= e.PropertyName == nameof(Button.IsEnabled) && send.IsEnabled && !Plugin.Toast.CrossToastPopUp.Current.Messages.Contains("Order controle is verwerkt."));
            t.Device.ActionSheetAnswers.Enqueue("Gedeeltelijk");
            t.Ui(() => send.SendClicked());
            await t.UntilToast("Order controle is verwerkt.");
            await t.Until(() => t.Top == page, "back on the order page");
            Assert.False(enabledWhileSending);
            Assert.Equal(15, t.Retail.Article(Tulp).Stock["W01"].Quantity);
            Assert.Equal("Gedeeltelijk verwerkt", t.Retail.PurchaseOrders.Single().Status);
        }
    
        [Fact]
        public async Task StatistiekArtikelChartsTheWeeklySalesOfAScannedArticle()
        {
            // An unknown code shows a dialog, draws no chart and clears the article entry; Tulp's
            // chart then has one entry per week of the API's "Afgelopen6WKHJ" figures, labeled "Wk
            // " plus the week with the sales count as value.
            var (t, page) = await TestApp.OpenScanPage<StatistiekArtikelPage>("Statistiek artikel");
            await using var _ = t;
            var chart = t.Field<Microcharts.Forms.ChartView>(page, "chartView");
            t.Services.Scanner.ClipboardChanged("123");
            await t.UntilDialog("Statistiek artikel: Onbekend artikel");
            Assert.Null(t.Ui(() => chart.Chart.Entries));
            Assert.Equal("", t.Ui(() => t.Field<Entry>(page, "artikelEntry").Text));

            t.Services.Scanner.ClipboardChanged(Tulp);
            await t.Until(() => chart.Chart.Entries != null, "chart drawn");
            // The expected figures come from the same API service the page uses, so the chart is
            // compared with its source rather than with fixed numbers.
            var expected = await t.App.dallatoApiService.GetKPIArticle(Tulp, "Afgelopen6WKHJ");
            var entries = t.Ui(() => chart.Chart.Entries.ToList());
            Assert.Equal(expected.Select(k => "Wk " + k.Week), entries.Select(e => e.Label));
            Assert.Equal(expected.Select(k => (float)k.SalesCount), entries.Select(e => e.Value));

            // A second scan looks up that code alone: one lookup, one connection check.
            var connection = new TestApp.CountingConnection();
            // Registering the counting connection as the singleton IConnectionManager makes every
            // connection check after this point counted.
            DependencyService.RegisterSingleton<Interfaces.IConnectionManager>(connection);
            t.Services.Scanner.ClipboardChanged("8711111000028");
            var roos = await t.App.dallatoApiService.GetKPIArticle("8711111000028", "Afgelopen6WKHJ");
            await t.Until(() => chart.Chart.Entries.Select(e => e.Value).SequenceEqual(roos.Select(k => (float)k.SalesCount)) && t.Field<Entry>(page, "artikelEntry").IsEnabled, "second article charted");
            // Exactly one check shows the second scan looked up only the new code and did not
            // repeat Tulp's lookup.
            Assert.Equal(1, connection.Checks);
        }


        static async Task<(TestApp, Views.Scannen.MagazijnLocatie.MagazijnLocatiesPage, Views.Scannen.MagazijnLocatie.MagazijnLocatiesTableLayout, ListView)> OpenMagazijnLocaties(string eancode)
        {
            // The page and its table build their fields asynchronously, so the helper waits first
            // for the scanner entry, then for the table's list of all locations, before typing the
            // code; the caller disposes the returned TestApp.
            var (t, page) = await TestApp.OpenScanPage<Views.Scannen.MagazijnLocatie.MagazijnLocatiesPage>("Magazijn locaties");
            await t.Until(() => t.Field<Entry>(page, "scannerartikelEntry") != null, "page built");
            var table = t.Field<Views.Scannen.MagazijnLocatie.MagazijnLocatiesTableLayout>(page, "magazijnLocatiesTableLayout");
            await t.Until(() => t.Field<System.Collections.Generic.List<DataModels.Location>>(table, "_listAllLocations") != null, "table built");
            var rows = t.Field<ListView>(table, "_magezijnListView");
            t.Ui(() => t.Field<Entry>(page, "scannerartikelEntry").Text = eancode);
            // The plus icon is enabled only once the article's locations are in, which marks the
            // lookup as finished.
            await t.Until(() => rows.ItemsSource != null && t.Field<Image>(table, "_plusImage").IsEnabled, "locations of the article");
            return (t, page, table, rows);
        }

        /// <summary>Adds a location of Winkel Centrum through the plus icon's popup.</summary>
        static void AddLocation(TestApp t, Page page, Views.Scannen.MagazijnLocatie.MagazijnLocatiesTableLayout table, string code)
        {
            // The dropdown is found by the code it offers, not by a name, and setting its value
            // before Bevestigen picks that location.
            t.Tap(t.Field<Image>(table, "_plusImage"));
            t.Ui(() => t.Find<CustomControls.DropDown.ScDropDown>(page, d => d.Items.Contains(code)).SelectedValue = code);
            t.Ui(() => t.Button(page, "Bevestigen").SendClicked());
        }

        [Fact]
        public async Task MagazijnLocatiesSendsTheChangesKeptOfflineWhenTheHomePageAppears()
        {
            // Tulp's Noord location C-01 is trashed and B-01 is added, giving 2 queued updates;
            // sent while offline they leave the cache lists and go out when the page returns to
            // the root, leaving A-01 and B-01 at W01 on the server.
            var (t, page, table, rows) = await OpenMagazijnLocaties(Tulp);
            await using var _ = t;
            var noord = t.Ui(() => rows.ItemsSource.Cast<DataModels.StockLocation>().Single(s => s.BranchName == "Winkel Noord"));
            Assert.Equal("C-01", noord.Location.Code);
            t.Ui(() => rows.SelectedItem = noord);
            t.Tap(t.Field<Image>(table, "_trashImage"));
            AddLocation(t, page, table, "B-01");
            var send = t.Field<Button>(table, "_communicerenButton");
            await t.Until(() => send.Text == "Communiceren (2 Update)" && send.IsEnabled, "changes queued");

            t.Reachable(false);
            t.Ui(() => send.SendClicked());
            // Both cache lists reaching zero while the server is unreachable shows the changes
            // were moved out of them and kept for the later sync.
            await t.Until(() => Helpers.CacheService.ToDeleteStockLocations.Count + Helpers.CacheService.ToUpdateStockLocations.Count == 0, "changes kept for the sync");
            t.Reachable(true);
            await t.Ui(() => page.Navigation.PopToRootAsync(false));
            // Returning to the root starts the sync, whose toast reports 0 order lines and the 2
            // kept stock locations.
            await t.UntilToast("Synchroniseren van 0 orderLines en 2 StockLocations");
            await t.UntilToast("Synchroniseren van lokaal opgeslagen data is gelukt.");
            Assert.Equal(new[] { "W01/A-01", "W01/B-01" }, t.Retail.StockLocations.Select(s => s.Shop + "/" + s.Location).OrderBy(s => s));
            // The local repository is empty once the sync succeeded, so nothing is left to send
            // again.
            Assert.Empty(new Data.GenericRepository<DataModels.StockLocation>().GetAll());

            // Opened while the server cannot be reached, the page says why.
            t.Reachable(false);
            // The page is opened again from the home page's Scannen row while the server cannot be
            // reached, and the toast names the endpoint that failed.
            var home = await t.UntilPage<Views.HomePage>();
            t.Select(home.listView, r => ((ViewModels.HomePageListRow)r).description, "Scannen");
            await t.OpenScanRow<Views.Scannen.MagazijnLocatie.MagazijnLocatiesPage>("Magazijn locaties");
            await t.UntilToast("127.0.0.1:9");
        }

        [Fact]
        public async Task MagazijnLocatiesSendsNothingForANewRowTrashedBeforeSending()
        {
            // Roos has no locations yet.
            var (t, page, table, rows) = await OpenMagazijnLocaties("8711111000028");
            await using var _ = t;
            // B-01 is added and trashed before any send, which leaves nothing queued and the send
            // button disabled.
            AddLocation(t, page, table, "B-01");
            await t.Until(() => rows.ItemsSource.Cast<object>().Count() == 1, "new row listed");
            t.Ui(() => rows.SelectedItem = rows.ItemsSource.Cast<object>().Single());
            t.Tap(t.Field<Image>(table, "_trashImage"));
            var send = t.Field<Button>(table, "_communicerenButton");
            Assert.False(t.Ui(() => send.IsEnabled));

            // With its only row gone, a location is still added for the scanned article.
            AddLocation(t, page, table, "A-02");
            await t.Until(() => send.Text == "Communiceren (1 Update)" && send.IsEnabled, "new row queued");
            t.Ui(() => send.SendClicked());
            await t.Until(() => Helpers.CacheService.ToUpdateStockLocations.Count == 0, "sent");
            // Only A-02 reaches the server for article A1002, so the trashed B-01 was never sent.
            Assert.Equal("W01/A-02", t.Retail.StockLocations.Where(s => s.Article == "A1002").Select(s => s.Shop + "/" + s.Location).Single());
        }
    }
}
