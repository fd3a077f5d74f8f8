// Stand-in for Plugin.BLE: the Bluetooth LE adapter, devices, services and characteristics, implemented over the
// simulated bikes (this is the simulation, not Plugin.BLE's code). Radio timings are kept short so the app's retry
// loops neither spin nor wait long; notifications run on thread-pool threads.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using Plugin.BLE.Abstractions.Exceptions;

namespace Plugin.BLE.Simulation
{
    class SimulatedBluetoothLE : IBluetoothLE
    {
        public readonly string BikesPath;
        public readonly IReadOnlyList<SimulatedBike> Bikes;
        readonly SimulatedAdapter adapter;
        readonly Timer watch;
        DateTime fileTime;

        public SimulatedBluetoothLE(string bikesPath)
        {
            BikesPath = bikesPath;
            fileTime = File.GetLastWriteTimeUtc(bikesPath);
            Bikes = BikesFile.Read(bikesPath).Select(e => new SimulatedBike(e)).ToList();
            adapter = new SimulatedAdapter(this);
            foreach (var bike in Bikes)
                bike.Device = new SimulatedDevice(adapter, bike);
            watch = new Timer(_ => ApplyFileChanges(), null, 1000, 1000);
        }

        public BluetoothState State => BluetoothState.On;
        public bool IsOn => true;
        public IAdapter Adapter => adapter;

        // The simulated phone's Bluetooth stays on.
        public event EventHandler<BluetoothStateChangedArgs> StateChanged { add { } remove { } }

        void ApplyFileChanges()
        {
            try
            {
                var time = File.GetLastWriteTimeUtc(BikesPath);
                if (time == fileTime)
                    return;
                var entries = BikesFile.Read(BikesPath);
                fileTime = time;
                foreach (var entry in entries)
                {
                    var bike = Bikes.FirstOrDefault(b => b.Id == entry.Id);
                    if (bike == null || bike.IsOn == entry.On)
                        continue;
                    if (entry.On)
                        bike.SwitchOn();
                    else
                        bike.SwitchOff();
                }
            }
            catch (Exception)
            {
                // a file caught half-written: read it again on the next tick
            }
        }

        // Another bikes file is in use: this world ends without raising events.
        public void Shutdown()
        {
            watch.Dispose();
            adapter.StopScanningForDevicesAsync();
            foreach (var bike in Bikes)
                lock (bike.Gate)
                    bike.Device.DropLink();
        }
    }

    class SimulatedAdapter : IAdapter
    {
        internal const int RadioDelayMs = 100;
        readonly SimulatedBluetoothLE world;
        readonly List<SimulatedDevice> paired = new List<SimulatedDevice>();
        readonly object gate = new object();
        CancellationTokenSource scan;

        public SimulatedAdapter(SimulatedBluetoothLE world) { this.world = world; }

        public int ScanTimeout { get; set; } = 10000;
        public bool IsScanning { get { lock (gate) return scan != null; } }

        public event EventHandler<DeviceEventArgs> DeviceDiscovered;
        public event EventHandler ScanTimeoutElapsed;
        public event EventHandler<DeviceEventArgs> DeviceConnected;
        public event EventHandler<DeviceErrorEventArgs> DeviceConnectionLost;
        public event EventHandler<DeviceBondStateChangedEventArgs> DeviceBondStateChanged;

        IEnumerable<SimulatedDevice> Devices => world.Bikes.Select(b => b.Device);

        // Every simulated bike offers both services, so a service filter lets all of them through.
        public Task StartScanningForDevicesAsync(Guid[] serviceUuids = null, Func<IDevice, bool> deviceFilter = null, bool allowDuplicatesKey = false, CancellationToken cancellationToken = default)
        {
            CancellationTokenSource cts;
            lock (gate)
            {
                if (scan != null)
                    return Task.CompletedTask;
                scan = cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            }
            return Scan(cts, deviceFilter);
        }

        async Task Scan(CancellationTokenSource cts, Func<IDevice, bool> filter)
        {
            bool timedOut = false;
            try
            {
                await Task.Delay(RadioDelayMs, cts.Token).ConfigureAwait(false);
                foreach (var device in Devices.Where(d => d.Bike.IsOn && (filter == null || filter(d))))
                {
                    cts.Token.ThrowIfCancellationRequested();
                    DeviceDiscovered?.Invoke(this, new DeviceEventArgs(device));
                }
                await Task.Delay(ScanTimeout, cts.Token).ConfigureAwait(false);
                timedOut = true;
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                lock (gate)
                    if (scan == cts)
                        scan = null;
            }
            if (timedOut)
                ScanTimeoutElapsed?.Invoke(this, System.EventArgs.Empty);
        }

        public Task StopScanningForDevicesAsync()
        {
            CancellationTokenSource cts;
            lock (gate)
            {
                cts = scan;
                scan = null;
            }
            cts?.Cancel();
            return Task.CompletedTask;
        }

