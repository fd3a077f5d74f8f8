/*
 * Static helpers that pass an info, warning or error message to the IDeviceInfo implementation
 * resolved from DependencyService on every call.
 */
using Xamarin.Forms;

namespace EBike.Controls
{
    public static class DeviceLog
    {
        public static void Info(string message)
        {
            DependencyService.Get<IDeviceInfo>().Info(message);
        }

        public static void Warn(string message)
        {
            DependencyService.Get<IDeviceInfo>().Warn(message);
        }

        public static void Error(string message)
        {
            DependencyService.Get<IDeviceInfo>().Error(message);
        }
    }
}
