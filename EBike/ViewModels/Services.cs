/*
 * Wraps one bike's two Bluetooth LE GATT services, found by fixed UUIDs: BtoM characteristics are
 * read or notified into serviceBtoMModel, and MtoB characteristics are written from the app. The
 * expected order is ReloadServices (GetService, then LoadCharacteristics), followed by
 * StartUpdates. A failure in either load step nulls the services or lists, and later calls check
 * for null and return false. Notifications arrive in CharacteristicOnValueUpdated, which copies
 * bytes into the matching model entry and raises events that view models subscribe to; polled
 * reads go through the GetCharacteristicBtoM methods.
 */
using System;
using Mvvmicro;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Threading;
using Plugin.BLE;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using EBike.Model;
using Application = Xamarin.Forms.Application;
using Device=Plugin.BLE.Abstractions.Contracts.IDevice;
using Plugin.BLE.Abstractions.EventArgs;

namespace EBike.ViewModels
{
    public class Services
    {
        public IService ServiceMtoB { get; private set; }
        public IService ServiceBtoM { get; private set; }

        /// <summary>
        /// Static, so every instance shares it. It is set by UpdateSetting, and while it is null
        /// AddHistoryLog does nothing.
        /// </summary>
        private static DeviceSettings settings;

        // Get the Service -> ServiceBtoM and ServiceMtoB, the characteristics BtoM
        // and MtoB should be in the Characteristics collections

        private const string GUID_BtoM = "00010001-0000-1000-8000-AF83A6E0CF4D";
        private const string GUID_MtoB = "00010002-0000-1000-8000-AF83A6E0CF4D";

        public string DeviceName { get; set; } = "";

        public ServiceMtoBModel serviceMtoBModel = new ServiceMtoBModel();
        public ServiceBtoMModel serviceBtoMModel = new ServiceBtoMModel();

        /// <summary>
        /// Null until LoadCharacteristics succeeds and reset to null when it fails; the read, write
        /// and update methods check for this.
        /// </summary>
        public IList<ICharacteristic> Characteristics_BtoM = null;
        public IList<ICharacteristic> Characteristics_MtoB = null;

        public List<IList<IDescriptor>> Characteristics_Descriptor_BtoM = new List<IList<IDescriptor>>();

        private Device _device = null;

        Stopwatch timer = new Stopwatch();

        /// <summary>
        /// Takes ready services but loads no characteristics, so LoadCharacteristics must still run
        /// before reads or writes.
        /// </summary>
        public Services(IService serviceBtoM, IService serviceMtoB) {
            ServiceBtoM = serviceBtoM;
            ServiceMtoB = serviceMtoB;
        }

        /// <summary>
        /// Stores only the device; ReloadServices must run before anything else works.
        /// </summary>
        public Services(Device device) {
            _device = device;
        }

        public void UpdateSetting(DeviceSettings _settings) {
            settings = _settings;
        }

        public async Task ReloadServices(Device device) {
            _device = device;
            await GetService();
            await LoadCharacteristics();
        }

        public async Task GetService()
        {
            try
            {
                // A failure on either lookup leaves both properties null, so LoadCharacteristics
                // then fails too and clears both lists.
                ServiceBtoM = await _device.GetServiceAsync(Guid.Parse(GUID_BtoM));
                ServiceMtoB = await _device.GetServiceAsync(Guid.Parse(GUID_MtoB));
            }
            catch (Exception e)
            {
                ServiceBtoM = null;
                ServiceMtoB = null;
            }
        }


        /// <summary>
        /// Copies both characteristic collections into new lists. If either service is null or a
        /// read throws, both lists end up null.
        /// </summary>
        public async Task LoadCharacteristics()
        {
            try
            {

                Characteristics_BtoM = new List<ICharacteristic>(await ServiceBtoM.GetCharacteristicsAsync());

                Characteristics_MtoB = new List<ICharacteristic>(await ServiceMtoB.GetCharacteristicsAsync());

            }
            catch (Exception e)
            {
                Characteristics_BtoM = null;
                Characteristics_MtoB = null;
            }
        }

        public delegate void UpdateCharacteristicEvent(string NameOfCharacteristic);

        public event UpdateCharacteristicEvent UpdateCharacteristic;

        public delegate void UpdateSpeedEvent();

        public event UpdateSpeedEvent UpdateSpeed;

        public delegate void UpdateAverage30Event();

        public event UpdateAverage30Event UpdateAverage30;


        public delegate void UpdateResetAverage();
        public event UpdateResetAverage ResetAverage;

