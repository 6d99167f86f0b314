// Stand-in for the Android head's activity, the start: sets up the platform and the app's platform
// services, creates the app, starts it and shows its main page. From then on it prints what the
// platform shows and hands each line of standard input to the hardware scanner, or to the camera
// while the camera scanner page is open.
using System;
using System.Linq;
using Xamarin.Forms;
using ZXing.Net.Mobile.Forms;

namespace GaltaTia.Host
{
    public static class Program
    {
        /// <summary>Sets up the platform and the services and starts a new App on it.</summary>
        public static App Start(DevicePlatform device, HostSettings settings, out AppServices services)
        {
            services = new AppServices(settings);
            App app = device.Ui.Invoke(() => new App());
            device.Ui.Invoke(app.SendStart);
            device.Show(app);
            return app;
        }

        public static void Main()
        {
            var device = new DevicePlatform();
            App app = Start(device, new HostSettings(), out AppServices services);
            device.Ui.Invoke(() => PrintHomeList(app));

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string code = line.Trim();
                device.Ui.Invoke(() =>
                {
                    if (app.MainPage.Navigation.NavigationStack.LastOrDefault() is ZXingScannerPage camera)
                    {
                        camera.Scan(code);
                    }
                    else
                    {
                        services.Scanner.ClipboardChanged(code);
                    }
                });
            }
        }

        /// <summary>Prints the home list, and the shop choice, each time it is shown.</summary>
        static void PrintHomeList(App app)
        {
            var home = (Views.HomePage)((NavigationPage)app.MainPage).RootPage;
            home.listView.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(VisualElement.IsVisible) && home.listView.IsVisible)
                {
                    var rows = home.listView.ItemsSource.Cast<ViewModels.HomePageListRow>().Select(r => r.description);
                    Console.WriteLine("[home] " + string.Join(" | ", rows) + (app.defaultShop == null ? "" : "  (winkel: " + app.defaultShop + ")"));
                }
            };
            var shopChoice = (Layout)((StackLayout)home.Content).Children.OfType<StackLayout>().First(l => l.Children.OfType<Picker>().Any());
            shopChoice.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(VisualElement.IsVisible) && shopChoice.IsVisible)
                {
                    var picker = ((StackLayout)shopChoice).Children.OfType<Picker>().First();
                    Console.WriteLine("[home] Selecteer standaard winkel: " + string.Join(" | ", picker.ItemsSource.Cast<string>()));
                }
            };
        }
    }
}
