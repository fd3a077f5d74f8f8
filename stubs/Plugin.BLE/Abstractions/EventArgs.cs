// Stand-in for Plugin.BLE (Plugin.BLE.Abstractions.EventArgs): event arguments of the adapter, characteristics and
// Bluetooth state. (This namespace shadows System.EventArgs inside Plugin.BLE.Abstractions.*.)
using Plugin.BLE.Abstractions.Contracts;

namespace Plugin.BLE.Abstractions.EventArgs
{
    public class DeviceEventArgs : System.EventArgs
    {
        public DeviceEventArgs(IDevice device) { Device = device; }
        public IDevice Device { get; }
    }

    /// <summary>
    /// This stub carries no error message, unlike Plugin.BLE's DeviceErrorEventArgs, which has an
    /// ErrorMessage property.
    /// </summary>
    public class DeviceErrorEventArgs : DeviceEventArgs
    {
        public DeviceErrorEventArgs(IDevice device) : base(device) { }
    }

    public class CharacteristicUpdatedEventArgs : System.EventArgs
    {
        public CharacteristicUpdatedEventArgs(ICharacteristic characteristic) { Characteristic = characteristic; }
        public ICharacteristic Characteristic { get; }
    }

    public class BluetoothStateChangedArgs : System.EventArgs
    {
        public BluetoothStateChangedArgs(BluetoothState newState) { NewState = newState; }
        public BluetoothState NewState { get; }
    }

    public class DeviceBondStateChangedEventArgs : System.EventArgs
    {
        public DeviceBondStateChangedEventArgs(DeviceBondState state) { State = state; }
        public DeviceBondState State { get; }
    }
}