        /// <summary>
        /// Returns true when nobody is subscribed, the opposite sense of CheckUpdateSpeed and
        /// CheckUpdateAverage30; CheckResetAverage uses this same sense.
        /// </summary>
        public bool CheckUpdateCharacteristic() {
            if (UpdateCharacteristic == null) return true;

            return false;
        }


        public bool CheckUpdateSpeed()
        {
            return UpdateSpeed != null ? true : false;
        }

        public bool CheckUpdateAverage30()
        {
            return UpdateAverage30 != null ? true : false;
        }

        public bool CheckResetAverage()
        {
            if (ResetAverage == null) return true;

            return false;
        }



        // Utility function to print BLE data to hex string
        public static string ByteArrayToString(byte[] ba)
        {
            // BitConverter joins bytes with dashes, so {0x0A, 0xFF} gives "0A-FF" and then "0AFF".
            return BitConverter.ToString(ba).Replace("-", "");
        }


        // BtoM Methods

        public async Task<bool> GetCharacteristicBtoM(int i)
        {
            // For those characteristics that could be changed from the BTB
            bool ret = true;
            int lastindex = -1;
            try {
                if (Characteristics_BtoM == null) return false;

                // i indexes serviceBtoMModel.listBtoM, not the characteristic list; an
                // out-of-range index or -1 returns false without reading.
                if (i >= serviceBtoMModel.listBtoM.Count) return false;

                if (i == -1) return false;

                if (lastindex == i) return true;


                int index = -1;
                try {
                    var ct = new CancellationTokenSource();
                    // The characteristic is found by matching its Id to the entry's UUID, so the
                    // model list order need not follow the order the device reports.
                    index = Characteristics_BtoM.ToList().FindIndex(x => x.Id.Equals(serviceBtoMModel.listBtoM[i].UUID));
                    if (index == -1) return false;

                    // Any lookup or read failure returns false at once and skips the delay below.
                    // A successful read stores the bytes without setting Result or raising events.
                    serviceBtoMModel.listBtoM[i].Value = await Characteristics_BtoM[index].ReadAsync(ct.Token);
                }

                catch (InvalidOperationException e)
                {
                    return false;
                }
                catch (ArgumentNullException ex)
                {
                    return false;
                }
                catch (Plugin.BLE.Abstractions.Exceptions.DeviceConnectionException newex)
                {
                    return false;
                }
                catch (Exception error) {
                    return false;
                }
            }
            catch (Exception e) {
                ret = false;
                serviceBtoMModel.listBtoM[i].Result = false;
                serviceBtoMModel.listBtoM[i].time = DateTime.Now;
            }

            // Waits 50 ms before returning, spacing out consecutive reads.
            await Task.Delay(50);
            return ret;
        }

        public async Task<bool> GetCharacteristicBtoM_single(int i)
        {
            // For those characteristics that could be changed from the BTB
            bool ret = true;
            int lastindex = -1;
            try {
                if (Characteristics_BtoM == null) return false;

                if (i >= serviceBtoMModel.listBtoM.Count) return false;

                if (i == -1) return false;

                // Only entries flagged NeedUpdate are read; NeedAupdateAll sets the flag and a
                // notification clears it.
                if (!serviceBtoMModel.listBtoM[i].NeedUpdate) return false;

                if (lastindex == i) return true;


                int index = -1;
                try {
                    var ct = new CancellationTokenSource();
                    index = Characteristics_BtoM.ToList().FindIndex(x => x.Id.Equals(serviceBtoMModel.listBtoM[i].UUID));
                    if (index == -1) return false;

                    serviceBtoMModel.listBtoM[i].Value = await Characteristics_BtoM[index].ReadAsync(ct.Token);
                }
                catch (InvalidOperationException e)
                {
                    return false;
                }
                catch (ArgumentNullException ex)
                {
                    return false;
                }
                catch (Plugin.BLE.Abstractions.Exceptions.DeviceConnectionException newex)
                {
                    return false;
                }
                catch (Exception error) {
                    return false;
                }


                serviceBtoMModel.listBtoM[i].Result = true;

                var date = DateTime.Now;
                // A time of zero ticks means no earlier stamp, so the first successful read
                // records no DeltaTime. Otherwise DeltaTime is the seconds since the previous
                // stamp, e.g. 1.5 for a read 1.5 s after the last one.
                if (!serviceBtoMModel.listBtoM[i].time.Ticks.Equals(0)) {
                    var diff = date.Subtract(serviceBtoMModel.listBtoM[i].time);
                    serviceBtoMModel.listBtoM[i].DeltaTime = diff.TotalSeconds;
                }

                serviceBtoMModel.listBtoM[i].time = DateTime.Now;
                // Subscribers receive the entry's Name, which view models match as text.
                if ((serviceBtoMModel.listBtoM[i].Value != null)) {
                    if (UpdateCharacteristic != null)
                        UpdateCharacteristic(serviceBtoMModel.listBtoM[i].Name);
                }
            }
            catch (Exception e) {
                ret = false;
                serviceBtoMModel.listBtoM[i].Result = false;
                serviceBtoMModel.listBtoM[i].time = DateTime.Now;
            }

            await Task.Delay(50);
            return ret;
        }

