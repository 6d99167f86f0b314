/*
 * Runs the picking flow. OpenScanPage chooses the warehouse, both customer orders and a pick
 * location, which the server then locks. It returns once the scan page is subscribed to scans.
 * Scans are fed by changing the scanner's clipboard, and each pick is sent to the server. A pick
 * sent while the server is unreachable is sent again from the summary, or saved locally and sent
 * when the home page appears. The last test unlocks the chosen location from its row on the
 * location page.
 */
using System.Linq;
using System.Threading.Tasks;
using GaltaTia.CustomControls.CheckBox;
using GaltaTia.CustomControls.GenericRadioButton;
using GaltaTia.CustomControls.RadioButton;
using GaltaTia.DataModels;
using GaltaTia.Views.Scannen;
using GaltaTia.Views.Scannen.ArtikelRapen;
using Xamarin.Forms;
using Xunit;

namespace GaltaTia.Tests
{
    public class PickingTests
    {
        /// <summary>Chooses Winkel Centrum, both orders and location A-01, and ends on the scan page.</summary>
        static async Task<TestApp> OpenScanPage()
        {
            var (t, page) = await TestApp.OpenScanPage<ArtikelRapenPage>("Artikelen rapen");
            var shops = t.Field<ScRadioButton>(page, "_radioBtnListView");
            // Polls until the warehouse list has items; its one row shows Winkel Centrum with 2
            // orders.
            await t.Until(() => ((ListView)shops).ItemsSource != null, "warehouses with their order counts");
            var row = t.Ui(() => ((ListView)shops).ItemsSource.Cast<ScRadioButtonModel>().Single());
            Assert.Equal(("Winkel Centrum", "2"), (row.Magazijn.Description, row.Orders));
            // Row 0 is tapped through the control's own handler, which checks it.
            t.Ui(() => shops.NotifyRowTapped(0, null));
            Assert.True(row.IsChecked);
            t.Ui(() => t.Button(page, "Volgende").SendClicked());

            var orders = await t.UntilPage<ArtikelRapenListOrders>();
            // The page's dictionary maps each order to its checkbox; the wait ends once both
            // orders are listed.
            await t.Until(() => t.Field<System.Collections.Generic.Dictionary<CustomerOrder, ScCheckBox>>(orders, "_orderCheckBoxDic").Count == 2, "orders listed");
            foreach (var checkbox in t.Field<System.Collections.Generic.Dictionary<CustomerOrder, ScCheckBox>>(orders, "_orderCheckBoxDic").Values)
            {
                // Each checkbox is ticked by tapping its parent view.
                t.Tap((View)t.Ui(() => checkbox.Parent));
            }
            t.Ui(() => t.Button(orders, "Volgende").SendClicked());

            // The location page is matched by its type's name.
            await t.Until(() => t.Top.GetType().Name == "MagazijnLocatieSelectiePage", "location choice");
            var locations = t.Top;
            GenericRadioButton list = null;
            // list is assigned inside the polled lambda, so it holds the control once its items
            // are set.
            await t.Until(() => ((ListView)(list = t.Field<GenericRadioButton>(locations, "_radioBtnListView"))).ItemsSource != null, "locations listed");
            var rows = t.Ui(() => ((ListView)list).ItemsSource.Cast<GenericRadioButtonModel>().ToList());
            Assert.Equal(new[] { "A-01:Pickbaar", "A-02:Pickbaar" }, rows.Select(r => r.Object + ":" + r.Text).OrderBy(s => s));
            // A-01 is chosen by its index among the listed rows.
            t.Ui(() => list.NotifyRowTapped(rows.FindIndex(r => r.Object == "A-01"), null));
            t.Ui(() => t.Button(locations, "Volgende").SendClicked());

            var scan = await t.UntilPage<ArtikelRapenScanPage>();
            await t.Until(() => t.Field<bool>(scan, "onScanChangeSubscribed") && t.Field<Button>(scan, "_bevestigenButton") != null, "articles to pick shown");
            // Moving on to the scan page locked A-01 of shop W01 on the server.
            Assert.Contains("W01/A-01", t.Retail.Locks);
            return t;
        }

