using Xamarin.Forms;
using GaltaTia.Interfaces;
using GaltaTia.Services;
using GaltaTia.Views;
using System.Threading.Tasks;
using System;

namespace GaltaTia
{
    public class App : Application
    {
        public static string clientId = "00000000-0000-0000-0000-000000000000"; //this is the AppId assigned to the app when it was registered with Azure AD.
        public static string authority = "https://login.windows.net/common";
        public const string graphResourceUri = "https://graph.windows.net";
        public static string returnUri = "http://galtatia.example/login";

        public string defaultShop;

        public DallatoApiService dallatoApiService;
        public DatabaseService databaseService;
        public UtilityService utilityService;
        public LoadingService loadingService;
        public ViewService viewService;
        public ClipboardService ClipboardService;

        HomePage homepage;

        public static new App Current => (App)Application.Current;

        public App()
        {
            dallatoApiService = new DallatoApiService();
            databaseService = new DatabaseService();
            utilityService = new UtilityService();
            loadingService = new LoadingService();
            viewService = new ViewService();

            homepage = new HomePage();

            MainPage = new NavigationPage(homepage);

            ClipboardService = new ClipboardService();
        }

        protected override void OnStart()
        {
        }

        protected override void OnSleep()
        {
        }

        protected override void OnResume()
        {
            // Handle when your app resumes
            if (homepage != null && homepage.listView != null && homepage.listView.IsVisible)
            {
                // Runs off the UI thread, so ShowUpdateLayout and the list refresh are called from
                // a background thread.
                Task.Run(async () =>
                {
                    // first check the app version
                    if (!(await IsAppCurrentVersion()))
                    {
                        homepage.ShowUpdateLayout();
                    }

                    // clean up the sqlite database table statistiek
                    databaseService.CleanUpStatistiek();

                    // refresh the roles of the user just in case they got new roles
                    if (databaseService.GetUser() != null)
                    {
                        // Not awaited: RefreshRoles is async void and returns at its first await,
                        // so this task can finish before the roles are stored.
                        RefreshRoles();
                    }
                });
            }
        }

        /// <summary>
        /// Check if the current app version is equal or lower than the version available online
        /// </summary>
        /// <returns></returns>
        public async Task<bool> IsAppCurrentVersion()
        {
            bool isAppCurrentVersion = true;

            // Offline counts as current, so the update layout is never shown without a connection.
            if (DependencyService.Get<IConnectionManager>().IsConnected())
            {
                string onlineAppVersion = await dallatoApiService.GetAppVersion();

                if (string.IsNullOrEmpty(onlineAppVersion))
                {
                    // fail silently when there is no online app version
                    return true;
                }

                // new Version throws on a malformed online string, so the caller gets an exception
                // rather than a false.
                var onlineVersion = new Version(onlineAppVersion);

                var localAppVersionString = DependencyService.Get<IVersionManager>().GetAppVersion();
                var localVersion = new Version(localAppVersionString);

                // CompareTo returns only -1, 0 or 1 here, so exactly one case is hit; only an
                // older local version reports false.
                switch (localVersion.CompareTo(onlineVersion))
                {
                    case -1:
                        // The online version is newer than the local one
                        isAppCurrentVersion = false;
                        break;
                    case 0:
                        // Versions are the same
                        isAppCurrentVersion = true;
                        break;
                    case 1:
                        // The local version is newer than the online one
                        isAppCurrentVersion = true;
                        break;
                }  
            }

            return isAppCurrentVersion;
        }

        /// <summary>
        /// Update the connected db of the user and its roles
        /// </summary>
        /// <returns></returns>
        public async void RefreshRoles()
        {
            // Any failure, including a failed login call or a null stored user, is swallowed and
            // the stored roles stay unchanged.
            try
            {
                //first try it online
                if (DependencyService.Get<IConnectionManager>().IsConnected())
                {
                    var user = databaseService.GetUser();
                    var responseLogin = await this.dallatoApiService.AuthenticateWithApi(user.Username);

                    if (responseLogin != null && responseLogin.Name != null)
                    {
                        // The user is read again after the await so the latest DefaultShop and
                        // ScanPageEdited are carried into the new registration.
                        user = databaseService.GetUser();
                        // register user
                        databaseService.RegisterUser(responseLogin.Name, user.DefaultShop, user.Username, user.ScanPageEdited);

                        // register user roles
                        databaseService.RegisterUserRoles(responseLogin.Roles);

                        // Rebuilds the home list so that it reflects the newly stored roles.
                        homepage.FillHomePageList();
                    }
                }
            }
            catch
            {
            }
        }
    }
}
