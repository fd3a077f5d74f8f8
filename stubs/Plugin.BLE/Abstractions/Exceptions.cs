// Stand-in for Plugin.BLE (Plugin.BLE.Abstractions.Exceptions): thrown when a simulated bike cannot be connected.
using System;

namespace Plugin.BLE.Abstractions.Exceptions
{
    public class DeviceConnectionException : Exception
    {
        public DeviceConnectionException(string message) : base(message)
        {
        }
    }
}