        /// <summary>
        /// index is used as a position in both Characteristics_MtoB and serviceMtoBModel.listMtoB,
        /// so the two lists line up by order.
        /// </summary>
        public async Task<bool> SetCharacteristicMtoB(int index, byte[] value)
        {
            bool ret = false;

            var retry = 5;

            do {
                try {
                    if (Characteristics_MtoB == null) return false;

                    // A missing list or an index past its end returns false without retrying.
                    if (index >= Characteristics_MtoB.Count) return false;

                    serviceMtoBModel.listMtoB[index].NeedWrite = true;
                    ret = await Characteristics_MtoB[index].WriteAsync(value);
                    break;
                }
                catch (Exception exception) {
                    await Task.Delay(100);

                    // The counter starts at 5 and is decremented in the loop test, so failed tries
                    // run with counter values 5, 4, 3, 2, 1 and 0, and the sixth failure throws
                    // with the entry name and last error. Each failed try pauses 100 ms, plus 50
                    // ms before the next try.
                    if (retry == 0) throw new Exception("Write " + serviceMtoBModel.listMtoB[index].Name + "\r\n" + exception.Message);
                }


                await Task.Delay(50);
            } while (retry-- > 0);
            return ret;
        }

        /// <summary>
        /// Subscribes to notifications on each characteristic that supports them, except positions
        /// 14 and 16. Returns true only when the whole list is processed.
        /// </summary>
        public async Task<bool> StartUpdates()
        {
            bool ret = false;
            if (Characteristics_BtoM != null) {
                var index = 0;
                try {
                    index = 0;
                    while (index < Characteristics_BtoM.Count) {
                        if (index != 14 && (index != 16))
                        if (Characteristics_BtoM[index].CanUpdate) {
                            // Removing before adding keeps a repeated StartUpdates call from
                            // attaching the handler twice.
                            Characteristics_BtoM[index].ValueUpdated -= CharacteristicOnValueUpdated;
                            Characteristics_BtoM[index].ValueUpdated += CharacteristicOnValueUpdated;
                            await Characteristics_BtoM[index].StartUpdatesAsync();
                        }
                        index++;
                    }

                    ret = true;
                }
                catch (Exception e) {
                    ret = false;
                }
            }

            return ret;
        }

        /// <summary>
        /// Detaches the handler and stops notifications on every characteristic that supports them;
        /// an exception silently ends the loop.
        /// </summary>
        public async Task StopUpdates()
        {
            if (Characteristics_BtoM != null) {
                int index = 0;
                try {
                    index = 0;
                    while (index < Characteristics_BtoM.Count) {
                        if (Characteristics_BtoM[index].CanUpdate) {
                            Characteristics_BtoM[index].ValueUpdated -= CharacteristicOnValueUpdated;
                            await Characteristics_BtoM[index].StopUpdatesAsync();
                        }
                        index++;
                    }
                }

                catch (Exception e) {
                }
            }
        }

        /// <summary>
        /// Only detaches the handler, without StopUpdatesAsync, so notifications may still arrive
        /// but are no longer processed here.
        /// </summary>
        public async Task UnsubUpdates()
        {
            if (Characteristics_BtoM != null) {
                int index = 0;
                try {
                    index = 0;
                    while (index < Characteristics_BtoM.Count) {
                        Characteristics_BtoM[index].ValueUpdated -= CharacteristicOnValueUpdated;
                        index++;
                    }
                }
                catch (Exception e) {
                }
            }
        }

        /// <summary>
        /// Flags every model entry so GetCharacteristicBtoM_single reads each one again.
        /// </summary>
        public void NeedAupdateAll(){
            for (int i = 0; i < serviceBtoMModel.listBtoM.Count; i++) {
                serviceBtoMModel.listBtoM[i].NeedUpdate = true;
            }
        }