        public Task ConnectToDeviceAsync(IDevice device, ConnectParameters connectParameters = default, CancellationToken cancellationToken = default)
            => Connect((SimulatedDevice)device, cancellationToken);

        public async Task<IDevice> ConnectToKnownDeviceAsync(Guid deviceGuid, ConnectParameters connectParameters = default, CancellationToken cancellationToken = default)
        {
            var device = Devices.FirstOrDefault(d => d.Id == deviceGuid);
            if (device == null)
            {
                await Task.Delay(RadioDelayMs, cancellationToken).ConfigureAwait(false);
                throw new DeviceConnectionException("Could not connect to the device: no such device in range");
            }
            await Connect(device, cancellationToken).ConfigureAwait(false);
            return device;
        }

        async Task Connect(SimulatedDevice device, CancellationToken cancellationToken)
        {
            if (!device.BeginConnect())
                return;
            try
            {
                await Task.Delay(RadioDelayMs, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                device.FailConnect();
                throw;
            }
            if (!device.EndConnect())
                throw new DeviceConnectionException($"Could not connect to {device.Name}: the bike is switched off or out of range");
            bool bonded;
            lock (paired)
                if (bonded = !paired.Contains(device))
                    paired.Add(device);
            if (bonded)
                DeviceBondStateChanged?.Invoke(this, new DeviceBondStateChangedEventArgs(DeviceBondState.Bonded));
            DeviceConnected?.Invoke(this, new DeviceEventArgs(device));
        }

        /// <summary>
        /// This stub raises no event here. Plugin.BLE reports a disconnect it was asked for through
        /// its DeviceDisconnected event.
        /// </summary>
        public Task DisconnectDeviceAsync(IDevice device)
        {
            var simulated = (SimulatedDevice)device;
            lock (simulated.Bike.Gate)
                simulated.DropLink();
            return Task.CompletedTask;
        }

        /// <summary>
        /// The services filter is ignored. The list holds every simulated bike connected at least
        /// once in this world, in order of first connection, not the devices the phone's system
        /// reports.
        /// </summary>
        public IReadOnlyList<IDevice> GetSystemConnectedOrPairedDevices(Guid[] services = null)
        {
            lock (paired)
                return paired.ToList<IDevice>();
        }

        internal void RaiseConnectionLost(SimulatedDevice device)
            => Task.Run(() => DeviceConnectionLost?.Invoke(this, new DeviceErrorEventArgs(device)));
    }

    class SimulatedDevice : IDevice
    {
        internal static readonly Guid BtoMService = Guid.Parse("00010001-0000-1000-8000-AF83A6E0CF4D");
        internal static readonly Guid MtoBService = Guid.Parse("00010002-0000-1000-8000-AF83A6E0CF4D");
        // BtoM: ControllerStatus, BatterySOC, CurrentConsumption, Speed, BikeMode, Throttle, DisplayStatus, WheelSize,
        // RemainingBatteryCapacity, BatterySOH, Cadencevalue, Torquevalue, AssistLevelSpeed, AssistLevelCurrent,
        // FWversion, Partnumber, Reserv, FWversionReserv, Torque.
        internal static readonly Guid[] BtoMIds = new[]
        {
            "0011", "0016", "0021", "0026", "0031", "0036", "0041", "0046", "0081", "0086",
            "0091", "0101", "0106", "0111", "0116", "0121", "0126", "0131", "0136",
        }.Select(s => Guid.Parse($"0001{s}-0000-1000-8000-AF83A6E0CF4D")).ToArray();
        // MtoB, written by position: 0 bike mode, 6 light, 7 wheel size, 8 assist level speed, 9 assist level current.
        internal static readonly Guid[] MtoBIds = new[]
        {
            "0011", "0016", "0021", "0026", "0031", "0036", "0041", "0046", "0051", "0056",
        }.Select(s => Guid.Parse($"0002{s}-0000-1000-8000-AF83A6E0CF4D")).ToArray();
        const int UpdateIntervalMs = 500;

        internal readonly SimulatedBike Bike;
        internal readonly object Delivery = new object(); // one radio link: notifications arrive one at a time
        readonly SimulatedAdapter adapter;
        readonly SimulatedCharacteristic[] btom;
        readonly SimulatedService btomService, mtobService;
        readonly Timer updates;
        volatile DeviceState state = DeviceState.Disconnected;

        public SimulatedDevice(SimulatedAdapter adapter, SimulatedBike bike)
        {
            this.adapter = adapter;
            Bike = bike;
            btom = BtoMIds.Select((id, i) => new SimulatedCharacteristic(this, id, i, true)).ToArray();
            btomService = new SimulatedService(btom);
            mtobService = new SimulatedService(MtoBIds.Select((id, i) => new SimulatedCharacteristic(this, id, i, false)).ToArray());
            updates = new Timer(_ => SendUpdates());
        }

