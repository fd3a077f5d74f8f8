// Stand-in for Plugin.BLE (Plugin.BLE.Abstractions.Contracts): the Bluetooth LE interfaces the EBike app calls;
// implemented here over simulated bikes (see Simulation/).
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Plugin.BLE.Abstractions.EventArgs;

namespace Plugin.BLE.Abstractions.Contracts
{
    public interface IBluetoothLE
    {
        BluetoothState State { get; }
        bool IsOn { get; }
        IAdapter Adapter { get; }
        event EventHandler<BluetoothStateChangedArgs> StateChanged;
    }

    public interface IAdapter
    {
        int ScanTimeout { get; set; }
        bool IsScanning { get; }
        Task StartScanningForDevicesAsync(Guid[] serviceUuids = null, Func<IDevice, bool> deviceFilter = null, bool allowDuplicatesKey = false, CancellationToken cancellationToken = default);
        Task StopScanningForDevicesAsync();
        Task ConnectToDeviceAsync(IDevice device, ConnectParameters connectParameters = default, CancellationToken cancellationToken = default);
        Task<IDevice> ConnectToKnownDeviceAsync(Guid deviceGuid, ConnectParameters connectParameters = default, CancellationToken cancellationToken = default);
        Task DisconnectDeviceAsync(IDevice device);
        IReadOnlyList<IDevice> GetSystemConnectedOrPairedDevices(Guid[] services = null);
        event EventHandler<DeviceEventArgs> DeviceDiscovered;
        event EventHandler ScanTimeoutElapsed;
        event EventHandler<DeviceEventArgs> DeviceConnected;
        event EventHandler<DeviceErrorEventArgs> DeviceConnectionLost;
        event EventHandler<DeviceBondStateChangedEventArgs> DeviceBondStateChanged;
    }

    public interface IDevice
    {
        Guid Id { get; }
        string Name { get; }
        DeviceState State { get; }
        int Rssi { get; }
        object NativeDevice { get; }
        Task<IService> GetServiceAsync(Guid id);
        bool UpdateConnectionInterval(ConnectionInterval interval);
    }

    public interface IService
    {
        Task<IReadOnlyList<ICharacteristic>> GetCharacteristicsAsync();
    }

    public interface ICharacteristic
    {
        Guid Id { get; }
        byte[] Value { get; }
        bool CanUpdate { get; }
        Task<byte[]> ReadAsync(CancellationToken cancellationToken = default);
        Task<bool> WriteAsync(byte[] data);
        Task StartUpdatesAsync();
        Task StopUpdatesAsync();
        event EventHandler<CharacteristicUpdatedEventArgs> ValueUpdated;
    }

    /// <summary>
    /// Empty in this stub; Plugin.BLE's IDescriptor gives a descriptor's id and value and reads and
    /// writes it.
    /// </summary>
    public interface IDescriptor
    {
    }
}