        [Fact]
        public async Task ArtikelenRapenPicksTheScannedArticlesOfTheChosenOrdersAtALockedLocation()
        {
            await using var t = await OpenScanPage();
            t.Services.Scanner.ClipboardChanged("8711111000011");
            // The tulp is on the chosen orders, and its pick is stored as one delivered.
            await t.UntilToast("Correct, neem product mee");
            await t.Until(() => t.Retail.CustomerOrders.SelectMany(o => o.Lines).Sum(l => l.Delivered) == 1, "picked quantity stored");
            t.Services.Scanner.ClipboardChanged("8711111000028");
            // Roos is not on the orders and needs no picking.
            await t.UntilToast("Hoeft niet geraapt worden");

            // A pick that could not be sent is sent from the summary, step 4.
            var summary = await SummaryOfAnUnsentPick(t);
            t.Reachable(true);
            t.Ui(() => t.Button(summary, "Bevestigen").SendClicked());
            await t.UntilToast("Geraapte bestellingen zijn verwerkt.");
            await t.UntilPage<Views.HomePage>();
            // The tulp picked online and the one sent from the summary make two delivered.
            Assert.Equal(2, t.Retail.CustomerOrders.SelectMany(o => o.Lines).Sum(l => l.Delivered));
        }

        /// <summary>
        /// With the server unreachable, picks a tulip, then presses the scan page's "Bevestigen"
        /// and waits for the summary, step 4.
        /// </summary>
        static async Task<ArtikelRapenSamenvatten> SummaryOfAnUnsentPick(TestApp t)
        {
            var page = t.Top;
            t.Reachable(false);
            t.Services.Scanner.ClipboardChanged("8711111000011");
            // The failed send is reported in a toast.
            await t.UntilToast("Het is niet gelukt om de gescande producten te versturen naar de server.");
            t.Ui(() => t.Button(page, "Bevestigen").SendClicked());
            return await t.UntilPage<ArtikelRapenSamenvatten>();
        }
    
        [Fact]
        public async Task PickedLinesSavedLocallyAreSentWhenTheHomePageAppears()
        {
            await using var t = await OpenScanPage();
            var summary = await SummaryOfAnUnsentPick(t);
            // Confirming while the server is still unreachable fails and offers a local save.
            t.Ui(() => t.Button(summary, "Bevestigen").SendClicked());
            var saveLocal = t.Button(summary, "Lokaal opslaan om later te synchroniseren");
            await t.Until(() => saveLocal.IsVisible, "send failed, saving offered");

            t.Reachable(true);
            t.TapTwice(saveLocal);
            await t.UntilPage<Views.HomePage>();
            // On the home page the kept data is synchronised: 2 order lines and no stock
            // locations.
            await t.UntilToast("Synchroniseren van 2 orderLines en 0 StockLocations");
            await t.UntilToast("Synchroniseren van lokaal opgeslagen data is gelukt.");
            // Only the one tulip picked offline is delivered in this test.
            Assert.Equal(1, t.Retail.CustomerOrders.SelectMany(o => o.Lines).Sum(l => l.Delivered));
        }
    
        [Fact]
        public async Task ALocationLockedForPickingIsUnlockedFromItsRow()
        {
            await using var t = await OpenScanPage();
            // Going back from the scan page shows the location list, where A-01 is listed as
            // locked.
            await t.Ui(() => t.Top.Navigation.PopAsync(false));
            await t.Until(() => t.Top.GetType().Name == "MagazijnLocatieSelectiePage", "back on the location choice");
            var locations = t.Top;
            GenericRadioButton list = null;
            await t.Until(() => ((ListView)(list = t.Field<GenericRadioButton>(locations, "_radioBtnListView"))).ItemsSource?.Cast<GenericRadioButtonModel>().Any(r => r.Text == "locked") == true, "locked location listed");
            int row = t.Ui(() => ((ListView)list).ItemsSource.Cast<GenericRadioButtonModel>().ToList().FindIndex(r => r.Object == "A-01"));

            // The unlock button is found in the row's templated cell.
            var unlock = t.Ui(() => ((GenericRadioButtonCell)list.TemplatedItems[row]).FindByName<Button>("unlockButton"));
            // An unlock the server cannot take says why and keeps the lock.
            t.Reachable(false);
            t.Ui(() => unlock.SendClicked());
            await t.UntilToast("127.0.0.1:9");
            // The failure ends the list's refresh, and the lock stays on the server.
            Assert.False(t.Ui(() => ((ListView)list).IsRefreshing));
            Assert.NotEmpty(t.Retail.Locks);
            t.Reachable(true);
            t.Ui(() => unlock.SendClicked());
            await t.UntilToast("Locatie is unlocked");
            Assert.Empty(t.Retail.Locks);

            // No row is chosen after the unlock, so "Volgende" locks nothing.
            t.Ui(() => t.Button(locations, "Volgende").SendClicked());
            // No row is checked, so the lock fails with this toast and the page stays on top.
            await t.UntilToast("Kon locatie niet niet reserveren voor rapen");
            Assert.Empty(t.Retail.Locks);
            Assert.Same(locations, t.Top);
        }
    }
}
