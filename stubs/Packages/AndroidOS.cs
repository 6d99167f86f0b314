// Stand-in for the Android.OS binding (Android's own API, not available off the device): the
// device's Android release. It is a device value, so it comes from the setting
// GALTATIA_ANDROID_RELEASE (default "9").
namespace Android.OS
{
    public static class Build
    {
        public static class VERSION
        {
            public static string Release { get; set; } =
                System.Environment.GetEnvironmentVariable("GALTATIA_ANDROID_RELEASE") ?? "9";
        }
    }
}
