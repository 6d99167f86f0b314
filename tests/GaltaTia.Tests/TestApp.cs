using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GaltaTia.Host;
using GaltaTia.RetailApi;
using GaltaTia.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Xamarin.Forms;
using Xunit;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace GaltaTia.Tests
{
    /// <summary>
    /// One run of the app as Program starts it: a fresh data folder, the retail stand-in in-process
    /// on a free loopback port, the platform stand-in of stubs/Host.
    /// </summary>
    public sealed class TestApp : IAsyncDisposable
    {
        static readonly DevicePlatform device;

        static TestApp()
        {
            device = new DevicePlatform();
        }

        public DevicePlatform Device => device;
        public WebApplication Server { get; private set; }
        public RetailState Retail => Server.Services.GetRequiredService<RetailState>();
        public HostSettings Settings { get; } = new HostSettings { DataFolder = Path.Combine(Path.GetTempPath(), "galtatia-" + Guid.NewGuid().ToString("N")) };
        public App App { get; private set; }
        int crashes, toasts;
        string address;
        public AppServices Services { get; private set; }

        /// <summary>The app's DatabaseService on a new database file, without the app.</summary>
        public static DatabaseService NewDatabase()
        {
            new AppServices(new TestApp().Settings);
            return new DatabaseService();
        }

        public static async Task<TestApp> StartServer()
        {
            var test = new TestApp { crashes = device.Ui.Crashes.Count, toasts = Plugin.Toast.CrossToastPopUp.Current.Messages.Count };
            test.Server = RetailServer.Build("http://127.0.0.1:0");
            await test.Server.StartAsync();
            test.address = test.Server.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First() + "/";
            test.Reachable(true);
            // A new run of the app starts with empty in-memory queues.
            Helpers.CacheService.ToUpdateStockLocations.Clear();
            Helpers.CacheService.ToDeleteStockLocations.Clear();
            while (device.AlertAnswers.TryDequeue(out _)) { }
            while (device.Dialogs.TryDequeue(out _)) { }
            return test;
        }

        /// <summary>Starts the server and the app with the given account.</summary>
        public static async Task<TestApp> Start(string account = "jan.devries@galtatia.example", Action<HostSettings> settings = null, Action<RetailState> retail = null)
        {
            var test = await StartServer();
            retail?.Invoke(test.Retail);
            test.Settings.Account = account;
            settings?.Invoke(test.Settings);
            test.App = Program.Start(device, test.Settings, out var services);
            test.Services = services;
            return test;
        }

        /// <summary>Points the app at the retail stand-in, or at a closed port on this machine.</summary>
        public void Reachable(bool reachable) => DallatoApiService.BaseAddress = reachable ? address : "http://127.0.0.1:9/";

        public T Ui<T>(Func<T> func) => device.Ui.Invoke(func);

        public void Ui(Action action) => device.Ui.Invoke(action);

        public Page Top => Ui(() => App.MainPage.Navigation.NavigationStack.Last());

        /// <summary>Waits until the condition, checked on the UI thread, holds.</summary>
        public async Task Until(Func<bool> condition, string what, int seconds = 15)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!Ui(condition))
            {
                if (DateTime.UtcNow > end) throw new TimeoutException("Not reached: " + what);
                await Task.Delay(20);
            }
        }

        public Task UntilDialog(string text) => Until(() => device.Dialogs.Any(d => d.Contains(text)), "dialog " + text);

        public Task UntilToast(string text) => Until(() => Plugin.Toast.CrossToastPopUp.Current.Messages.Skip(toasts).Any(m => m.Contains(text)), "toast " + text);

        /// <summary>The first element below root of type T that fits.</summary>
        public T Find<T>(Element root, Func<T, bool> fits = null) where T : Element => Ui(() => Descendants(root).OfType<T>().FirstOrDefault(e => fits == null || fits(e)));

        public Button Button(Element root, string text) => Find<Button>(root, b => b.Text == text);

        static System.Collections.Generic.IEnumerable<Element> Descendants(Element element)
        {
            foreach (Element child in ((IElementController)element).LogicalChildren)
            {
                yield return child;
                foreach (Element below in Descendants(child)) yield return below;
            }
        }

        /// <summary>A control a page keeps in a field of its own.</summary>
        public T Field<T>(object owner, string name)
        {
            var type = owner.GetType();
            System.Reflection.FieldInfo field = null;
            while (field == null && type != null)
            {
                field = type.GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                type = type.BaseType;
            }
            return Ui(() => (T)field.GetValue(owner));
        }

        /// <summary>Selects the row of a list whose text (read by the given member) is text.</summary>
        public void Select(ListView list, Func<object, string> text, string value) =>
            Ui(() => list.SelectedItem = list.ItemsSource.Cast<object>().First(r => text(r) == value));

        /// <summary>Taps the icon of a list row's cell.</summary>
        public void TapIcon(ListView list, int row) => Ui(() =>
        {
            var cell = (ViewCell)list.TemplatedItems[row];
            Tap(Descendants(cell.View).OfType<Image>().First(i => i.GestureRecognizers.Count > 0));
        });

        /// <summary>A quick double tap: the second tap comes before the work the first one queued.</summary>
        public void TapTwice(Button button) => Ui(() =>
        {
            button.SendClicked();
            button.SendClicked();
        });

        /// <summary>Taps a view that reacts to a tap.</summary>
        public void Tap(View view) => Ui(() => ((TapGestureRecognizer)view.GestureRecognizers[0]).SendTapped(view));

        /// <summary>Types text into an entry and leaves it.</summary>
        public void Type(Entry entry, string text) => Ui(() =>
        {
            entry.Focus();
            entry.Text = text;
            entry.Unfocus();
        });

        /// <summary>Signs in (one shop, both roles), opens Scannen and then the row.</summary>
        public static async Task<(TestApp, T)> OpenScanPage<T>(string row, Action<RetailState> retail = null) where T : Page
        {
            var t = await Start("anna.smit@galtatia.example", retail: retail);
            var home = t.Ui(() => (Views.HomePage)((NavigationPage)t.App.MainPage).RootPage);
            await t.Until(() => home.listView.IsVisible, "home list");
            t.Select(home.listView, r => ((ViewModels.HomePageListRow)r).description, "Scannen");
            return (t, await t.OpenScanRow<T>(row));
        }

        /// <summary>Selects a row of the scan menu, which is on top, and waits for its page.</summary>
        public async Task<T> OpenScanRow<T>(string row) where T : Page
        {
            var scannen = await UntilPage<Views.Scannen.ScannenNavigationPage>();
            Select(Field<ListView>(scannen, "listView"), r => ((ViewModels.ScannerListRow)r).text, row);
            return await UntilPage<T>();
        }

        /// <summary>Waits until a page of type T is on top of the navigation stack.</summary>
        public async Task<T> UntilPage<T>() where T : Page
        {
            await Until(() => App.MainPage.Navigation.NavigationStack.Last() is T, "page " + typeof(T).Name);
            return (T)Top;
        }

        /// <summary>A connected network that counts the app's checks: one per load.</summary>
        public class CountingConnection : Interfaces.IConnectionManager
        {
            public int Checks;

            public bool IsConnected()
            {
                Interlocked.Increment(ref Checks);
                return true;
            }
        }

        public async ValueTask DisposeAsync()
        {
            Assert.Empty(device.Ui.Crashes.Skip(crashes));
            await Server.StopAsync();
            await Server.DisposeAsync();
        }
    }
}
