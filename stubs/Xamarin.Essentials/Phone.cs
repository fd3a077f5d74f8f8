// Stand-in for Xamarin.Essentials (AppInfo, Launcher, DeviceInfo): the phone's settings screen and browser are console lines here.
using System;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class AppInfo
    {
        public static void ShowSettingsUI() => Console.WriteLine("[app-settings] open the app's settings");
    }

    public static class Launcher
    {
        public static Task OpenAsync(Uri uri)
        {
            Console.WriteLine($"[launcher] open {uri}");
            return Task.CompletedTask;
        }
    }

    public static class DeviceInfo
    {
    }
}