        public Guid Id => Bike.Id;
        public string Name => Bike.Name;
        public DeviceState State => state;
        public int Rssi => Bike.Rssi;
        /// <summary>
        /// This stub gives the bike's address here, where Plugin.BLE gives the platform's native
        /// device object.
        /// </summary>
        public object NativeDevice => Bike.Address;

        public Task<IService> GetServiceAsync(Guid id)
        {
            EnsureConnected();
            return Task.FromResult<IService>(id == BtoMService ? btomService : id == MtoBService ? mtobService : null);
        }

        /// <summary>
        /// This stub always returns true and changes no timing. Plugin.BLE passes the request to
        /// the platform and reports whether it was accepted.
        /// </summary>
        public bool UpdateConnectionInterval(ConnectionInterval interval) => true;

        internal bool IsConnected => state == DeviceState.Connected;

        internal void EnsureConnected()
        {
            if (!IsConnected)
                throw new InvalidOperationException($"{Name} is not connected");
        }

        // false: already connected, nothing to do
        internal bool BeginConnect()
        {
            lock (Bike.Gate)
            {
                if (state == DeviceState.Connected)
                    return false;
                state = DeviceState.Connecting;
                return true;
            }
        }

        internal void FailConnect()
        {
            lock (Bike.Gate)
                if (state == DeviceState.Connecting)
                    state = DeviceState.Disconnected;
        }

        internal bool EndConnect()
        {
            lock (Bike.Gate)
            {
                if (!Bike.IsOn)
                {
                    state = DeviceState.Disconnected;
                    return false;
                }
                state = DeviceState.Connected;
                updates.Change(UpdateIntervalMs, Timeout.Infinite);
                return true;
            }
        }

        // Called under Bike.Gate; true when a connection was dropped.
        internal bool DropLink()
        {
            foreach (var characteristic in btom)
                characteristic.Updating = false;
            var wasConnected = state == DeviceState.Connected;
            state = DeviceState.Disconnected;
            return wasConnected;
        }

        internal void RaiseConnectionLost() => adapter.RaiseConnectionLost(this);

        internal void Notify(int btomIndex)
        {
            var characteristic = btom[btomIndex];
            if (IsConnected && characteristic.Updating)
                ThreadPool.QueueUserWorkItem(_ => characteristic.Push());
        }

        void SendUpdates()
        {
            if (!IsConnected)
                return;
            foreach (var characteristic in btom)
                if (characteristic.Updating && IsConnected)
                    characteristic.Push();
            if (IsConnected)
                updates.Change(UpdateIntervalMs, Timeout.Infinite);
        }
    }

    class SimulatedService : IService
    {
        readonly IReadOnlyList<ICharacteristic> characteristics;

        public SimulatedService(IReadOnlyList<ICharacteristic> characteristics) { this.characteristics = characteristics; }

        public Task<IReadOnlyList<ICharacteristic>> GetCharacteristicsAsync() => Task.FromResult(characteristics);
    }

    class SimulatedCharacteristic : ICharacteristic
    {
        readonly SimulatedDevice device;
        readonly int index;
        readonly bool isBtoM;
        internal volatile bool Updating;

        public SimulatedCharacteristic(SimulatedDevice device, Guid id, int index, bool isBtoM)
        {
            this.device = device;
            Id = id;
            this.index = index;
            this.isBtoM = isBtoM;
        }

        public Guid Id { get; }
        public byte[] Value { get; private set; } = new byte[0];
        public bool CanUpdate => isBtoM;

        public event EventHandler<CharacteristicUpdatedEventArgs> ValueUpdated;

        public Task<byte[]> ReadAsync(CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            device.EnsureConnected();
            if (!isBtoM)
                throw new InvalidOperationException("The characteristic is not readable");
            Value = device.Bike.GetBtoM(index);
            return Task.FromResult(device.Bike.GetBtoM(index));
        }

        public Task<bool> WriteAsync(byte[] data)
        {
            if (isBtoM)
                throw new InvalidOperationException("The characteristic is not writable");
            if (!device.IsConnected)
                return Task.FromResult(false);
            device.Bike.Write(index, data);
            return Task.FromResult(true);
        }

        public Task StartUpdatesAsync()
        {
            if (!isBtoM)
                throw new InvalidOperationException("The characteristic does not notify");
            device.EnsureConnected();
            Updating = true;
            return Task.CompletedTask;
        }

        public Task StopUpdatesAsync()
        {
            Updating = false;
            return Task.CompletedTask;
        }

        internal void Push()
        {
            lock (device.Delivery)
            {
                Value = device.Bike.GetBtoM(index);
                ValueUpdated?.Invoke(this, new CharacteristicUpdatedEventArgs(this));
            }
        }
    }
}
