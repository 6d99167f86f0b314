// Stand-in for the Android head's platform services of the app (registered with DependencyService
// as the Android project does) and for the device behind them: storage, network state, the
// installed version, the sign-in, the hardware scanner and the camera permission. Settings come
// from the environment (README).
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using GaltaTia.Interfaces;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using SQLite;
using Xamarin.Forms;

namespace GaltaTia.Host
{
    public class HostSettings
    {
        /// <summary>GALTATIA_ACCOUNT: the account that signs in.</summary>
        public string Account { get; set; } = Environment.GetEnvironmentVariable("GALTATIA_ACCOUNT") ?? "anna.smit@galtatia.example";

        /// <summary>GALTATIA_DATA: the folder of the local database.</summary>
        public string DataFolder { get; set; } = Environment.GetEnvironmentVariable("GALTATIA_DATA") ?? "data";

        /// <summary>GALTATIA_APP_VERSION: the installed app version.</summary>
        public string AppVersion { get; set; } = Environment.GetEnvironmentVariable("GALTATIA_APP_VERSION") ?? "1.0.0";

        /// <summary>GALTATIA_OFFLINE=1: no network.</summary>
        public bool Offline { get; set; } = Environment.GetEnvironmentVariable("GALTATIA_OFFLINE") is "1" or "true";
    }

    public class Database : IDatabase
    {
        readonly SQLiteConnection connection;

        public Database(string folder)
        {
            Directory.CreateDirectory(folder);
            connection = new SQLiteConnection(Path.Combine(folder, "galtatia.db3"));
        }

        public SQLiteConnection GetConnection() => connection;
    }

    public class ConnectionManager : IConnectionManager
    {
        public bool Online { get; set; }

        public bool IsConnected() => Online;
    }

    public class VersionManager : IVersionManager
    {
        readonly string version;

        public VersionManager(string version)
        {
            this.version = version;
        }

        public string GetAppVersion() => version;
    }

    /// <summary>
    /// The sign-in (Azure AD is a sign-in service and is not rebuilt): the configured account is
    /// signed in. ADAL has no public constructor for its result, so it is built by reflection.
    /// </summary>
    public class AuthenticationManager : IAuthenticationManager
    {
        readonly string account;

        public AuthenticationManager(string account)
        {
            this.account = account;
        }

        public Task<AuthenticationResult> Authenticate(string authority, string resource, string clientId, string returnUri)
        {
            var userInfo = new UserInfo();
            typeof(UserInfo).GetProperty(nameof(UserInfo.DisplayableId)).SetValue(userInfo, account);
            var result = (AuthenticationResult)RuntimeHelpers.GetUninitializedObject(typeof(AuthenticationResult));
            typeof(AuthenticationResult).GetProperty(nameof(AuthenticationResult.UserInfo)).SetValue(result, userInfo);
            return Task.FromResult(result);
        }
    }

    /// <summary>
    /// The hardware barcode scanner, which types its code into the clipboard: each code raises
    /// OnChanged on the UI thread once the clipboard is watched (InitClipboard).
    /// </summary>
    public class HardwareScanner : IClipboardManager
    {
        string value;
        bool watching;

        public event EventHandler OnChanged;

        public string GetClipboard() => value;

        public void InitClipboard() => watching = true;

        public void ClipboardChanged(string changedValue)
        {
            value = changedValue;
            if (watching)
            {
                Device.BeginInvokeOnMainThread(() => OnChanged?.Invoke(this, new ClipboardChangedEvent(changedValue)));
            }
        }
    }

    public class PermissionManager : IPermissionManager
    {
        public bool RequestCameraPermission() => true;
    }

    /// <summary>The app's platform services, registered with DependencyService.</summary>
    public class AppServices
    {
        public ConnectionManager Connection { get; } = new ConnectionManager();
        public HardwareScanner Scanner { get; } = new HardwareScanner();

        public AppServices(HostSettings settings)
        {
            Connection.Online = !settings.Offline;
            DependencyService.RegisterSingleton<IDatabase>(new Database(settings.DataFolder));
            DependencyService.RegisterSingleton<IConnectionManager>(Connection);
            DependencyService.RegisterSingleton<IVersionManager>(new VersionManager(settings.AppVersion));
            DependencyService.RegisterSingleton<IAuthenticationManager>(new AuthenticationManager(settings.Account));
            DependencyService.RegisterSingleton<IClipboardManager>(Scanner);
            DependencyService.RegisterSingleton<IPermissionManager>(new PermissionManager());
        }
    }
}
