/*
 * Handles the runtime permission Bluetooth scanning needs, which on Android is location while the
 * app is in use, and switches the Bluetooth adapter on when it is off.
 */
using System.Threading.Tasks;
using Android.Bluetooth;
using EBike.Controls;
using Xamarin.Essentials;
using Xamarin.Forms;

[assembly: Dependency(typeof(EBike.Droid.Services.PlatformHelpers))]
namespace EBike.Droid.Services
{
    // Bluetooth scanning permissions (location on Android) and the Bluetooth adapter
    public class PlatformHelpers : IPlatformHelpers
    {
        public async Task<PermissionStatus> CheckAndRequestBluetoothPermissions()
        {
            var status = await CheckBluetoothPermissions();
            // The user is asked only when the permission is not already granted; the request's
            // answer then replaces the checked status.
            if (status != PermissionStatus.Granted)
                status = await Permissions.RequestAsync<Permissions.LocationWhenInUse>();
            return status;
        }

        public Task<PermissionStatus> CheckBluetoothPermissions()
        {
            return Permissions.CheckStatusAsync<Permissions.LocationWhenInUse>();
        }

        public void TurnOnBLE()
        {
            if (!BluetoothAdapter.DefaultAdapter.IsEnabled)
                BluetoothAdapter.DefaultAdapter.Enable();
        }
    }
}
