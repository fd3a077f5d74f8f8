using System.Threading.Tasks;
using Xamarin.Essentials;

namespace EBike.Controls
{
    // Bluetooth permissions and adapter of the platform
    public interface IPlatformHelpers
    {
        /// <summary>
        /// Prompts the user only when permission is not already granted.
        /// </summary>
        Task<PermissionStatus> CheckAndRequestBluetoothPermissions();
        Task<PermissionStatus> CheckBluetoothPermissions();
        void TurnOnBLE();
    }
}
