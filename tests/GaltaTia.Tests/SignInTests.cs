/*
 * Runs the sign-in flow end to end through TestApp. Each test starts a fresh app and server, waits
 * on the UI thread with Until until the expected state appears, then checks both the UI and the
 * stored user. Home finds the HomePage as the root of a NavigationPage main page, and Rows reads
 * the descriptions of its list rows. Offline, unknown-account and version cases are set up before
 * the app starts, through Start's settings and retail callbacks.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GaltaTia.ViewModels;
using GaltaTia.Views;
using GaltaTia.Views.Settings;
using Xamarin.Forms;
using Xunit;

namespace GaltaTia.Tests
{
    public class SignInTests
    {
        /// <summary>
        /// Works only while MainPage is a NavigationPage whose root is a HomePage; otherwise the
        /// casts throw.
        /// </summary>
        static HomePage Home(TestApp t) => t.Ui(() => (HomePage)((NavigationPage)t.App.MainPage).RootPage);

        /// <summary>
        /// The rows come back in list order, so assertions on them check the order as well as the
        /// content.
        /// </summary>
        static string[] Rows(TestApp t) => t.Ui(() => Home(t).listView.ItemsSource.Cast<HomePageListRow>().Select(r => r.description).ToArray());

        [Fact]
        public async Task NewUserWithTwoShopsChoosesTheDefaultShopThenSeesTheRowsOfBothRoles()
        {
            await using var t = await TestApp.Start();
            var home = Home(t);
            var picker = t.Find<Picker>(home);
            // Visibility is read from the picker's parent layout rather than from the picker
            // itself.
            await t.Until(() => picker.ItemsSource != null && ((Layout)picker.Parent).IsVisible, "shop choice");
            Assert.False(t.Ui(() => home.listView.IsVisible));
            Assert.Equal(new[] { "Winkel Centrum", "Winkel Noord" }, t.Ui(() => picker.ItemsSource.Cast<string>().ToArray()));

            // Index 1 picks the second name, which the assertions below expect to be stored as
            // code W02 and kept as the name Winkel Noord.
            t.Ui(() => picker.SelectedIndex = 1);
            t.Ui(() => t.Button(home, "Selecteer winkel").SendClicked());

            await t.Until(() => home.listView.IsVisible, "home list");
            Assert.Equal(new[] { "Scannen", "Statistiek", "Instellingen" }, Rows(t));
            // The stored user keeps the shop code, while App keeps the shop's display name.
            Assert.Equal("W02", t.App.databaseService.GetUser().DefaultShop);
            Assert.Equal("JDEVRIES", t.App.databaseService.GetUser().APIUsername);
            Assert.Equal("Winkel Noord", t.App.defaultShop);

            // The settings page appears on top and shows the stored default shop.
            t.Ui(() => home.listView.SelectedItem = home.listView.ItemsSource.Cast<HomePageListRow>().Last());
            // Selecting the last row, Instellingen, pushes SettingsPage, and UntilPage waits until
            // it is on top of the navigation stack.
            var settings = await t.UntilPage<SettingsPage>();
            var settingsPicker = t.Find<Picker>(settings);
            await t.Until(() => (string)settingsPicker.SelectedItem == "Winkel Noord", "default shop in settings");

            // A second start with the same data goes straight to the list.
            await using var again = await TestApp.Start(settings: s => s.DataFolder = t.Settings.DataFolder);
            // Reusing the first run's DataFolder lets the second app read the user stored there.
            // Both servers can run together because each one binds a free port of its own.
            await again.Until(() => Home(again).listView.IsVisible, "home list on the second start");
            // The choice counts as shown only when both the picker and its parent are visible, so
            // this passes if either one is hidden.
            Assert.False(again.Ui(() => again.Find<Picker>(Home(again)).IsVisible && ((Layout)again.Find<Picker>(Home(again)).Parent).IsVisible));
        }

        [Fact]
        public async Task UserWithoutRolesSeesOnlyInstellingen()
        {
            await using var t = await TestApp.Start("piet.bakker@galtatia.example");
            await t.Until(() => Home(t).listView.IsVisible, "home list");
            Assert.Equal(new[] { "Instellingen" }, Rows(t));
            Assert.Equal("W01", t.App.databaseService.GetUser().DefaultShop);
        }

        /// <summary>
        /// Each case makes sign-in fail a different way: an account the server does not know, or
        /// the Offline setting.
        /// </summary>
        [Theory]
        [InlineData("onbekend@galtatia.example", false, "U staat niet bij bridedex geregistreerd.")]
        [InlineData("jan.devries@galtatia.example", true, "U bent niet verbonden met het internet")]
        public async Task FailedSignInShowsTheReasonAndTheRetryButton(string account, bool offline, string message)
        {
            await using var t = await TestApp.Start(account, s => s.Offline = offline);
            // UntilDialog matches by substring, so the text only has to appear somewhere in one of
            // the recorded dialogs.
            await t.UntilDialog("Error: " + message);
            var retry = t.Button(Home(t), "Opnieuw proberen");
            await t.Until(() => retry.IsVisible, "retry button");
            Assert.False(t.Ui(() => Home(t).listView.IsVisible));
            Assert.Null(t.App.databaseService.GetUser());

            // Retrying once the cause is gone signs in.
            t.Services.Connection.Online = true;
            // The added user matches the unknown account, so the first case can then sign in. In
            // the offline case, going online is all that changes.
            t.Retail.Users.Add(new RetailApi.SeedUser { Identifier = "onbekend", Name = "ONBEKEND", Shops = { "W01" } });
            t.Ui(() => retry.SendClicked());
            // Since && binds tighter than ||, either the list shows or both the list and the shop
            // picker have items.
            await t.Until(() => Home(t).listView.IsVisible || Home(t).listView.ItemsSource != null && t.Find<Picker>(Home(t)).ItemsSource != null, "signed in after retry");
        }

        [Fact]
        public async Task NewerVersionOnTheServerShowsTheUpdatePromptInsteadOfSigningIn()
        {
            // The server's 1.2.0 is newer than the app's 1.1.9.
            await using var app = await TestApp.Start(settings: s => s.AppVersion = "1.1.9", retail: r => r.AppVersion = "1.2.0");
            var update = app.Button(Home(app), "Update App");
            await app.Until(() => ((Layout)update.Parent).IsVisible, "update prompt");
            Assert.False(app.Ui(() => Home(app).listView.IsVisible));
            Assert.Null(app.App.databaseService.GetUser());

            app.Ui(() => update.SendClicked());
            // Only the host of an opened address is compared.
            await app.Until(() => app.Device.Services.OpenedUris.Any(u => u.Host == "updates.example"), "update address opened");
        }

        [Fact]
        public async Task TheLoadingImageSpinsUntilItIsHidden()
        {
            await using var t = await TestApp.Start("anna.smit@galtatia.example");
            await t.Until(() => Home(t).listView.IsVisible, "home list");
            var image = t.Field<Image>(Home(t), "loadingimage");
            int turns = 0;
            // A turn is counted each time Rotation reaches 360, so three counts show that the spin
            // repeats.
            image.PropertyChanged += (s, e) => { if (e.PropertyName == nameof(Image.Rotation) && image.Rotation == 360) turns++; };
            t.Ui(() => t.App.loadingService.EnableDisableButtonsEntries(true, image, new List<Button>(), new List<Entry>()));
            t.Ui(() => t.App.loadingService.ShowLoading(image));
            await t.Until(() => turns >= 3, "three turns");

            // Passing false must also stop the RotateTo animation, which the next line checks.
            t.Ui(() => t.App.loadingService.EnableDisableButtonsEntries(false, image, new List<Button>(), new List<Entry>()));
            Assert.False(t.Ui(() => image.AnimationIsRunning("RotateTo")));
        }
    }
}
