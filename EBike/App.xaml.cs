/*
 * Sets up the Xamarin.Forms application: each constructor stores an Android version number, loads
 * the XAML, runs Bootstrapper.Initialize and then shows ListOfDevicesPage inside a navigation
 * page. If any of these steps throws, the exception is logged, not rethrown, so MainPage may be
 * left unset. The sleep and resume overrides keep a static flag saying whether the app is in the
 * background.
 */
using System;
using EBike.Pages;
using Xamarin.Forms;

namespace EBike
{
    public partial class App : Application
    {
        /// <summary>
        /// Becomes true in OnSleep and false in OnResume, and it can be read without an App
        /// instance.
        /// </summary>
        public static bool IsInBackgrounded { get; private set; }
        public static int VersionAndroid { get; private set; }

        public App(int ver)
        {
            try
            {
                VersionAndroid = ver;
                InitializeComponent();
                Bootstrapper.Initialize();

                // Only this constructor sets the navigation bar colours.
                MainPage = new NavigationPage(new ListOfDevicesPage()){ BarBackgroundColor = Color.FromRgb(29, 29, 27), BarTextColor = Color.FromRgb(166, 167, 167) };
            }
            catch (Exception ex)
            {
                Controls.DeviceLog.Error(ex.ToString());
            }
        }

        public App()
        {
            try
            {
                // Without a version argument, 0 is stored.
                VersionAndroid = 0;
                InitializeComponent();
                Bootstrapper.Initialize();
                
                MainPage = new NavigationPage(new ListOfDevicesPage());
            }
            catch (Exception ex)
            {
                Controls.DeviceLog.Error(ex.ToString());
            }
        }

        protected override void OnStart()
        {
        }

        protected override void OnSleep()
        {
            IsInBackgrounded = true;
            
        }

        protected override void OnResume()
        {
            IsInBackgrounded = false;
            
        }
    }
}
