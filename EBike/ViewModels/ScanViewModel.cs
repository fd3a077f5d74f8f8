/*
 * Scans for Bluetooth LE devices and keeps a bindable list of matching ones. Each scan, whether
 * started by the constructor or by ScanCommand, first checks permissions. Discoveries flow through
 * OnDeviceDiscovered into AddOrUpdateDevice on the UI thread. On iOS, a short first pass runs with
 * discoveries ignored, and its timeout starts a second, longer pass whose results are kept; the
 * static firstScan flag links the two.
 */
using Mvvmicro;
using System;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using Plugin.BLE.Abstractions.Contracts;
using System.Linq;
using Acr.UserDialogs;
using Plugin.BLE.Abstractions.EventArgs;
using Plugin.BLE.Abstractions.Extensions;
using Plugin.Settings.Abstractions;
using Xamarin.Essentials;
using Xamarin.Forms;
using EBike.Controls;


namespace EBike.ViewModels
{
    public class ScanViewModel: BaseViewModel
    {
        /// <summary>
        /// Reads the adapter's own state, so IsRefreshing must be raised around each scan for
        /// bindings to notice.
        /// </summary>
        public bool IsRefreshing => Adapter.IsScanning;

        public ObservableCollection<DeviceListItemViewModel> Devices {get; set;} = new ObservableCollection<DeviceListItemViewModel>();

        private CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// Static, so the iOS two-pass state is shared by every instance.
        /// </summary>
        private static bool firstScan = false;

        public ScanViewModel(IBluetoothLE bluetoothLe, IAdapter adapter, ISettings settings, IUserDialogs userDialogs): base(adapter) {
            Devices.Clear();

            Adapter = adapter;
            Adapter.ScanTimeout = 5000;
            Adapter.DeviceDiscovered -= OnDeviceDiscovered;
            Adapter.ScanTimeoutElapsed -= Adapter_ScanTimeoutElapsed;
            Adapter.DeviceDiscovered += OnDeviceDiscovered;
            Adapter.ScanTimeoutElapsed += Adapter_ScanTimeoutElapsed;
            ScanForDevices();
        }

        public RelayCommand ScanCommand => new RelayCommand(() => ScanForDevices());

        public override void Resume()
        {
            base.Resume();
        }

        /// <summary>
        /// On any status but Granted, it alerts, opens the app's settings page and returns false,
        /// so no scan starts.
        /// </summary>
        public async Task<bool> HasCorrectPermissions()
        {
            var status = await DependencyService.Get<IPlatformHelpers>(DependencyFetchTarget.GlobalInstance).CheckAndRequestBluetoothPermissions();
            if (status != PermissionStatus.Granted)
            {
                await Dialogs.AlertAsync("Permission denied. Not scanning.");
                Xamarin.Essentials.AppInfo.ShowSettingsUI();
                return false;
            }

            return true;
        }

        private async void ScanForDevices()
        {
            try {
                if (!await HasCorrectPermissions()) return;

                if (IsRefreshing) return;

                Devices.Clear();

                // On iOS the first pass is shortened to 2000 ms and flagged so its discoveries are
                // dropped.
                if (Device.RuntimePlatform == "iOS") {
                    firstScan = true;
                    Adapter.ScanTimeout = 2000;
                }

                RaiseProperty("Devices");

                _cancellationTokenSource = new CancellationTokenSource();
                RaiseProperty("IsRefreshing");
                // Raised before and after the awaited scan so a refresh indicator follows its
                // start and end.
                await Adapter.StartScanningForDevicesAsync();
                RaiseProperty("IsRefreshing");
            }
            catch (Exception e) {
                Dialogs.Alert(e.Message);
            }
        }

        /// <summary>
        /// Second iOS pass: clears the flag so discoveries are kept and restores the 5000 ms
        /// timeout.
        /// </summary>
        private async void SecondScanForDevices()
        {
            try {
                if (IsRefreshing) return;

                firstScan = false;

                Adapter.ScanTimeout = 5000;

                _cancellationTokenSource = new CancellationTokenSource();
                RaiseProperty("IsRefreshing");
                await Adapter.StartScanningForDevicesAsync(_cancellationTokenSource.Token);
                RaiseProperty("IsRefreshing");
            }
            catch (Exception e) {
                Dialogs.Alert(e.Message);
            }
        }

        private void AddOrUpdateDevice(IDevice device)
        {
            // The list is bound to the UI, so changes are posted to the main thread. A known Id
            // only refreshes its existing entry.
            Device.BeginInvokeOnMainThread(() => {
                                               var vm = Devices.FirstOrDefault(d => d.Device.Id == device.Id);
                                               if (vm != null) {
                                                   vm.Update();
                                                   return;
                                               }


                                               // Adds only named devices whose upper-cased name
                                               // contains the filter text; unnamed devices are
                                               // never listed.
                                               if ((device.Name != null) && device.Name.ToUpper().Contains("CYBENIA")) Devices.Add(new DeviceListItemViewModel(device));
                                           });
        }

        private void OnDeviceDiscovered(object sender, DeviceEventArgs args)
        {
            if (!firstScan)
            {
                AddOrUpdateDevice(args.Device);
                RaiseProperty("Devices");
            }
        }

        private void Adapter_ScanTimeoutElapsed(object sender, System.EventArgs e)
        {
            RaiseProperty("IsRefreshing");

            // Only the end of the flagged iOS first pass chains into the second.
            if ((Device.RuntimePlatform == "iOS") && firstScan)
            {
                firstScan = false;
                SecondScanForDevices();
            }
        }

        /// <summary>
        /// Static, so the selection outlives the page and is shared by every ScanViewModel.
        /// </summary>
        public static DeviceListItemViewModel selecteddevice { get; set; }

        public DeviceListItemViewModel SelectedDevice
        {
            get => selecteddevice;
            set => selecteddevice = value;
        }
    }
}