        /// <summary>
        /// Finds the model entry by UUID with a linear scan over all entries.
        /// </summary>
        private void CharacteristicOnValueUpdated(object sender, CharacteristicUpdatedEventArgs characteristicUpdatedEventArgs)
        {
            try {
                for (int i = 0; i < serviceBtoMModel.listBtoM.Count; i++) {
                    if (serviceBtoMModel.listBtoM[i].UUID == characteristicUpdatedEventArgs.Characteristic.Id) {
                        // Payloads of length zero are ignored entirely.
                        if (characteristicUpdatedEventArgs.Characteristic.Value.Length != 0) {
                            if (serviceBtoMModel.listBtoM[i].Value == null) serviceBtoMModel.listBtoM[i].Value = new byte[characteristicUpdatedEventArgs.Characteristic.Value.Length];
                            // The stored buffer is reallocated when the payload length changes, so
                            // the copy below always fits.
                            if (serviceBtoMModel.listBtoM[i].Value.Length != characteristicUpdatedEventArgs.Characteristic.Value.Length) serviceBtoMModel.listBtoM[i].Value = new byte[characteristicUpdatedEventArgs.Characteristic.Value.Length];

                            var date = DateTime.Now;
                            if (!serviceBtoMModel.listBtoM[i].time.Ticks.Equals(0)) {
                                var diff = date.Subtract(serviceBtoMModel.listBtoM[i].time);
                                serviceBtoMModel.listBtoM[i].DeltaTime = diff.TotalSeconds;
                            }


                            serviceBtoMModel.listBtoM[i].time = DateTime.Now;
                            if ((serviceBtoMModel.listBtoM[i].Value != null) && (serviceBtoMModel.listBtoM[i].Value.Length != 0)) {
                                Array.Copy(characteristicUpdatedEventArgs.Characteristic.Value, serviceBtoMModel.listBtoM[i].Value, characteristicUpdatedEventArgs.Characteristic.Value.Length);
                                serviceBtoMModel.listBtoM[i].Result = true;
                                serviceBtoMModel.listBtoM[i].NeedUpdate = false;
                                if (UpdateCharacteristic != null)
                                {
                                    // SkipUpdate counts notifications to swallow. With 2, the next
                                    // two updates for this entry raise no event and the third
                                    // does, while the stored value is still refreshed each time.
                                    if (serviceBtoMModel.listBtoM[i].SkipUpdate <= 0) {
                                        serviceBtoMModel.listBtoM[i].SkipUpdate = 0;
                                        UpdateCharacteristic(serviceBtoMModel.listBtoM[i].Name);
                                    }
                                    else {
                                        serviceBtoMModel.listBtoM[i].SkipUpdate--;
                                    }
                                }

                                // i is compared with the CharacteristicsBtoM enumeration, so
                                // listBtoM positions follow that enumeration's order; a change to
                                // either assist level entry raises ResetAverage.
                                if ((i == (int)CharacteristicsBtoM.AssistLevelSpeed) || (i == (int)CharacteristicsBtoM.AssistLevelCurrent)) {
                                    if (ResetAverage != null) {
                                        ResetAverage();
                                    }
                                }

                                // The upper four bits of the first byte are logged as the error
                                // code, e.g. 0x35 records 3.
                                if (serviceBtoMModel.listBtoM[i].Name.Contains("ControllerStatus")) {
                                    AddHistoryLog(serviceBtoMModel.listBtoM[i].Value[0] >> 4);
                                }
                            }

                            if (serviceBtoMModel.listBtoM[i].Value.Length != 0)
                            {
                                Array.Copy(characteristicUpdatedEventArgs.Characteristic.Value, serviceBtoMModel.listBtoM[i].Value, characteristicUpdatedEventArgs.Characteristic.Value.Length);
                                serviceBtoMModel.listBtoM[i].Result = true;
                                serviceBtoMModel.listBtoM[i].NeedUpdate = false;
                            }

                            // Battery capacity and speed updates raise their own dedicated events
                            // in addition to UpdateCharacteristic.
                            if ((i == (int)CharacteristicsBtoM.RemainingBatteryCapacity) && (UpdateAverage30 != null))
                            {
                                UpdateAverage30();
                            }

                            if ((i == (int)CharacteristicsBtoM.Speed) && (UpdateSpeed != null))
                            {
                                UpdateSpeed();
                            }
                        }
                    }
                }
            }
            catch (Exception e) {
                // Errors are logged and swallowed, so an exception here does not propagate out of
                // the handler.
                Controls.DeviceLog.Error(e.ToString());
            }
        }

        /// <summary>
        /// Raises UpdateCharacteristic with a fixed name so subscribers refresh their log display.
        /// </summary>
        public void UpadteLog() {
            if (UpdateCharacteristic != null) {
                UpdateCharacteristic("BaseLog_Display");
            }
        }

        /// <summary>
        /// Records the code together with the current DeviceName into the shared settings history.
        /// </summary>
        public void AddHistoryLog(int errorcode) {
            if (settings != null) {
                settings.AddRecordToHistory(new HistoryRecord(errorcode, DeviceName));
            }
        }
    }
}
