using System.Linq;
using System.Threading.Tasks;
using GaltaTia.Views.Scannen;
using Xamarin.Forms;
using Xunit;

namespace GaltaTia.Tests
{
    public class ScanJobTests
    {
        const string Tulp = "8711111000011";

        [Fact]
        public async Task VoorraadLooksUpAHardwareScanAndSendsTheCorrectedStock()
        {
            var (t, page) = await TestApp.OpenScanPage<VoorraadPage>("Voorraad");
            await using var _ = t;
            var stock = t.Field<Entry>(page, "aantalopvoorraadEntry");

            t.Services.Scanner.ClipboardChanged(Tulp);
            await t.Until(() => stock.Text == "12" && stock.IsEnabled, "stock of the scanned article");
            Assert.Equal(("5", "30", "Actief", "0"), t.Ui(() => (t.Field<Entry>(page, "minvoorraadEntry").Text, t.Field<Entry>(page, "maxvoorraadEntry").Text,
                t.Field<Entry>(page, "statusEntry").Text, t.Field<Entry>(page, "inbestellingEntry").Text)));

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
        }
    }
}
