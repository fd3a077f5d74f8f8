/*
 * Checks whether the GPS location provider is switched on and opens the system location settings
 * screen, registered with DependencyService for IGpsDependencyService.
 */
using Application = Android.App.Application;
using Android.Content;
using Android.Locations;
using EBike.Controls;
using Xamarin.Forms;

[assembly: Dependency(typeof(EBike.Droid.Services.GpsDependencyService))]
namespace EBike.Droid.Services
{
    // The phone's location switch
    public class GpsDependencyService : IGpsDependencyService
    {
        public bool IsGpsEnable()
        {
            var manager = (LocationManager)Application.Context.GetSystemService(Context.LocationService);
            return manager.IsProviderEnabled(LocationManager.GpsProvider);
        }

        public void OpenSettings()
        {
            // The application context is no activity, so without the new-task flag StartActivity
            // throws.
            Application.Context.StartActivity(new Intent(Android.Provider.Settings.ActionLocationSourceSettings).AddFlags(ActivityFlags.NewTask));
        }
    }
}
