/*
 * Reads and writes screen brightness and its automatic mode directly in Android's system settings
 * on every property access, caching nothing; Xamarin.Forms DependencyService resolves it for
 * IBrightnessScreen.
 */
using Application = Android.App.Application;
using EBike.Services;
using Xamarin.Forms;
using SystemSettings = Android.Provider.Settings.System;

[assembly: Dependency(typeof(EBike.Droid.Services.BrightnessScreen))]
namespace EBike.Droid.Services
{
    // Screen brightness (0..255) and its automatic mode, in Android's system settings
    public class BrightnessScreen : IBrightnessScreen
    {
        public int Brightness
        {
            get => SystemSettings.GetInt(Application.Context.ContentResolver, SystemSettings.ScreenBrightness);
            set => SystemSettings.PutInt(Application.Context.ContentResolver, SystemSettings.ScreenBrightness, value);
        }

        public bool IsAuto
        {
            // Only mode 1 counts as automatic; any other stored value reads as manual, and setting
            // false writes 0.
            get => SystemSettings.GetInt(Application.Context.ContentResolver, SystemSettings.ScreenBrightnessMode) == 1;
            set => SystemSettings.PutInt(Application.Context.ContentResolver, SystemSettings.ScreenBrightnessMode, value ? 1 : 0);
        }
    }
}
