// Stand-in for Plugin.BLE (Plugin.BLE.Abstractions): the connect parameters and enums the EBike app uses.
namespace Plugin.BLE.Abstractions
{
    public struct ConnectParameters
    {
        // The simulated link connects the same way whatever is asked for.
        public ConnectParameters(bool autoConnect = false, bool forceBleTransport = false)
        {
        }
    }

    public enum ConnectionInterval { High }

    public enum DeviceState { Disconnected, Connecting, Connected }

    public enum BluetoothState { Unknown, Unavailable, Unauthorized, TurningOn, On, TurningOff, Off }

    public enum DeviceBondState { NotBonded, Bonded }
}
