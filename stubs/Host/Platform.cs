// Stand-in for the Android platform of Xamarin.Forms (no Xamarin.Forms platform can be had here):
// the platform services, the animation ticker, the system resources, the page lifecycle on
// navigation and the alert and action-sheet dialogs. Nothing is drawn.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace GaltaTia.Host
{
    public class PlatformServices : IPlatformServices
    {
        readonly UiThread ui;

        public PlatformServices(UiThread ui)
        {
            this.ui = ui;
        }

        /// <summary>Every address the app opened (Device.OpenUri).</summary>
        public ConcurrentQueue<Uri> OpenedUris { get; } = new();

        public bool IsInvokeRequired => !ui.IsCurrent;

        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public string RuntimePlatform => Device.Android;

        public void BeginInvokeOnMainThread(Action action) => ui.Post(_ => action(), null);

        public Ticker CreateTicker() => new ImmediateTicker();

        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

        public string GetHash(string input) => GetMD5Hash(input);

        public string GetMD5Hash(string input) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input))).ToLowerInvariant();

        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
        {
            NamedSize.Micro => 10,
            NamedSize.Small => 12,
            NamedSize.Large => 22,
            NamedSize.Title => 24,
            _ => 16
        };

        public Color GetNamedColor(string name) => Color.Default;

        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => throw new NotSupportedException();

        public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException();

        public void OpenUriAction(Uri uri)
        {
            OpenedUris.Enqueue(uri);
            Console.WriteLine("[open] " + uri);
        }

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(_ => ui.Post(__ =>
            {
                if (!callback()) timer.Dispose();
            }, null), null, interval, interval);
        }

        public void QuitApplication() => Console.WriteLine("[quit]");

        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest(new Size(0, 0));
    }

    /// <summary>
    /// Finishes the running animations at once, on the UI thread, and keeps ticking while it is
    /// enabled, as a device's ticker does, so that an animation started later also ends.
    /// </summary>
    public class ImmediateTicker : Ticker
    {
        bool enabled, pending;

        protected override void EnableTimer()
        {
            enabled = true;
            if (pending) return;
            pending = true;
            Device.BeginInvokeOnMainThread(Tick);
        }

        void Tick()
        {
            pending = false;
            if (!enabled) return;
            SendFinish();
            if (enabled) EnableTimer();
        }

        protected override void DisableTimer() => enabled = false;
    }

    public class SystemResourcesProvider : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();
    }

    /// <summary>
    /// Sets up the platform and acts as it for one application: raises Appearing/Disappearing on
    /// navigation and answers the dialogs, each printed.
    /// </summary>
    public class DevicePlatform
    {
        public UiThread Ui { get; } = new UiThread();
        public PlatformServices Services { get; }

        /// <summary>Answers to the next alerts (true: accept); empty: accept.</summary>
        public ConcurrentQueue<bool> AlertAnswers { get; } = new();

        /// <summary>Answers to the next action sheets (the button pressed); empty: the first button.</summary>
        public ConcurrentQueue<string> ActionSheetAnswers { get; } = new();

        /// <summary>Every alert and action sheet shown, as "title: message".</summary>
        public ConcurrentQueue<string> Dialogs { get; } = new();

        public DevicePlatform()
        {
            Services = new PlatformServices(Ui);
            Device.PlatformServices = Services;
            DependencyService.RegisterSingleton<ISystemResourcesProvider>(new SystemResourcesProvider());

            MessagingCenter.Subscribe<Page, AlertArguments>(this, Page.AlertSignalName, (page, args) =>
            {
                Dialogs.Enqueue($"{args.Title}: {args.Message}");
                bool accept = args.Cancel == null || !AlertAnswers.TryDequeue(out bool answer) || answer;
                Console.WriteLine($"[alert] {args.Title}: {args.Message} -> {(accept ? args.Accept : args.Cancel)}");
                args.SetResult(accept);
            });
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(this, Page.ActionSheetSignalName, (page, args) =>
            {
                Dialogs.Enqueue($"{args.Title}: {string.Join("/", args.Buttons)}");
                string choice = ActionSheetAnswers.TryDequeue(out string answer) ? answer : args.Buttons.FirstOrDefault() ?? args.Cancel;
                Console.WriteLine($"[actionsheet] {args.Title} -> {choice}");
                args.SetResult(choice);
            });
        }

        /// <summary>
        /// Shows the application's main page, and from then on raises the page lifecycle on its
        /// navigation (push, pop, pop to root, modal push and pop).
        /// </summary>
        public void Show(Application app)
        {
            Ui.Invoke(() =>
            {
                app.ModalPushed += (s, e) => Switch(Below(app, e.Modal), e.Modal);
                app.ModalPopped += (s, e) => Switch(e.Modal, Top(app));
                if (app.MainPage is NavigationPage navigation)
                {
                    navigation.Pushed += (s, e) => Switch(navigation.Navigation.NavigationStack.Reverse().Skip(1).FirstOrDefault(), e.Page);
                    navigation.Popped += (s, e) => Switch(e.Page, navigation.CurrentPage);
                    navigation.PoppedToRoot += (s, e) => Switch(((PoppedToRootEventArgs)e).PoppedPages.LastOrDefault(), navigation.CurrentPage);
                }
                app.DescendantAdded += (s, e) => HookFocus(e.Element);
                HookFocus(app.MainPage);
                foreach (Element element in app.MainPage.Descendants()) HookFocus(element);
                app.MainPage.IsPlatformEnabled = true;
                if (app.MainPage is NavigationPage root) root.CurrentPage.IsPlatformEnabled = true;
                Console.WriteLine("[page] " + Top(app).GetType().Name);
                app.MainPage.SendAppearing();
            });
        }

        VisualElement focused;

        /// <summary>
        /// Focus as a device gives it: one element at a time, and only an enabled, visible one;
        /// Focused and Unfocused follow.
        /// </summary>
        void HookFocus(Element element)
        {
            if (element is not VisualElement visual) return;
            visual.FocusChangeRequested += (s, request) =>
            {
                if (request.Focus && !(visual.IsEnabled && visual.IsVisible))
                {
                    request.Result = false;
                    return;
                }
                if (request.Focus && focused != null && focused != visual)
                {
                    ((IElementController)focused).SetValueFromRenderer(VisualElement.IsFocusedPropertyKey, false);
                }
                focused = request.Focus ? visual : focused == visual ? null : focused;
                ((IElementController)visual).SetValueFromRenderer(VisualElement.IsFocusedPropertyKey, request.Focus);
                request.Result = true;
            };
        }

        static Page Top(Application app) =>
            app.MainPage.Navigation.ModalStack.LastOrDefault() ?? (app.MainPage as NavigationPage)?.CurrentPage ?? app.MainPage;

        static Page Below(Application app, Page modal)
        {
            var modals = app.MainPage.Navigation.ModalStack.Where(p => p != modal).ToList();
            return modals.LastOrDefault() ?? (app.MainPage as NavigationPage)?.CurrentPage ?? app.MainPage;
        }

        /// <summary>
        /// As on the device, the pages change their state once the navigation has been drawn: after
        /// the work already queued on the UI thread.
        /// </summary>
        void Switch(Page from, Page to) => Ui.Post(_ => Show(from, to), null);

        static void Show(Page from, Page to)
        {
            from?.SendDisappearing();
            if (to != null)
            {
                Console.WriteLine("[page] " + (string.IsNullOrEmpty(to.Title) ? to.GetType().Name : to.Title));
                to.IsPlatformEnabled = true;
                to.SendAppearing();
            }
        }
    }
}
