/*
 * Sends Info, Warn and Error messages to the Android log under one fixed tag, registered with
 * DependencyService for IDeviceInfo.
 */
using Android.Util;
using EBike.Controls;
using Xamarin.Forms;

[assembly: Dependency(typeof(EBike.Droid.Services.DeviceInfo))]
namespace EBike.Droid.Services
{
    // The Android log
    public class DeviceInfo : IDeviceInfo
    {
        const string Tag = "EBike";

        public void Info(string message) => Log.Info(Tag, message);

        public void Warn(string message) => Log.Warn(Tag, message);

        public void Error(string message) => Log.Error(Tag, message);
    }
}
