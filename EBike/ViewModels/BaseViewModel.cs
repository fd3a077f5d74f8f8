/*
 * Connects to a Bluetooth LE bike device through Plugin.BLE and wraps the connection in a Services
 * object. It turns the values that object reports into trip time, distance, speed, consumption and
 * remaining-range figures, and drives assist modes on the device. Nearly all state is static, so
 * every derived view model shares one connection, one BikeSettings record, one set of timers and
 * one set of counters. Call order matters: LoadSettings calls into BikeServices, so a connection
 * must exist first, and the averaging handlers need BikeSettings. RunMainThread then subscribes
 * AverageCalculate and AverageCalculate30s to the service's update events and starts DataThread,
 * while RunTimeTrip starts the timers that accumulate trip time. Mode and assist writes are read
 * back for confirmation, and the font, night-mode and log properties raise change notifications
 * through RaiseProperty.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using System.Diagnostics;

using Xamarin.Forms;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.Exceptions;
using Plugin.BLE.Abstractions.EventArgs;
using Plugin.Settings.Abstractions;

using Acr.UserDialogs;

using EBike;
using EBike.Controls;
using EBike.Services;
using EBike.Model;
using EBike.Helpers;
using LocalResources = EBike.Resources;
using static Xamarin.Essentials.Permissions;
using Xamarin.Essentials;

namespace EBike.ViewModels
{
    /// <summary>
    /// Base class for the app's view models; because its fields are mostly static, constructing
    /// another derived instance does not reset the connection, settings or counters.
    /// </summary>
    public class BaseViewModel : Mvvmicro.ViewModelBase
    {
        /// <summary>
        /// Shared by all instances and set by the constructors that receive them; BLEState,
        /// IsStateOn and GetStateText dereference BluetoothLe without a null check, while GetState
        /// guards against null.
        /// </summary>
        public static IBluetoothLE BluetoothLe;
        public static IAdapter Adapter;

        #region Lock data
        public static bool LockOperation = false;
        #endregion

        #region Running Tasks
        /// <summary>
        /// isRunTimer is the return value of both Device.StartTimer callbacks, so clearing it stops
        /// them at their next tick; isRunMain gates the main data loop and a second RunMainThread
        /// start.
        /// </summary>
        static bool isRunTimer = false;
        static bool isRunMain = false;
        static bool isPauseTimer = false;
        static Task MainTask = null;
        static Task<bool> Read = null;
        /// <summary>
        /// starttime marks the start of the current running stretch; OnTimer adds the seconds since
        /// it to PreviousTripTime to get CurrentTripTime.
        /// </summary>
        static DateTime starttime;
        static DateTime endtime;
        /// <summary>
        /// Start of the current 30-second window used by AverageCalculate30s.
        /// </summary>
        static DateTime start30time;
        #endregion
        #region Data parameters
        protected static IUserDialogs Dialogs { get; set; }
        /// <summary>
        /// Set after a successful known-device connection, from the connected IDevice.
        /// </summary>
        public static DeviceListItemViewModel selecteddevice { get; set; }
        public static EBike.Model.DeviceRecord selecteddevicerec { get; set; }
        /// <summary>
        /// Single shared Services wrapper for the connected device; most members dereference it
        /// directly, so they need a connection first.
        /// </summary>
        public static Services BikeServices;

        /// <summary>
        /// Instance flag: the first AverageCalculate call with a valid battery reading seeds the
        /// range estimate from the stored per-km history, then clears this flag.
        /// </summary>
        bool isFirst = true;
        /// <summary>
        /// Storage wrapper built in LoadSettings; SaveSettings writes BikeSettings back through it.
        /// </summary>
        static DeviceSettings settings = null;
        public static DeviceRecord BikeSettings = null;
        /// <summary>
        /// Per-instance accumulators: Distance100m and DeltaTime100m cover roughly 100 m of travel,
        /// DeltaTime1km covers the current 1 km consumption sample, and the last three feed the
        /// 30-second consumption average.
        /// </summary>
        private double AverageSpeedmsec = 0;
        private double Distance100m = 0;
        private double DeltaTime100m = 0;
        private double DeltaTime1km = 0;
        /// <summary>
        /// oneKmRC collects metres toward the next 1 km consumption sample; indexRC is the next
        /// slot in the ten-entry history of per-km consumption values and wraps back to 0 at 10.
        /// </summary>
        public static double oneKm = 0;
        public static double oneKmRC = 0;
        public static int indexRC = 0;
        public static double Array_Factor = 0;
        /// <summary>
        /// Old_Factor starts at 0.25, the same fallback consumption per km used when no history
        /// exists.
        /// </summary>
        public static double Old_Factor = 0.25;
        private double AverageRemainingBatteryCapacity = 0;
        int CountAverageRemainingBatteryCapacity = 0;
        double RemainingBatteryCapacityPrev = 0;
        #endregion
        #region Navigation
        public static INavigation _navigation;
        CancellationTokenSource tokenSource = null;
        protected bool isUserCancel = false;
        bool tryfinddevice = false;

        #endregion
        #region Connect

        /// <summary>
        /// Each connection path keeps its own token source; onCancel cancels tokenforConnection and
        /// tokenSource, and onCancelBonding cancels tokenforAndroidbonding.
        /// </summary>
        CancellationTokenSource tokenforAndroidbonding = null;
        CancellationTokenSource tokenforConnection = null;
        CancellationTokenSource tokenforRead = null;
        /// <summary>
        /// Serializes concurrent calls to Lostconnection.
        /// </summary>
        static object LockLost = new object();
        bool _useAutoConnect = false;
        CancellationTokenSource _cancellationTokenSource = null;
        /// <summary>
        /// Id of the device being looked for; OnDeviceDiscovered compares each discovered device
        /// with it.
        /// </summary>
        private Guid bondguid;
        public static bool OnConnect = false;
        bool connectionLostGlobal = false;
        bool connectionLostiOS = false;
        CancellationTokenSource tokenformainthread = null;

        #endregion
        #region Settings
        /// <summary>
        /// Base font size shared by all instances; every other font property is derived from it.
        /// </summary>
        private static double fLarge = 24;
        private static string devicename = "";

        #endregion
        #region Constructors
        /// <summary>
        /// isSpeedOrEco is recomputed whenever BikeModeType is read and decides which assist name
        /// GlobalAssitName returns; IsSetDistance adds 16 to the reported mode type.
        /// </summary>
        public static bool isSpeedOrEco = false;
        public static bool IsSetDistance = false;
        public static bool Result = false;
        private static Color baseBackGroundColor = Color.Black;
        #endregion
        #region Main properties

        public BaseViewModel()
        {
        }

        /// <summary>
        /// Each constructor overwrites the shared static Adapter (and Dialogs or BluetoothLe where
        /// given), so the most recently built view model sets them for every instance; the
        /// ISettings argument is not stored here.
        /// </summary>
        public BaseViewModel(IAdapter adapter)
        {
            Adapter = adapter;
        }

        public BaseViewModel(IAdapter adapter, ISettings settings, IUserDialogs userDialogs)
        {
            Adapter = adapter;
            Dialogs = userDialogs;
        }

        public BaseViewModel(IBluetoothLE bluetoothLe, IAdapter adapter, ISettings settings, IUserDialogs userDialogs)
             : this(adapter, settings, userDialogs)
        {
            BluetoothLe = bluetoothLe;
        }
        #endregion
        #region Global Events
        /// <summary>
        /// Lets bindings re-read BLEState when the adapter state changes.
        /// </summary>
        void BluetoothLe_StateChanged(object sender, BluetoothStateChangedArgs e)
        {
            RaiseProperty("BLEState");
        }

        public bool BLEState { get { return BluetoothLe.State == BluetoothState.On; } }

        public bool IsStateOn { get { return BluetoothLe.IsOn; } }

        public string StateText { get { return GetStateText(); } }

        /// <summary>
        /// Lifecycle hooks declared virtual so derived view models can supply behaviour; the base
        /// bodies do nothing.
        /// </summary>
        public virtual void Resume()
        {
            try
            {
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Stores the navigation stack in a static field, so the last caller's navigator is used by
        /// every page command in all instances.
        /// </summary>
        public void SetNavigator(INavigation navigation)
        {
            _navigation = navigation;
        }
        public async Task BackButtonPressed()
        {
            await _navigation.PopAsync(true);
        }
        /// <summary>
        /// Returns the UI to the root page after a lost connection; the pop is started but not
        /// awaited, so the lock covers only starting it, and exceptions are swallowed.
        /// </summary>
        public void Lostconnection()
        {
            try
            {
                lock (LockLost)
                {
                    _navigation.PopToRootAsync( true);
                    return;
                }
            }
            catch (Exception ex)
            {
                return;
            }

        }
        public virtual void Suspend()
        {
            try
            {
            }
            catch (Exception ex)
            {
            }
        }

        public virtual void Stop()
        {
            try
            {
            }
            catch (Exception ex)
            {
            }
        }

        public virtual void Sleep()
        {
            try
            {
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// All font scales derive from FontSizeLarge; with the default 24, MediumLarge is 36,
        /// BigLarge about 41.3 and HugeLarge about 82.6.
        /// </summary>
        public double FontSizeMediumLarge { get { return FontSizeLarge * 1.5; } }
        public double FontSizeBigLarge { get { return FontSizeLarge * 1.72f; } }
        public double FontMapBigSpeed { get { return FontSizeLarge * 2.1397f; } }
        public double FontMapSmallSpped { get { return FontSizeLarge * 0.6877f; } }
        public double FontMainBigSpeed { get { return FontSizeLarge * 4.58507f; } }
        public double FontMainSmallSpeed { get { return FontSizeLarge * 1.5283f; } }
        public double FontSizeHugeLarge { get { return FontSizeLarge * 3.44f; } }
        public double FontSizeLarge
        {
            get => fLarge;
            // Every derived font property must be re-raised here because none of them has its own
            // setter; a new derived size needs adding to this list.
            set
            {
                fLarge = value;
                RaiseProperty(nameof(FontSizeLarge));
                RaiseProperty(nameof(FontSizeMedium));
                RaiseProperty(nameof(FontSizeSmall));
                RaiseProperty(nameof(FontSizeBigLarge));
                RaiseProperty(nameof(FontSizeHugeLarge));
                RaiseProperties(nameof(FontSizeMicro), nameof(FontSizeMediumLarge), nameof(FontMapBigSpeed), nameof(FontMapSmallSpped), nameof(FontMainBigSpeed), nameof(FontMainSmallSpeed));
            }
        }
        #endregion
        /// <summary>
        /// Each smaller step divides by 1.25: from 24 the medium, small and micro sizes are 19.2,
        /// 15.36 and 12.288.
        /// </summary>
        public double FontSizeMedium { get { return FontSizeLarge / 1.25; } }
        public double FontSizeSmall { get { return FontSizeMedium / 1.25; } }
        public double FontSizeMicro { get { return FontSizeSmall / 1.25; } }

        #region Service

        /// <summary>
        /// A null BluetoothLe is reported as TurningOff rather than throwing, unlike BLEState and
        /// GetStateText.
        /// </summary>
        public BluetoothState GetState()
        {
            if (BluetoothLe == null)
            {
                return BluetoothState.TurningOff;
            }
            return BluetoothLe.State;
        }

        /// <summary>
        /// Maps each BluetoothState to a fixed English message; unrecognised values fall back to
        /// the Unknown text.
        /// </summary>
        public string GetStateText()
        {
            switch (BluetoothLe.State)
            {
                case BluetoothState.Unknown:
                    return "Unknown BLE state.";
                case BluetoothState.Unavailable:
                    return "BLE is not available on this device.";
                case BluetoothState.Unauthorized:
                    return "You are not allowed to use EBike.";
                case BluetoothState.TurningOn:
                    return "BLE is warming up, please wait.";
                case BluetoothState.On:
                    return "BLE is on.";
                case BluetoothState.TurningOff:
                    return "BLE is turning off. That's sad!";
                case BluetoothState.Off:
                    return "BLE is off. Turn it on!";
                default:
                    return "Unknown BLE state.";
            }
        }

        #endregion
        #region Connect device

        /// <summary>
        /// Connects to a device chosen from a scan list, with a 30-second cancellation deadline and
        /// a cancellable progress dialog.
        /// </summary>
        public async Task<bool> ConnectDeviceAsync(DeviceListItemViewModel device, bool showPrompt = true)
        {
            tokenSource = new CancellationTokenSource();

            try
            {
                tokenSource.CancelAfter(30000);

                var config = new ProgressDialogConfig()
                {
                    Title = string.Format(LocalResources.Message_connecting, device.Name),
                    CancelText = LocalResources.Button_cancel,
                    IsDeterministic = false,
                    OnCancel = onCancel
                };
                using (var progress = Dialogs.Progress(config))
                {
                    progress.Show();
                    // Requests a high connection interval before connecting.
                    device.Device.UpdateConnectionInterval(ConnectionInterval.High);
                    await Adapter.ConnectToDeviceAsync(device.Device, new ConnectParameters(UseAutoConnect, forceBleTransport: true), tokenSource.Token);
                    // Short pause before the connection state is checked.
                    await Task.Delay(50);
                    // When connected, reads the first characteristic of one fixed service; a
                    // failure in the service lookup or the read goes to the catch block and makes
                    // the method return false.
                    if (device.Device.State == DeviceState.Connected)
                    {
                        var service = await device.Device.GetServiceAsync(Guid.Parse("00010001-0000-1000-8000-AF83A6E0CF4D"));
                        var characteristics = await service.GetCharacteristicsAsync();
                        var value = await characteristics[0].ReadAsync();
                    }
                    progress.Dispose();
                }

                // True is returned whenever no exception occurs, even if the device did not reach
                // the Connected state.
                return true;
            }
            catch (Exception ex)
            {
                // Without cancellation the error is reported as a connection error; with
                // cancellation that did not come from the user (the 30-second deadline) it is
                // reported as a timeout; user cancellation stays silent.
                if (!tokenSource.IsCancellationRequested)
                {
                    Dialogs.Alert(ex.Message, LocalResources.Message_Connectionerror, null);
                }
                if (!isUserCancel && tokenSource.IsCancellationRequested)
                {
                    Dialogs.Alert(ex.Message, LocalResources.Message_Connectiontimeout, null);
                }
                return false;
            }
            finally
            {
                Dialogs.HideLoading();
                // The list item is refreshed only when the attempt was not cancelled.
                if (!tokenSource.IsCancellationRequested)
                {
                    device.Update();
                }

            }
        }

        /// <summary>
        /// Connects to a device already known by Guid and, on Android and iOS, also builds
        /// BikeServices and verifies both services and both characteristic sets before returning
        /// true; other platforms use a paired-device lookup and a bonding scan instead.
        /// </summary>
        public async Task<bool> ConnectToKnownDeviceAsync(DeviceRecord device, bool showPrompt = true)
        {
            DeviceName = device.Name;
            bondguid = device.Guid;
            isUserCancel = false;

            bool result = false;

            IProgressDialog progress;

            // Android path: connect, then load services and characteristics, with cancellation
            // checked after each stage.
            if (Device.RuntimePlatform == "Android")
            {
                try
                {
                    Stopwatch timer = new Stopwatch();
                    timer.Start();
                    tokenforConnection = new CancellationTokenSource();
                    // Android API levels 21 and 22 get a 9-second deadline; later versions get 60
                    // seconds.
                    if (App.VersionAndroid == 21 || App.VersionAndroid == 22)
                    {
                        tokenforConnection.CancelAfter(9000);

                    }
                    else
                    {
                        tokenforConnection.CancelAfter(60000);

                    }

                    // On API level 22 and below UseAutoConnect is switched on; it stays on for
                    // later calls from this instance because nothing here switches it back.
                    if (App.VersionAndroid <= 22)
                    {
                        UseAutoConnect = true;
                    }
                    ProgressDialogConfig config = new ProgressDialogConfig()
                    {
                        Title = string.Format(LocalResources.Message_connecting, device.Name),
                        CancelText = LocalResources.Button_cancel,
                        IsDeterministic = false,
                        OnCancel = onCancel
                    };
                    progress = Dialogs.Progress(config);

                    {
                        IDevice knowdevice = null;

                        try
                        {
                            progress.Show();
                            knowdevice = await Adapter.ConnectToKnownDeviceAsync(device.Guid, new ConnectParameters(UseAutoConnect, forceBleTransport: true), tokenforConnection.Token);
                            // A device returned in any state other than Connected is reported as a
                            // connection error.
                            result = knowdevice.State == DeviceState.Connected;
                            Adapter.GetSystemConnectedOrPairedDevices();
                            if (!result)
                            {
                                Dialogs.Alert(LocalResources.Message_Connectionerror2, LocalResources.Message_Connectionerror, null);
                                return false;
                            }
                            // If the deadline or the user cancelled while connecting, the link is
                            // dropped and a 2-second scan runs under a "Waiting" spinner before
                            // false is returned.
                            if (tokenforConnection.IsCancellationRequested)
                            {
                                if (knowdevice.State == DeviceState.Connected)
                                {
                                    await Adapter.DisconnectDeviceAsync(knowdevice);
                                }
                                Dialogs.Loading("Waiting");
                                Adapter.ScanTimeout = 2000;
                                await Adapter.StartScanningForDevicesAsync();
                                Dialogs.HideLoading();
                                return false;
                            }

                            // Replaces the shared BikeServices for the new device; the one-second
                            // pause separates service discovery from loading characteristics.
                            BikeServices = new Services(knowdevice);
                            await BikeServices.GetService();
                            BikeServices.DeviceName = DeviceName;
                            await Task.Delay(1000);
                            await BikeServices.LoadCharacteristics();
                            progress.Dispose();


                            // All four of the service and characteristic properties are required;
                            // if any is missing, the device is disconnected and the attempt fails.
                            if (
                                BikeServices.ServiceBtoM == null ||
                                BikeServices.ServiceMtoB == null ||
                                BikeServices.Characteristics_BtoM == null ||
                                BikeServices.Characteristics_MtoB == null)
                            {
                                
                                if (knowdevice.State == DeviceState.Connected)
                                {
                                    await Adapter.DisconnectDeviceAsync(knowdevice);
                                }
                                Dialogs.Alert(LocalResources.Message_Connectionerror2, LocalResources.Message_Connectionerror, null);
                                return false;
                            }
                            BikeServices.DeviceName = DeviceName;
                            // Cancellation is checked again after the slow service loading, using
                            // the same disconnect-and-rescan sequence.
                            if (tokenforConnection.IsCancellationRequested)
                            {
                               
                                if (knowdevice.State == DeviceState.Connected)
                                {
                                    await Adapter.DisconnectDeviceAsync(knowdevice);
                                }
                                Dialogs.Loading("Waiting");
                                Adapter.ScanTimeout = 2000;
                                await Adapter.StartScanningForDevicesAsync();
                                Dialogs.HideLoading();
                                return false;

                            }
                            // Clears both assist-mode labels so the display starts blank for the
                            // new connection.
                            selecteddevice = new DeviceListItemViewModel(knowdevice);
                            if (knowdevice.State == DeviceState.Connected)
                            {
                                GlobalAssitName = "";
                                GlobalAssitName2 = "";
                                return true;
                            }
                            else
                            {
                                Dialogs.Alert(LocalResources.Message_Connectionerror2, LocalResources.Message_Connectionerror, null);
                                return false;

                            }
                        }
                        catch (Exception ex)
                        {
                            timer.Stop();
                            // An exception whose message contains "133" triggers a 2-second rescan
                            // before the error is handled further.
                            if (ex.Message.Contains("133"))
                            {
                                Adapter.ScanTimeout = 2000;
                                await Adapter.StartScanningForDevicesAsync();
                            }
                            // On cancellation the partly connected device is disconnected and a
                            // short rescan runs; the exception is then rethrown so the outer catch
                            // shows the dialog.
                            if (tokenforConnection.IsCancellationRequested)
                            {

                                if (knowdevice != null && knowdevice.State == DeviceState.Connected)
                                {
                                    await Adapter.DisconnectDeviceAsync(knowdevice);
                                }
                                Dialogs.Loading("Waiting");
                                Adapter.ScanTimeout = 2000;
                                await Adapter.StartScanningForDevicesAsync();
                                Dialogs.HideLoading();
                                progress.Dispose();
                            }
                            throw;
                        }
                        finally
                        {
                            if (progress != null)
                                progress.Dispose();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Errors are shown only when the user did not press Cancel; a cancelled token
                    // without user action means the deadline expired, so the timeout message is
                    // used.
                    if (!isUserCancel)
                    {
                        if (tokenforConnection.IsCancellationRequested)
                        {
                            Dialogs.Alert("Timeout of connection\r\nPerhaps this is not bond to the device\r\nPlease make the device visible", LocalResources.Message_Connectionerror, null);
                        }
                        else
                        {
                            Dialogs.Alert(LocalResources.Message_Connectionerror2, LocalResources.Message_Connectionerror, null);
                        }
                    }
                    result = false;
                }

                // On success a loading spinner is left showing; it stays up until a later
                // HideLoading call, such as the one at the end of DataThread.
                if (result)
                {

                    Dialogs.ShowLoading(LocalResources.Message_loading, MaskType.Gradient);
                }
                GlobalAssitName = "";
                GlobalAssitName2 = "";

                return result;
            }
            else if (Device.RuntimePlatform == "iOS")
            {


                // iOS path: first and last record the device state before and after a 5-second
                // wait, to spot a link that the system drops right after connecting.
                DeviceState first = DeviceState.Disconnected;
                DeviceState last = DeviceState.Disconnected;
                try
                {
                    tokenforConnection = new CancellationTokenSource();
                    // tokenforConnection gives a 20-second deadline; if it fires during the wait,
                    // Task.Delay throws and the outer catch reports a timeout.
                    tokenforConnection.CancelAfter(20000);
                    tokenforRead = new CancellationTokenSource();
                    tokenforRead.CancelAfter(7000);
                    ProgressDialogConfig config = new ProgressDialogConfig()
                    {
                        Title = string.Format(LocalResources.Message_connecting, device.Name),
                        CancelText = LocalResources.Button_cancel,
                        IsDeterministic = false,
                        OnCancel = onCancel
                    };
                    progress = Dialogs.Progress(config);
                    using (progress)
                    {
                        progress.Show();
                        IDevice knowdevice = null;
                        try
                        {
                            
                             knowdevice = await Adapter.ConnectToKnownDeviceAsync(device.Guid, new ConnectParameters(UseAutoConnect, forceBleTransport: true), tokenforConnection.Token);

                            // If the token is already cancelled when the connect call returns,
                            // result is false and the wait is skipped.
                            if (tokenforConnection.Token.IsCancellationRequested)
                            {
                                result = false;
                            }
                            else
                            {
                                first = knowdevice.State;
                                await Task.Delay(5000, tokenforConnection.Token);

                                if (tokenforConnection.Token.IsCancellationRequested)
                                {
                                    result = false;
                                }
                                else
                                {
                                    last = knowdevice.State;
                                    // Connected first and disconnected five seconds later produces
                                    // the pairing-list hint before the normal failure path.
                                    if (first == DeviceState.Connected && last == DeviceState.Disconnected)
                                    {
                                        Dialogs.Alert("Perhaps this is not bond to the device\r\nPlease make the device visible and cleaning pairing list", LocalResources.Message_Connectionerror, null);
                                    }

                                    result = knowdevice.State == DeviceState.Connected;

                                    if (result)
                                    {
                                        BikeServices = new Services(knowdevice);
                                        BikeServices.DeviceName = DeviceName;
                                        await BikeServices.GetService();
                                        await Task.Delay(1000);
                                        await BikeServices.LoadCharacteristics();
                                        progress.Dispose();
                                        if (
                                            BikeServices.ServiceBtoM == null || BikeServices.ServiceMtoB == null || BikeServices.Characteristics_BtoM == null || BikeServices.Characteristics_MtoB == null)
                                        {
                                            if (knowdevice.State == DeviceState.Connected)
                                            {
                                                await Adapter.DisconnectDeviceAsync(knowdevice);
                                            }
                                            Dialogs.Alert(LocalResources.Message_Connectionerror2, LocalResources.Message_Connectionerror, null);
                                            return false;
                                        }

                                        selecteddevice = new DeviceListItemViewModel(knowdevice);

                                    }
                                }
                            }
                           
                            // The final result is taken from the device state once more, so it
                            // reflects the state after service loading.
                            result = knowdevice.State == DeviceState.Connected;
                            if (!result)
                            {
                                Dialogs.Alert(LocalResources.Message_Connectionerror2, LocalResources.Message_Connectionerror, null);
                            }

                        }
                        catch (DeviceConnectionException ex)
                        {
                            result = false;
                            throw;
                        }
                        catch (Exception ex)
                        {
                            result = false;
                            throw;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // As on Android, a cancelled connection token selects the timeout message;
                    // unlike Android, this branch shows the dialog even after a user cancel.
                    if (tokenforConnection.IsCancellationRequested)
                    {
                        Dialogs.Alert("Timeout of connection\r\nPerhaps this is not bond to the device\r\nPlease make the device visible", LocalResources.Message_Connectionerror, null);
                    }
                    else
                    {
                        Dialogs.Alert(LocalResources.Message_Connectionerror2, LocalResources.Message_Connectionerror, null);
                    }

                    result = false;
                }
                GlobalAssitName = "";
                GlobalAssitName2 = "";
                return result;
            }
            // Fallback for platforms other than Android and iOS: find the device among the
            // system's connected or paired devices and connect to it.
            DeviceListItemViewModel mydevice = null;

            tokenSource = new CancellationTokenSource();
            if (App.VersionAndroid == 21 || App.VersionAndroid == 22)
            {
                tokenforConnection.CancelAfter(7000);
            }
            else
            {
                tokenSource.CancelAfter(20000);
            }

            ProgressDialogConfig config2 = new ProgressDialogConfig()
            {
                Title = string.Format(LocalResources.Message_connecting, device.Name),
                CancelText = LocalResources.Button_cancel,
                IsDeterministic = false,
                OnCancel = onCancel
            };
            using (var progress2 = Dialogs.Progress(config2))
            {
                try
                {
                    progress2.Show();
                    // First throws when no paired device has the requested Guid; the catch below
                    // turns that, like an empty list, into a bonding scan and a false result.
                    var paired = Adapter.GetSystemConnectedOrPairedDevices();
                    var systemdevices = paired.Select(d => new DeviceListItemViewModel(d)).ToList();
                    if (systemdevices != null && systemdevices.Count > 0)
                    {
                        mydevice = systemdevices.First(d => d.Id.Equals(device.Guid));
                        progress2.Hide();
                    }
                    else
                    {
                        // StartBondingDevice only begins scanning; the pairing connection happens
                        // later in OnDeviceDiscovered, so this call returns false straight away.
                        StartBondingDevice(device.Guid);

                        progress2.Hide();
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    StartBondingDevice(device.Guid);
                    progress2.Hide();
                    return false;
                }
            };
            tokenSource = new CancellationTokenSource();
            try
            {
                if (App.VersionAndroid == 21 || App.VersionAndroid == 22)
                {
                    tokenforConnection.CancelAfter(7000);
                }
                else
                {
                    // Second attempt with a 30-second deadline on a fresh token source.
                    tokenSource.CancelAfter(30000);
                }
                var config = new ProgressDialogConfig()
                {
                    Title = string.Format(LocalResources.Message_connecting, device.Name),
                    CancelText = LocalResources.Button_cancel,
                    IsDeterministic = false,
                    OnCancel = onCancel
                };
                using (progress = Dialogs.Progress(config))
                {
                    progress.Show();

                    if (mydevice != null)
                    {
                        await Adapter.ConnectToDeviceAsync(mydevice.Device, new ConnectParameters(UseAutoConnect, forceBleTransport: true), tokenSource.Token);
                    }

                    progress.Dispose();
                }
                // Returns true once the connect call completes without an exception; its error
                // messages mirror ConnectDeviceAsync, with fixed English text.
                return true;
            }
            catch (Exception ex)
            {
                if (!tokenSource.IsCancellationRequested)
                {
                    Dialogs.Alert("Bike is off, Out of range or Connected to another device", "Connection error", null);
                }
                if (!isUserCancel && tokenSource.IsCancellationRequested)
                {
                    Dialogs.Alert(ex.Message, "Connection timeout", null);
                }
                return false;
            }
            finally
            {
                Dialogs.HideLoading();
            }
        }
        /// <summary>
        /// Loads the stored record for ID into the shared BikeSettings and pushes the settings to
        /// BikeServices, so a connection must already exist; brightness is applied only on Android.
        /// </summary>
        public void LoadSettings(ISettings _settings, string ID)
        {
            settings = new DeviceSettings(_settings);
            if (settings != null)
            {
                BikeSettings = settings.GetRecord(ID);
                BikeSettings.UpdateArraysFactors();
                BikeServices.UpdateSetting(settings);
                if (Device.RuntimePlatform == "Android")
                    SetBrightness();
            }
        }

        /// <summary>
        /// Progress-dialog cancel handler: isUserCancel suppresses the error dialogs that the
        /// resulting cancellation would otherwise show.
        /// </summary>
        void onCancel()
        {
            isUserCancel = true;
            tokenforConnection?.Cancel();
            tokenSource?.Cancel();
        }
        /// <summary>
        /// Assumes a bonding token source has been created; this method does not create one.
        /// </summary>
        void onCancelBonding()
        {
            isUserCancel = true;
            tokenforAndroidbonding.Cancel();
        }

        /// <summary>
        /// Passed to every ConnectParameters built in this class.
        /// </summary>
        public bool UseAutoConnect
        {
            get => _useAutoConnect;
            set
            {
                if (_useAutoConnect == value)
                    return;
                _useAutoConnect = value;
            }
        }
        /// <summary>
        /// Starts a scan for the device with the given Guid; connection work continues in
        /// OnDeviceDiscovered and Adapter_ScanTimeoutElapsed.
        /// </summary>
        void StartBondingDevice(Guid guid)
        {

            try
            {
                bondguid = guid;
                // Removing before adding keeps exactly one subscription of each handler, however
                // often bonding is restarted.
                Adapter.DeviceDiscovered -= OnDeviceDiscovered;
                Adapter.ScanTimeoutElapsed -= Adapter_ScanTimeoutElapsed;
                Adapter.DeviceDiscovered += OnDeviceDiscovered;
                Adapter.ScanTimeoutElapsed += Adapter_ScanTimeoutElapsed;
                tryfinddevice = true;
                _cancellationTokenSource = new CancellationTokenSource();
                // Not awaited, so this returns while the scan runs; scan errors are not observed
                // here.
                Adapter.StartScanningForDevicesAsync(cancellationToken: _cancellationTokenSource.Token);
            }
            catch (Exception ex)
            {
            }
        }

        public string DeviceName
        {
            get => devicename;
            set
            {
                devicename = value;
            }
        }

        /// <summary>
        /// Reacts only to the device being bonded: stops the scan, then connects on a background
        /// task with a 30-second token so the pairing can complete.
        /// </summary>
        private async void OnDeviceDiscovered(object sender, DeviceEventArgs args)
        {
            if (args.Device.Id.Equals(bondguid))
            {


                tryfinddevice = false;
                await Adapter.StopScanningForDevicesAsync();
                tokenSource = new CancellationTokenSource();
                tokenSource.CancelAfter(30000);
                // The task is not awaited, so the event handler returns immediately; the progress
                // dialog and alerts come from the background task.
                Task.Run(async () =>
                {
                    var retry = 0;
                    ProgressDialogConfig config = new ProgressDialogConfig()
                    {
                        Title = string.Format("Pairing to\r\n{0}\r\n{1}\r\n", args.Device.Name, args.Device.Id),
                        CancelText = "Cancel",
                        IsDeterministic = false,
                        OnCancel = onCancel
                    };
                    using (var progress = Dialogs.Progress(config))
                    {
                        progress.Show();
                        try
                        {
                            // After connecting, the state is sampled before and after a 5.5-second
                            // wait; a device that has dropped by then gets one more connect with a
                            // 3-second wait.
                            await Adapter.ConnectToDeviceAsync(args.Device, new ConnectParameters(UseAutoConnect, forceBleTransport: true), tokenSource.Token);
                            var prev = args.Device.State;
                            await Task.Delay(5500);
                            var current = args.Device.State;
                            if (current == DeviceState.Disconnected)
                            {
                                await Adapter.ConnectToDeviceAsync(args.Device, new ConnectParameters(UseAutoConnect, forceBleTransport: true), tokenSource.Token);
                                prev = args.Device.State;
                                await Task.Delay(3000);
                                current = args.Device.State;
                            }
                            // A link that was connected or connecting and then dropped leads to a
                            // request to delete the device from the pairing list.
                            if (prev == DeviceState.Connected || prev == DeviceState.Connecting)
                            {
                                if (current == DeviceState.Disconnected)
                                {
                                    Dialogs.Alert("It is necessary to make pairing.\r\nPlease delete device from pairing list", "Connection error", null);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // retry starts at 0 in each task, so the iOS "Code=8" visibility alert
                            // is shown on the first exception of each attempt.
                            retry++;
                            if (Device.RuntimePlatform == "iOS" && retry == 1 && ex.Message.Contains("Code=8"))
                            {
                                Dialogs.Alert(args.Device.Name + " is not visible");
                            }
                        }

                        progress.Dispose();
                    }
                }, tokenSource.Token);
            }
        }

        /// <summary>
        /// Unsubscribes both scan handlers; if the device was never found (tryfinddevice still
        /// true), the user is told it is not visible.
        /// </summary>
        private void Adapter_ScanTimeoutElapsed(object sender, EventArgs e)
        {
            Adapter.DeviceDiscovered -= OnDeviceDiscovered;
            Adapter.ScanTimeoutElapsed -= Adapter_ScanTimeoutElapsed;
            if (tryfinddevice)
                Dialogs.Alert(DeviceName + "\r\nis not visible");
        }

        #endregion

        #region User Interface
        /// <summary>
        /// Applies the stored day or night brightness; values above 1000 mean automatic brightness
        /// with level value minus 1000, so 1128 gives level 128 with auto on and 200 gives level
        /// 200 with auto off.
        /// </summary>
        public void SetBrightness()
        {
            if (BikeSettings.NigthMode)
            {
                if (BikeSettings.SystemBrightnessNigth > 1000)
                {
                    DependencyService.Get<IBrightnessScreen>().Brightness = (int)BikeSettings.SystemBrightnessNigth - 1000;
                }
                else
                {
                    DependencyService.Get<IBrightnessScreen>().Brightness = (int)BikeSettings.SystemBrightnessNigth;
                }
                DependencyService.Get<IBrightnessScreen>().IsAuto = BikeSettings.SystemBrightnessNigth > 1000;


            }
            else
            {
                if (BikeSettings.SystemBrightness > 1000)
                {
                    DependencyService.Get<IBrightnessScreen>().Brightness = (int)BikeSettings.SystemBrightness - 1000;
                }
                else
                {
                    DependencyService.Get<IBrightnessScreen>().Brightness = (int)BikeSettings.SystemBrightness;
                }
                DependencyService.Get<IBrightnessScreen>().IsAuto = BikeSettings.SystemBrightness > 1000;
            }
        }
        /// <summary>
        /// The getter tolerates a missing BikeSettings, but the setter dereferences it.
        /// </summary>
        public bool NigthMode
        {
            get
            {
                return BikeSettings != null && BikeSettings.NigthMode;
            }
            set
            {
                // Brightness is clamped and applied only when the mode actually changes.
                if (BikeSettings.NigthMode != value)
                {
                    BikeSettings.NigthMode = value;
                    if (BikeSettings.NigthMode)
                    {
                        // Night brightness is capped at 1255, which is automatic mode with level
                        // 255.
                        if (BikeSettings.SystemBrightnessNigth > 1255)
                        {
                            BikeSettings.SystemBrightnessNigth = 1255;
                        }
                        if (BikeSettings.SystemBrightnessNigth > 1000)
                        {
                            DependencyService.Get<IBrightnessScreen>().Brightness = (int)BikeSettings.SystemBrightnessNigth - 1000;
                        }
                        else
                        {
                            DependencyService.Get<IBrightnessScreen>().Brightness = (int)BikeSettings.SystemBrightnessNigth;
                        }
                        DependencyService.Get<IBrightnessScreen>().IsAuto = BikeSettings.SystemBrightnessNigth > 1000;


                    }
                    else
                    {
                        if (BikeSettings.SystemBrightness > 1255)
                        {
                            BikeSettings.SystemBrightness = 1255;
                        }
                        // Day brightness between 256 and 999 is reduced to 255, the manual
                        // maximum.
                        if (BikeSettings.SystemBrightness < 1000 && BikeSettings.SystemBrightness > 255)
                        {
                            BikeSettings.SystemBrightness = 255;
                        }
                        if (BikeSettings.SystemBrightness > 1000)
                        {
                            DependencyService.Get<IBrightnessScreen>().Brightness = (int)BikeSettings.SystemBrightness - 1000;
                        }
                        else
                        {
                            DependencyService.Get<IBrightnessScreen>().Brightness = (int)BikeSettings.SystemBrightness;
                        }
                        DependencyService.Get<IBrightnessScreen>().IsAuto = BikeSettings.SystemBrightness > 1000;
                    }


                }
                // The record is saved and both properties are raised on every set, even when the
                // value did not change.
                SaveSettings();
                RaiseProperty("NightmodeState");
                RaiseProperty("NigthMode");
            }
        }
        /// <summary>
        /// Returns the name of the mode a tap would switch to: "Day mode" while night mode is on.
        /// </summary>
        public string NightmodeState
        {
            get
            {
                if (BikeSettings.NigthMode)
                {
                    return "Day mode";
                }
                return "Night mode";
            }
        }
        public Color BaseBackGroundColor
        {
            get => baseBackGroundColor;
            set
            {
                baseBackGroundColor = value;
                RaiseProperty(nameof(BaseBackGroundColor));
            }
        }
        public bool ConnectionLostGlobal
        {
            get => connectionLostGlobal;
            set
            {
                connectionLostGlobal = value;
                RaiseProperty(nameof(ConnectionLostGlobal));
            }

        }
        public bool ConnectionLostiOS
        {
            get => connectionLostiOS;
            set
            {
                connectionLostiOS = value;
                RaiseProperty(nameof(ConnectionLostiOS));
            }

        }

        /// <summary>
        /// A new Command is built on each read; the page methods below push onto the shared static
        /// navigator.
        /// </summary>
        public Command ShowError => new Command(() => { ErrorShow(); });
        /// <summary>
        /// IsFull is set before the history page is pushed.
        /// </summary>
        public async void ErrorShow()
        {
            IsFull = true;
            await _navigation.PushAsync(new EBike.Pages.HistoryPage());
        }

        public Command ShowAbout => new Command(() => { AboutShow(); });

        public async void AboutShow()
        {
            await _navigation.PushAsync(new EBike.Pages.AboutPage());
        }
        public async void SettingsShow()
        {
            await _navigation.PushAsync(new EBike.Pages.SettingsPage());

        }

        public Command ShowLicense => new Command(() => { LicenseShow(); });
        public async void LicenseShow()
        {

            await _navigation.PushAsync(new EBike.Pages.LicensePage());

        }
        public Command OnTapNight => new Command(() =>
        {
            OnNightTap();

        });
        public void OnNightTap()
        {
            NigthMode = !NigthMode;
        }
        /// <summary>
        /// Reading this also recomputes isSpeedOrEco (true for every mode except NORMAL and
        /// TORQUE), which changes what GlobalAssitName returns.
        /// </summary>
        public static int BikeModeType
        {
            get
            {
                isSpeedOrEco = !(BikeServices.serviceBtoMModel.BikeMode == (int)Constants.BikeMode.NORMAL || BikeServices.serviceBtoMModel.BikeMode == (int)Constants.BikeMode.TORQUE);
                // Bit 16 flags set-distance mode on top of the reported mode, so mode 2 with
                // IsSetDistance on gives 18.
                return BikeServices.serviceBtoMModel.BikeMode | (IsSetDistance ? 16 : 0);
            }
        }
        public bool IsTorgueEnable => BikeServices.serviceBtoMModel.IsTorgue > 0;

        #endregion
        #region Log
 
        /// <summary>
        /// volatile makes each read see the latest reference, but the appends in AddTolog are
        /// separate read and write steps.
        /// </summary>
        private static volatile string baseLog = "";
        private static volatile string baseLogDisplay = "";
        public string BaseLogDisplay
        {
            get => baseLogDisplay;
            set
            {
                baseLogDisplay = value;
                RaiseProperty(nameof(BaseLogDisplay));
            }
        }
        public string BaseLog
        {
            get => baseLog;
            set
            {
                baseLog = value;
                RaiseProperty(nameof(BaseLog));
            }
        }
        static int MaxLineInLog = 0;
        static bool TripWasReset = false;
        /// <summary>
        /// Adds a timestamped line to the on-screen log, the in-memory text log and the CSV buffer,
        /// and tells BikeServices to refresh its log view.
        /// </summary>
        public void AddTolog(string info)
        {
            string t;

            var newTime = DateTime.Now;

            newTime = newTime.ToLocalTime();

            t = newTime.ToString("h:mm:ss.fff");

            // After 51 lines the display drops its oldest line before appending; if it contained
            // no line break, IndexOf gives -1 and only one character is dropped.
            if (MaxLineInLog > 50)
            {
                int pos = BaseLogDisplay.IndexOf("\r\n") + 2;

                // The display line carries the running line number; BaseLog stores only time and
                // text.
                BaseLogDisplay = BaseLogDisplay.Substring(pos) + (MaxLineInLog.ToString() + " " + t + " - " + info + "\r\n");
            }
            else
            {
                BaseLogDisplay = BaseLogDisplay + (MaxLineInLog.ToString() + " " + t + " - " + info + "\r\n");

            }
            MaxLineInLog++;
            BaseLog = BaseLog + (t + " - " + info + "\r\n");
            AddTologCSV(info);
            BikeServices.UpadteLog();
            // Once the text log passes 131072 characters it is appended to log.txt and cleared, so
            // memory use stays bounded.
            if (BaseLog.Length > 131072)
            {
                SaveBaseLog();
            }

        }
        private static volatile string baseLogCSV = "";
        /// <summary>
        /// Log files live in an EBike folder under local application data; CreateDirectory leaves
        /// an existing folder as it is.
        /// </summary>
        static string LogFile(string name)
        {
            var folder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EBike");
            System.IO.Directory.CreateDirectory(folder);
            return System.IO.Path.Combine(folder, name);
        }
        /// <summary>
        /// Appends the buffered text log to log.txt, then empties the buffer.
        /// </summary>
        public void SaveBaseLog()
        {
            System.IO.File.AppendAllText(LogFile("log.txt"), BaseLog);
            BaseLog = "";
        }
        /// <summary>
        /// Appends the CSV buffer to log.csv and empties it; the buffer is written only when this
        /// is called.
        /// </summary>
        public void SaveBaseLogCSV()
        {
            System.IO.File.AppendAllText(LogFile("log.csv"), baseLogCSV);
            baseLogCSV = "";
        }

        /// <summary>
        /// Carriage returns are removed and semicolons become commas so that each entry stays one
        /// two-field line.
        /// </summary>
        public void AddTologCSV(string info)
        {
            baseLogCSV += DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + ";" + info.Replace("\r", "").Replace(";", ",") + "\r\n";
        }


        #endregion

        #region Processing

        /// <summary>
        /// Estimated range, in the units of remaining capacity divided by per-km consumption;
        /// AverageCalculate sets it, and the set-distance modes use it to seed SetDistance.
        /// </summary>
        public static double RemainingDistance { get; set; }

        #endregion
        #region Save/Load Settings
        /// <summary>
        /// Persists the shared BikeSettings; LoadSettings must have run so that settings is not
        /// null.
        /// </summary>
        public void SaveSettings()
        {
            settings.AddRecord(BikeSettings);
        }

        public static long PreviousTripTime { get; set; } = 0;

        public static long CurrentTripTime { get; set; } = 0;

        public static double AverageConsumption { get; set; }

        public static double prevRemainingBatteryCapacity { get; set; } = 0;
        public static double CurrentTripDistance { get; set; } = 0;
        
        public static double AverageSpeedCorrectkm { get; set; } = 0;
        public static double AverageCurrentCorrect { get; set; } = 0;

        public static double actualRemainingDistance { get; set; } = 0;

        /// <summary>
        /// Clears the trip in the record, the session distance and the stored distance, then saves.
        /// </summary>
        public void ResetDistance()
        {

            BikeSettings.ResetTrip();
            CurrentTripDistance = 0;
            BikeSettings.Distance = 0;
            SaveSettings();
        }

        public void ResetTripDistance()
        {
            BikeSettings.ResetTrip();

            BikeSettings.TripDistance = 0;
            BikeSettings.AverageSpeed = 0;
            SaveSettings();
        }
        /// <summary>
        /// Zeroes both trip-time counters and restarts starttime, so OnTimer counts from zero.
        /// </summary>
        public void ResetTimerTrip()
        {
            PreviousTripTime = 0;
            CurrentTripTime = 0;
            BikeSettings.AverageSpeed = 0;
            BikeSettings.TripTime = 0;

            SaveSettings();
            starttime = DateTime.Now;
        }


        /// <summary>
        /// Only a real change pauses or resumes the trip timer, via SetPauseTimer.
        /// </summary>
        public bool BikeisStop
        {
            get => bikeisStop;

            set
            {
                if (bikeisStop != value)
                {
                    bikeisStop = value;
                    SetPauseTimer(bikeisStop);
                }

            }
        }


        /// <summary>
        /// Sets Isreset, so the next AverageCalculate call repeats this reset and skips that
        /// sample; also records the seconds since the last speed timestamp and restamps it to now.
        /// </summary>
        public void ResetAverageSpeed()
        {
            Isreset = true;
            BikeServices.serviceBtoMModel.ResetAverageSpeed();
            BikeSettings.AverageSpeed = 0;
            iprevlastSpeed = 0;
            DeltaSpeed = 0;
            Distance100m = 0;
            DeltaTime100m = 0;
            var newtime = DateTime.Now;

            // A zero Ticks value means no speed sample has been timestamped yet, so no interval is
            // computed.
            if (BikeServices.serviceBtoMModel.listBtoM[(int)CharacteristicsBtoM.Speed].time.Ticks != 0)
            {
                var timespan = newtime.Subtract(BikeServices.serviceBtoMModel.listBtoM[(int)CharacteristicsBtoM.Speed].time);
                BikeServices.serviceBtoMModel.listBtoM[(int)CharacteristicsBtoM.Speed].DeltaTime = timespan.TotalSeconds;
            }
            BikeServices.serviceBtoMModel.listBtoM[(int)CharacteristicsBtoM.Speed].time = DateTime.Now;

            SaveSettings();
        }
        /// <summary>
        /// Clears the stored MaxSpeed and saves.
        /// </summary>
        public void ResetMaxSpeed()
        {
            BikeSettings.MaxSpeed = 0f;
            SaveSettings();
        }

        /// <summary>
        /// Clears total distance, max speed and average speed together and saves.
        /// </summary>
        public void ResetTotalDistance()
        {

            BikeSettings.TotalDistance = 0;
            BikeSettings.MaxSpeed = 0f;
            BikeSettings.AverageSpeed = 0;
            SaveSettings();
        }

        #endregion
        #region Timer
        /// <summary>
        /// Starts both timers only once per run; later calls just unpause. Trip time restarts from
        /// the stored TripTime.
        /// </summary>
        public void RunTimeTrip()
        {

            if (!(isRunTimer))
            {
                isRunTimer = true;

                // A half-second timer updates trip time; a one-minute timer drives the automatic
                // trip reset. Both stop once isRunTimer is false.
                Xamarin.Forms.Device.StartTimer(TimeSpan.FromSeconds(0.5), OnTimer);

                Xamarin.Forms.Device.StartTimer(TimeSpan.FromMinutes(1), OnTimerHour);

                PreviousTripTime = (long)BikeSettings.TripTime;
                starttime = DateTime.Now;
                endtime = DateTime.Now;

            }
            isPauseTimer = false;

        }

        /// <summary>
        /// Folds the time run so far into PreviousTripTime and restarts starttime, so OnTimer can
        /// continue without counting the paused stretch.
        /// </summary>
        public void SetPauseTimer(bool value)
        {
            starttime = DateTime.Now;
            PreviousTripTime = CurrentTripTime;


            isPauseTimer = value;
        }
        /// <summary>
        /// Changes the pause flag without folding elapsed time; the stretch since starttime is
        /// still counted when the timer resumes.
        /// </summary>
        public void SetOnlyPauseTimer(bool value)
        {
            isPauseTimer = value;

        }

        public static Task<bool> Confirm { get; set; }
        static int Minutes = 0;
        /// <summary>
        /// Minutes counts whole minutes without motion, since AverageCalculate zeroes it whenever
        /// the bike moves. When it reaches ResetTime (not -1, at most 240), the trip time and
        /// distance are reset and TripWasReset holds the trip clock at zero.
        /// </summary>
        private bool OnTimerHour()
        {
            Minutes++;
            if (BikeSettings.ResetTime != -1)
                if (BikeSettings.ResetTime <= 240)
                    if (Minutes == BikeSettings.ResetTime)
                    {
                        ResetTimerTrip();
                        ResetTripDistance();
                        Minutes = 0;
                        TripWasReset = true;

                    }

            return isRunTimer;
        }
        /// <summary>
        /// Assist name used when the mode is neither speed nor eco, per isSpeedOrEco.
        /// </summary>
        public string GlobalAssitName2
        {
            get => globalAssitName2;

            set
            {
                globalAssitName2 = value;
                RaiseProperty(nameof(GlobalAssitName2));
                RaiseProperty(nameof(DisplayGlobalAssitName));
            }
        }

        /// <summary>
        /// The getter returns one of two stored names depending on isSpeedOrEco, so reading
        /// BikeModeType first can change the result.
        /// </summary>
        public string GlobalAssitName
        {
            get
            {
                if (isSpeedOrEco) return globalAssitName;
                return globalAssitName2;
            }
            set
            {
                globalAssitName = value;
                RaiseProperty(nameof(GlobalAssitName));
                RaiseProperty(nameof(DisplayGlobalAssitName));
            }
        }


        private static string globalAssitName2 = "";
        private static string globalAssitName = "";

        public string DisplayGlobalAssitName
        {
            get
            {
                return "MODE: " + GlobalAssitName;
            }



        }
        /// <summary>
        /// Every half second, unless paused, trip time becomes seconds since starttime plus
        /// PreviousTripTime, e.g. 90 s since start plus 600 stored gives 690; while stopped it is
        /// not advanced.
        /// </summary>
        bool OnTimer()
        {
            if (isPauseTimer)
            {
                return isRunTimer;
            }
            // After an automatic reset the clock reads zero until AverageCalculate sees motion,
            // restarts starttime and clears TripWasReset.
            if (!(TripWasReset))
            {
                if (!(BikeisStop))
                {
                    endtime = DateTime.Now;
                    CurrentTripTime = (long)(endtime.Subtract(starttime).TotalSeconds) + PreviousTripTime;
                    BikeSettings.TripTime = CurrentTripTime;

                }
            }
            else
                CurrentTripTime = 0;

            return isRunTimer;
        }


        /// <summary>
        /// Restarts data flow on the existing BikeServices: reloads services and characteristics,
        /// attaches the averaging handlers, then starts DataThread. It returns early if a
        /// connection loss is flagged, the loop is already running or no service exists.
        /// </summary>
        public async Task RunMainThread(bool restore)
        {
            // The flag is true while startup is in progress; early exits and errors clear it, and
            // DataThread clears it when its work ends.
            RunMainThreadisFinished = true;
            try
            {
                if (!(ConnectionLostGlobal))
                {
                    if (!isRunMain)
                    {
                        if (BikeServices != null)
                        {
                            tokenformainthread = new CancellationTokenSource();

                            isRunMain = true;

                            BikeServices.DeviceName = DeviceName;
                            await BikeServices.GetService();
                            if (tokenformainthread.IsCancellationRequested)
                            {
                                RunMainThreadisFinished = false;
                                return;
                            }
                            await BikeServices.LoadCharacteristics();
                            if (tokenformainthread.IsCancellationRequested)
                            {
                                RunMainThreadisFinished = false;
                                return;
                            }
                            // Remove then add keeps a single subscription of each handler when
                            // this is called repeatedly.
                            BikeServices.UpdateSpeed -= AverageCalculate;
                            BikeServices.UpdateSpeed += AverageCalculate;

                            BikeServices.UpdateAverage30 -= AverageCalculate30s;
                            BikeServices.UpdateAverage30 += AverageCalculate30s;
                            if (tokenformainthread.IsCancellationRequested)
                            {
                                RunMainThreadisFinished = false;
                                return;
                            }
                            // The token is never cancelled in this class, so these checks only end
                            // the method if another caller cancels tokenformainthread.
                            await DataThread(restore);
                            if (tokenformainthread.IsCancellationRequested)
                            {
                                RunMainThreadisFinished = false;
                                return;
                            }
                        }
                    }
                    else
                    {
                        RunMainThreadisFinished = false;
                    }
                }
            }
            catch (Exception ex)
            {
                RunMainThreadisFinished = false;
                // On failure isRunMain is cleared so a later call can start again.
                isRunMain = false;
            }
        }
        static bool runMainThreadisFinished = false;
        public bool RunMainThreadisFinished { get => runMainThreadisFinished; set => runMainThreadisFinished = value; }



        /// <summary>
        /// Builds a new BikeServices for the given device, detaching the handlers from the previous
        /// one first so they do not stay attached to the old object.
        /// </summary>
        public async Task<bool> RunMainThread(IDevice _device, bool restore)
        {
            RunMainThreadisFinished = true;
            try
            {
                if (!(isRunMain))
                {
                    isRunMain = true ;
                    tokenformainthread = new CancellationTokenSource();
                    if (BikeServices != null && BikeServices.CheckUpdateSpeed())                    
                        BikeServices.UpdateSpeed -= AverageCalculate;
                    if (BikeServices != null && BikeServices.CheckUpdateAverage30())
                        BikeServices.UpdateAverage30 -= AverageCalculate30s;
                    BikeServices = new Services(_device);

                    BikeServices.DeviceName = DeviceName;
                    await BikeServices.GetService();
                    // Both services must be present; otherwise isRunMain is cleared and false is
                    // returned.
                    if (BikeServices.ServiceBtoM != null && BikeServices.ServiceMtoB != null)
                    {
                        await BikeServices.LoadCharacteristics();
                        BikeServices.UpdateSpeed -= AverageCalculate;
                        BikeServices.UpdateSpeed += AverageCalculate;

                        BikeServices.UpdateAverage30 -= AverageCalculate30s;
                        BikeServices.UpdateAverage30 += AverageCalculate30s;
                            
                        Dialogs.ShowLoading(LocalResources.Message_loading, MaskType.Gradient);
                        await DataThread(restore);
                    }
                    else
                    {
                        isRunMain = false;
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                RunMainThreadisFinished = false;
                isRunMain = false;
            }
            // True means the main loop is marked as running; a call made while it already runs
            // also returns true without doing anything.
            return isRunMain;
        }
        static bool isRestoring = false;
        public bool IsRestoring { get => isRestoring; set => isRestoring = value; }
        /// <summary>
        /// Awaits nothing itself: the work is queued on MainTask and callers continue at once,
        /// while the loading spinner stays up until the task ends.
        /// </summary>
        public async Task  DataThread(bool restore)
        {
            MainTask = Task.Run(async () =>
            { 
                Dialogs.ShowLoading(LocalResources.Message_loading, MaskType.Gradient);
                // With restore, the stored lamp state (when auto light is off) and the stored bike
                // mode and assist settings are written back to the device before polling starts.
                if (restore)
                {
                    if (!BikeSettings.AutoLight)
                    {
                        await SetCharacteristicMtoB((int)BTOM_KEYS_DATA.LAMPMODE, BikeSettings.StateLight ? new Byte[] { 0x01 } : new Byte[] { 0x00 });
                        await SetCharacteristicMtoB((int)BTOM_KEYS_DATA.LAMPMODE, BikeSettings.StateLight ? new Byte[] { 0x01 } : new Byte[] { 0x00 });



                    }

                    switch (BikeSettings.BikeMode)
                    {
                        case (int)Constants.BikeMode.SPEED:
                            await SetSpeeedMode(true);
                            break;
                        case (int)Constants.BikeMode.POWER:
                            {
                                // In POWER mode with set distance, the choice also depends on
                                // isSpeedOrEco, whose value comes from the last BikeModeType read.
                                if (IsSetDistance)
                                {
                                    if (isSpeedOrEco)
                                    {
                                        await SetSetDistance(true);
                                    }
                                    else
                                    {
                                        await SetCharacteristicMtoB((int)BTOM_KEYS_DATA.ASSISTLEVEL_SPEED, new Byte[] { 100 });
                                    }
                                }
                                else
                                {
                                    await SetEcoMode(true);
                                }
                            }
                            break;
                        case (int)Constants.BikeMode.NORMAL:
                            {
                                if (IsSetDistance)
                                {
                                        await SetNormalSetDistance();
                                }
                                else
                                {
                                    await SetNormal(true);
                                }
                            }
                            break;
                        case (int)Constants.BikeMode.TORQUE:
                            await SetTorque(true);
                            break;

                    }
                    // Waits two seconds after restoring before IsRestoring is cleared.
                    await Task.Delay(2000);
                    IsRestoring = false;
                }
                try
                {
                    // Reads every device-to-app characteristic once so the averages start from
                    // current values; the loop stops early when isRunMain is cleared.
                    for (int i = 0; i < BikeServices.serviceBtoMModel.listBtoM.Count; i++)
                    {


                        await BikeServices.GetCharacteristicBtoM_single(i);

                        if (i == (int)CharacteristicsBtoM.Speed)
                        {
                            AverageCalculate();
                        }
                        if (i == (int)CharacteristicsBtoM.RemainingBatteryCapacity)
                        {
                            AverageCalculate30s();
                        }

                        if (!isRunMain) break;

                    }
                }
                catch (Exception ex)
                {
                    
                }

                // Starts the ongoing updates after the first pass, even if the pass ended early or
                // threw.
                await BikeServices.StartUpdates();

                 
                Dialogs.HideLoading();
                RunMainThreadisFinished = false;
                return;
            }, tokenformainthread.Token);
        }

        /// <summary>
        /// Switches to POWER mode with speed assist 100; setvalue also writes the stored
        /// AssistLevel as current assist, and a SetDistance of -1 is seeded from RemainingDistance.
        /// </summary>
        public async Task SetSetDistance(bool setvalue)
        {
            if (await SetBikeMode((byte)Constants.BikeMode.POWER))
            {
                await SetAssistLevelSpeed(100);

            }
            if (setvalue)
                await SetCharacteristicMtoB((int)BTOM_KEYS_DATA.ASSISTLEVEL_CURRENT, new byte[] { BikeSettings.AssistLevel });
            if (BikeSettings.SetDistance == -1)
            {
                BikeSettings.SetDistance = RemainingDistance;
                SaveSettings();
            }
        }


        /// <summary>
        /// Each mode setter writes the mode, then two assist levels, each step only if the previous
        /// one was confirmed by read-back; with setvalue, the stored AssistLevel overrides the
        /// user-controlled level after 200 ms.
        /// </summary>
        public async Task SetSpeeedMode(bool setvalue)
        {
            if (await SetBikeMode((byte)Constants.BikeMode.SPEED))
            {
                if (await SetAssistLevelCurrent(100))
                    await SetAssistLevelSpeed(60);
            }
            if (setvalue)
            {
                await Task.Delay(200);
                await SetCharacteristicMtoB((int)BTOM_KEYS_DATA.ASSISTLEVEL_SPEED, new byte[] { BikeSettings.AssistLevel });
            }
        }

        /// <summary>
        /// Eco: POWER mode, speed assist 100 and current assist 15, then optionally the stored
        /// level as current assist.
        /// </summary>
        public async Task SetEcoMode(bool setvalue)
        {
            if (await SetBikeMode((byte)Constants.BikeMode.POWER))
            {
                if (await SetAssistLevelSpeed(100))
                    await SetAssistLevelCurrent(15);
            }
            if (setvalue)
            {
                await Task.Delay(200);
                await SetCharacteristicMtoB((int)BTOM_KEYS_DATA.ASSISTLEVEL_CURRENT, new byte[] { BikeSettings.AssistLevel });
            }
        }

        /// <summary>
        /// NORMAL mode with the same assist pair as eco; the stored level goes to current assist.
        /// </summary>
        public async Task SetNormal(bool setvalue)
        {
            if (await SetBikeMode((byte)Constants.BikeMode.NORMAL))
            {
                if (await SetAssistLevelSpeed(100))
                    await SetAssistLevelCurrent(15);
            }
            if (setvalue)
            {
                await Task.Delay(200);
                await SetCharacteristicMtoB((int)BTOM_KEYS_DATA.ASSISTLEVEL_CURRENT, new byte[] { BikeSettings.AssistLevel });
            }
        }
        /// <summary>
        /// TORQUE mode with current assist 100 and speed assist 15; the stored level goes to speed
        /// assist.
        /// </summary>
        public async Task SetTorque(bool setvalue)
        {
            if (await SetBikeMode((byte)Constants.BikeMode.TORQUE))
            {
                if (await SetAssistLevelCurrent(100))
                    await SetAssistLevelSpeed(15);
            }
            if (setvalue)
            {
                await Task.Delay(200);
                await SetCharacteristicMtoB((int)BTOM_KEYS_DATA.ASSISTLEVEL_SPEED, new byte[] { BikeSettings.AssistLevel });
            }
        }

        /// <summary>
        /// NORMAL mode with speed assist 100, leaving current assist to the set-distance logic in
        /// AverageCalculate; SetDistance is seeded the same way as in SetSetDistance.
        /// </summary>
        public async Task SetNormalSetDistance()
        {
            if (await SetBikeMode((byte)Constants.BikeMode.NORMAL))
            {
                await SetAssistLevelSpeed(100);
            }
            if (BikeSettings.SetDistance == -1)
            {
                BikeSettings.SetDistance = RemainingDistance;
                SaveSettings();
            }
        }
        /// <summary>
        /// Clearing both flags ends both timers and the DataThread polling loop at their next
        /// check.
        /// </summary>
        public void StopTimer()
        {
            isRunTimer = false;
            isRunMain = false;
        }
        public void stopMainThread()
        {
            isRunMain = false;
        }

        /// <summary>
        /// Also stops the service's ongoing updates; async void, so callers cannot await completion
        /// or see errors.
        /// </summary>
        public async void StopMainThread()
        {
            isRunMain = false;
            if (BikeServices != null)
            {
                await BikeServices.StopUpdates();
            }
        }
        /// <summary>
        /// Runs on a background task: clears isRunMain, then sets it again if a service exists, so
        /// the end state is true whenever BikeServices is not null.
        /// </summary>
        public async void ReloadMainThread()
        {
            MainTask = Task.Run(async () =>
            {
                isRunMain = false;
                if (BikeServices != null)
                {
                    if (!isRunMain)
                    {
                        isRunMain = true;
                    }
                }
            });
        }
        #endregion
        #region Control
        /// <summary>
        /// Any write failure becomes an alert instead of an exception, so callers that do not await
        /// (AutoLight, AverageCalculate) do not fault.
        /// </summary>
        public async Task SetCharacteristicMtoB(int index, Byte[] value)
        {
            try
            {
                await BikeServices.SetCharacteristicMtoB(index, value);
            }
            catch (Exception ex)
            {
                if (Dialogs != null)
                    Dialogs.Alert(ex.Message);
            }
        }

        /// <summary>
        /// Stops the platform light sensor if one is registered.
        /// </summary>
        public void OffAutoLight()
        {
            var lightSensor = DependencyService.Get<ILightSensor>();
            if (lightSensor != null)
                lightSensor.Stop();

        }
        static int countauto = 0;
        /// <summary>
        /// Each call attaches another handler to the sensor. The handler acts only while auto light
        /// is enabled.
        /// </summary>
        public void AutoLight(bool restore)
        {
            var lightSensor = DependencyService.Get<ILightSensor>();
            if (lightSensor != null)
            {
                // countauto is shared by both thresholds: after 20 counted readings at or below
                // 150 (or at or above 500), the next one switches the lamp, and readings between
                // the two leave the counter untouched.
                lightSensor.SensorValueChanged += (s, a) =>
                  {
                      if (BikeSettings.AutoLight)
                      {
                          if (a.Value <= 150)
                          {
                              if (countauto == 20)
                              {
                                  if (BikeServices.serviceBtoMModel.LigthStatus == 0)
                                      SetCharacteristicMtoB((int)BTOM_KEYS_DATA.LAMPMODE, new Byte[] { 0x01 });
                                  countauto = 0;
                              }
                              else
                                  countauto++;
                          }
                          if (a.Value >= 500)
                          {
                              if (countauto == 20)
                              {
                                  if (BikeServices.serviceBtoMModel.LigthStatus == 1)
                                      SetCharacteristicMtoB((int)BTOM_KEYS_DATA.LAMPMODE, new Byte[] { 0x00 });
                                  countauto = 0;
                              }
                              else
                                  countauto++;
                          }
                      }
                  };
                lightSensor.Start();
            }
        }
        #endregion
        #region Characteristics

        /// <summary>
        /// Current limit used as divisor when set-distance mode computes current assist; 15 by
        /// default.
        /// </summary>
        public float MaxCurrentConsumptionForSetDistance { get => maxCurrentConsumptionsetdistance;
            set
            {
                maxCurrentConsumptionsetdistance = value;
                RaiseProperty(nameof(MaxCurrentConsumptionForSetDistance));
            } }

        public static float maxCurrentConsumptionsetdistance = 15;

        public float MaxCurrentConsumption { get => maxCurrentConsumption;
            set
            {
                maxCurrentConsumption = value;
                RaiseProperty(nameof(MaxCurrentConsumption));
            } }

        public static float maxCurrentConsumption = 8;
        public static int RunOnce = 0;
        public static int Km_Counter = 0;
        /// <summary>
        /// Previous raw speed value, kept to reject sudden jumps between consecutive samples.
        /// </summary>
        static uint iprevlastSpeed = 0;
        static int DeltaSpeed = 0;
        static bool Isreset = false;
        private double Factor;

        /// <summary>
        /// Runs on each speed update: integrates distance, refreshes the per-km consumption history
        /// and range estimate, adjusts current assist in set-distance mode, and updates trip
        /// figures in BikeSettings.
        /// </summary>
        public void AverageCalculate()
        {
            var speed = BikeServices.serviceBtoMModel.Speed;
            double Distance = 0;

            // A pending reset consumes this sample: the reset is repeated, Isreset is cleared and
            // nothing else is computed.
            if (Isreset)
            {
                
           
                ResetAverageSpeed();
                Isreset = false;
                return;
            }
            // A raw capacity of 0 or UInt16.MaxValue is treated as not yet valid, so seeding waits
            // for a real reading.
            if (isFirst)
            {
                if (BikeServices.serviceBtoMModel.RemainingBatteryCapacityRaw == 0 || BikeServices.serviceBtoMModel.RemainingBatteryCapacityRaw == UInt16.MaxValue)
                    isFirst = true;
                else
                {
                    prevRemainingBatteryCapacity = BikeServices.serviceBtoMModel.RemainingBatteryCapacity;

                    double sum = 0;
                    double sumtime = 0;
                    for (int i = 0; i< BikeSettings.RemainingcapacityArrayFactors.Length;i++)
                    {
                        sum += BikeSettings.RemainingcapacityArrayFactors[i];
                        sumtime += BikeSettings.TimeRemainingcapacityArrayFactors[i];
                        DeviceLog.Info(string.Format("{0}  {1}", BikeSettings.RemainingcapacityArrayFactors[i], BikeSettings.TimeRemainingcapacityArrayFactors[i]));

                    }
                    // The history is summed and divided by a fixed 10. Factor is that average
                    // times 1000 and is used only to test for zero.
                    Factor = sum / 10 * 1000;
                    BikeSettings.AverageConsumption = sum / 10;
                    
                    BikeSettings.AverageTime = sumtime / 10;

                    // Range is remaining capacity divided by average consumption per km, e.g. 5 /
                    // 0.25 = 20; with an all-zero history 0.25 is used as the divisor.
                    if (Factor != 0)
                        RemainingDistance = prevRemainingBatteryCapacity / BikeSettings.AverageConsumption;
                    else
                        RemainingDistance = prevRemainingBatteryCapacity / 0.25;

                    isFirst = false;
                }
            }
            // The uint subtraction wraps and the cast gives the signed difference, e.g. previous
            // 4000 and current 4200 wrap to -200, so DeltaSpeed is 200.
            if (iprevlastSpeed >0)
                DeltaSpeed = Math.Abs((int)(iprevlastSpeed - speed));
            // A sample counts as motion only when both it and the previous sample are positive and
            // differ by less than 1000; anything else marks the bike stopped.
            if ((speed > 0 && iprevlastSpeed > 0) && DeltaSpeed<1000)
            {
                BikeisStop = false;

                if (TripWasReset)
                {
                    starttime = DateTime.Now;
                    TripWasReset = false;
                }
                // Motion zeroes the inactivity minutes that drive the automatic trip reset in
                // OnTimerHour.
                Minutes = 0;
                // Distance is interval seconds divided by speed/10000 times wheel size: 1 s at
                // speed 5000 with a 2 m wheel gives 1 / 0.5 * 2 = 4 m.
                Distance = BikeServices.serviceBtoMModel.listBtoM[(int)CharacteristicsBtoM.Speed].DeltaTime / ((float)speed / 10000) * BikeServices.serviceBtoMModel.WheelSizeM;

                
                Distance100m += Distance;
                oneKmRC += Distance;
                DeltaTime100m += BikeServices.serviceBtoMModel.listBtoM[(int)CharacteristicsBtoM.Speed].DeltaTime;
                DeltaTime1km += BikeServices.serviceBtoMModel.listBtoM[(int)CharacteristicsBtoM.Speed].DeltaTime;

                // Every 1000 m with a valid capacity reading, the capacity used over that km
                // becomes the next history slot; values of 0.001 or less are stored as 0.25.
                if ((oneKmRC >= 1000) && (BikeServices.serviceBtoMModel.RemainingBatteryCapacityRaw != 0 && BikeServices.serviceBtoMModel.RemainingBatteryCapacityRaw != UInt16.MaxValue))
                {
                    if (Km_Counter < 10)
                        Km_Counter++;
                    if (Km_Counter > 10)
                        Km_Counter = 10;

                    var consumedCapacity = prevRemainingBatteryCapacity - BikeServices.serviceBtoMModel.RemainingBatteryCapacity;
                    BikeSettings.RemainingcapacityArrayFactors[indexRC] = consumedCapacity > 0.001f ? consumedCapacity : 0.25;
                    BikeSettings.TimeRemainingcapacityArrayFactors[indexRC++] = DeltaTime1km;
                    DeltaTime1km = 0;

                    prevRemainingBatteryCapacity = BikeServices.serviceBtoMModel.RemainingBatteryCapacity;
                    oneKmRC = 0;

                    double sum = 0;
                    double sumtime = 0;
                    for (int i = 0; i < BikeSettings.RemainingcapacityArrayFactors.Length; i++)
                    {
                        sum += BikeSettings.RemainingcapacityArrayFactors[i];
                        sumtime += BikeSettings.TimeRemainingcapacityArrayFactors[i];
                    }
                    // The same ten-slot average as the seed step; the new range uses the current
                    // capacity.
                    Array_Factor = sum / 10 * 1000;

                    Factor = Array_Factor;
                    BikeSettings.AverageConsumption = sum / 10;
                    BikeSettings.AverageTime = sumtime / 10;

                    Old_Factor = Factor;
                    if (Factor != 0)
                        RemainingDistance = BikeServices.serviceBtoMModel.RemainingBatteryCapacity / BikeSettings.AverageConsumption;
                    else
                        RemainingDistance = BikeServices.serviceBtoMModel.RemainingBatteryCapacity / 0.25f;

                    // indexRC has already advanced past the written slot, so wrapping at 10 makes
                    // the history a ring of ten per-km samples.
                    if (indexRC == 10)
                        indexRC = 0;

                    // Set-distance assist: time-normalised consumption is scaled by how far the
                    // range exceeds the distance still wanted. For AverageConsumption 0.3 and
                    // AverageTime 120, the rate is 0.3*3600/120 = 9; with range 30 and set
                    // distance 20 the ratio is 1.5; 9*1.5/15 = 0.9 gives 90%.
                    if (IsSetDistance && BikeSettings.SetDistance > 0 && RemainingDistance > 0)
                    {
                        var averageRemainingTime = BikeSettings.AverageConsumption * 3600 / BikeSettings.AverageTime;

                        var valdistance = RemainingDistance / BikeSettings.SetDistance;

                        var currentresult = 100 * (averageRemainingTime * valdistance / MaxCurrentConsumptionForSetDistance);

                        if (currentresult >= 100)
                            currentresult = 100;
                        // Below 10% state of charge, assist is capped at ten times the charge (SOC
                        // 5 caps 90 at 50), and at 2% or less it becomes 20.
                        var batterySoc = BikeServices.serviceBtoMModel.BatterySOC;
                        if (batterySoc < 10)
                        {
                            if (currentresult >= (batterySoc * 10))
                            {
                                if (batterySoc <= 2)
                                    currentresult = 20;
                                else
                                    currentresult = batterySoc * 10;
                            }
                        }

                        BikeSettings.AssistLevel = (byte)currentresult;
                        SetCharacteristicMtoB((int)BTOM_KEYS_DATA.ASSISTLEVEL_CURRENT, new byte[] { (byte)currentresult });
                        prevAssistLevelCurrentToSurvive = currentresult;
                        
                    }
                }

                // About every 100 m the speed correction is refreshed: wheel size over average
                // speed times 3.6, scaled to 100% speed assist, e.g. 2.2 m at 22 gives 0.36, and
                // at 60% assist 0.6.
                if (Distance100m > 97)
                {
                    Distance100m = 0;
                    DeltaTime100m = 0;

                    if (BikeServices.serviceBtoMModel.AssistLevelSpeed != 0)
                    {
                        var wheelSizeM = BikeServices.serviceBtoMModel.WheelSizeM;
                        var averageSpeed = (float)BikeSettings.AverageSpeed;
                        float wheelTurnTime = 0;
                        if (averageSpeed > 0)
                            wheelTurnTime = wheelSizeM / averageSpeed * 3.6f;
                        if (wheelTurnTime > 0)
                            AverageSpeedCorrectkm = (wheelTurnTime * 100f / BikeServices.serviceBtoMModel.AssistLevelSpeed);
                        else
                            AverageSpeedCorrectkm = 0;
                    }
                    else
                        AverageSpeedCorrectkm = 0;

                }

                // MaxSpeed is seeded from speed/10 when zero and replaced whenever a later
                // speed/10 is smaller; speed 250 gives 25.0.
                if (BikeSettings.MaxSpeed == 0)
                    BikeSettings.MaxSpeed = (speed / 10.0f);
                if ((speed / 10.0f) < BikeSettings.MaxSpeed)
                    BikeSettings.MaxSpeed = (speed / 10.0f);

                
                // The same distance is added to the session, stored, trip and total counters.
                CurrentTripDistance += Distance;
                BikeSettings.Distance += Distance;
                BikeSettings.TripDistance += Distance;

                // Average speed is trip metres times 3.6 over trip seconds, e.g. 5000 m in 1000 s
                // gives 18; a TripTime of 1 or less gives 0.
                if (BikeSettings.TripTime > 1)
                {
                    BikeSettings.AverageSpeed = BikeSettings.TripDistance * 3.6f / BikeSettings.TripTime;
                }
                else
                    BikeSettings.AverageSpeed = 0;

                // Remaining set distance counts down in km and stops at 0; the loop that counts
                // oneKm is bumped past 1000 when it reaches the end.
                if (BikeSettings.SetDistance > 0)
                {
                    oneKm += Distance;
                    BikeSettings.SetDistance -= Distance/1000;

                    if (BikeSettings.SetDistance < 0)
                    {
                        oneKm = 1000 + 1;
                        BikeSettings.SetDistance = 0;

                    }
                }
                BikeSettings.TotalDistance += Distance;

            }
            else
            {
                BikeisStop = true;
            }
            DeltaSpeed = Math.Abs((int)(iprevlastSpeed - speed));
            iprevlastSpeed = speed;
            // Converts the 100%-normalised current and speed corrections back to the present
            // assist levels. Range is capacity times speed factor over current factor, set to 0
            // when either factor is zero or capacity reads 255.
            var c = AverageCurrentCorrect * BikeServices.serviceBtoMModel.AssistLevelCurrent / 100;
            var s1 = AverageSpeedCorrectkm * BikeServices.serviceBtoMModel.AssistLevelSpeed / 100;
            if (c != 0 && s1 != 0 && (BikeServices.serviceBtoMModel.RemainingBatteryCapacity != 255))
                actualRemainingDistance = ((BikeServices.serviceBtoMModel.RemainingBatteryCapacity) * (s1) / (c));
            else
                actualRemainingDistance = 0;
        }
        static bool bikeisStop = true;
        double prevAssistLevelCurrentToSurvive;
        /// <summary>
        /// Runs on each capacity update: samples are gathered for 30 seconds, then the capacity
        /// drop over that window updates a smoothed hourly consumption.
        /// </summary>
        public void AverageCalculate30s()
        {
            var newtime = DateTime.Now;


            // The counter only grows, so this sets the window start on the first call only; later
            // windows start where the previous one ended.
            if (CountAverageRemainingBatteryCapacity == 0) start30time = DateTime.Now;

            // At the end of a window the hourly rate is the drop times 3600/30, e.g. 50 to 49.5
            // gives 60; an unset average takes it directly.
            if ((newtime.Subtract(start30time)).TotalMilliseconds > 30000)
            {
                start30time = newtime;
                double rbc = BikeServices.serviceBtoMModel.RemainingBatteryCapacity;
                if (AverageConsumption == 0)
                {
                    if ((RemainingBatteryCapacityPrev != UInt16.MaxValue && rbc != UInt16.MaxValue) && (RemainingBatteryCapacityPrev >= rbc))
                        AverageConsumption =
                            3600.0 * (RemainingBatteryCapacityPrev - rbc) / 30.0;
                }
                else
                    if ((RemainingBatteryCapacityPrev != UInt16.MaxValue && rbc != UInt16.MaxValue))
                {
                    // Later windows blend 80% old and 20% new: old 100 and a new 120 give 104. A
                    // rising capacity or a UInt16.MaxValue reading leaves the average unchanged.
                    if (RemainingBatteryCapacityPrev >= rbc)
                        AverageConsumption =
                        AverageConsumption * 0.8f
                        + 3600.0 * (RemainingBatteryCapacityPrev - rbc) / 30.0 * 0.2f;
                }

                AddTolog(String.Format("RemainingBatteryCapacityPrev={0}\r RemainingBatteryCapacityCurrent={1}\r AverageConsumption={2}", RemainingBatteryCapacityPrev, rbc, AverageConsumption));
                RemainingBatteryCapacityPrev = rbc;

                // Consumption is normalised to 100% current assist, e.g. 60 at 40% gives 150; zero
                // assist sets it to 0 so the range formula skips it.
                if (BikeServices.serviceBtoMModel.AssistLevelCurrent != 0)
                {
                    AverageCurrentCorrect = AverageConsumption * 100 / BikeServices.serviceBtoMModel.AssistLevelCurrent;
                    BikeSettings.AverageConsumptionCorrect = AverageCurrentCorrect;
                }
                else
                    AverageCurrentCorrect = 0;

                AddTolog(String.Format("AverageCurrentCorrect={0}", AverageCurrentCorrect));
            }
            else
            {
                // Before any window completes, consumption is rebuilt from the stored correction
                // and present assist: 150 at 40% gives 60.
                if (AverageConsumption == 0)
                {
                    AverageConsumption = AverageCurrentCorrect * BikeServices.serviceBtoMModel.AssistLevelCurrent / 100;
                }
                AverageRemainingBatteryCapacity += BikeServices.serviceBtoMModel.RemainingBatteryCapacity;
                CountAverageRemainingBatteryCapacity++;
                // The reference capacity is taken from the first usable reading, replacing 0 or
                // UInt16.MaxValue.
                if (RemainingBatteryCapacityPrev == 0 || RemainingBatteryCapacityPrev == UInt16.MaxValue)
                    RemainingBatteryCapacityPrev = BikeServices.serviceBtoMModel.RemainingBatteryCapacity;
            }

        }
        static bool isFull = true;
        public bool IsFull { get => isFull; set => isFull = value; }
        /// <summary>
        /// Writes speed assist and reads it back up to five times, 200 ms apart; true only when the
        /// first byte of Characteristics_BtoM[12] equals the value. A failed write or read ends the
        /// attempts with false.
        /// </summary>
        public async Task<bool> SetAssistLevelSpeed(byte value)
        {
            bool result = false;
            try
            {

                for (int num = 0; num < 5; num++)
                {
                    result = await BikeServices.SetCharacteristicMtoB((int)BTOM_KEYS_DATA.ASSISTLEVEL_SPEED, new byte[] { value });
                    if (!result) break;
                    await Task.Delay(200);
                    result = await BikeServices.GetCharacteristicBtoM((int)CharacteristicsBtoM.AssistLevelSpeed);
                    if (!result) break;
                    if (BikeServices.Characteristics_BtoM[12].Value[0] == value)
                    {
                        result = true;
                        break;
                    }
                    result = false;
                }



            }
            catch (Exception ex)
            {
                if (Dialogs != null)
                    Dialogs.Alert(ex.Message);
            }
            return result;
        }
        /// <summary>
        /// Same write-and-confirm loop for current assist, checking Characteristics_BtoM[13].
        /// </summary>
        public async Task<bool> SetAssistLevelCurrent(byte value)
        {
            bool result = false;
            try
            {
                for (int num = 0; num < 5; num++)
                {
                    result = await BikeServices.SetCharacteristicMtoB((int)BTOM_KEYS_DATA.ASSISTLEVEL_CURRENT, new byte[] { value });
                    if (!result) break;
                    await Task.Delay(200);
                    result = await BikeServices.GetCharacteristicBtoM((int)CharacteristicsBtoM.AssistLevelCurrent);
                    if (!result) break;
                    if (BikeServices.Characteristics_BtoM[13].Value[0] == value)
                    {
                        result = true;
                        break;
                    }
                    result = false;
                }
            }
            catch (Exception ex)
            {
                if (Dialogs != null)
                    Dialogs.Alert(ex.Message);
            }
            return result;
        }


        /// <summary>
        /// Writes the mode to the characteristic at index 0 and confirms it through
        /// Characteristics_BtoM[4], waiting 300 ms per attempt, up to five attempts.
        /// </summary>
        public async Task<bool> SetBikeMode(byte value)
        {
            bool result = false;
           
            try
            {

                for (int num = 0; num < 5; num++)
                {
                    result = await BikeServices.SetCharacteristicMtoB(0, new byte[] { value });
                    if (!result) break;
                    await Task.Delay(300);
                    result = await BikeServices.GetCharacteristicBtoM((int)CharacteristicsBtoM.BikeMode);
                    if (!result) break;
                    if (BikeServices.Characteristics_BtoM[4].Value[0] == value) { result = true; break; }
                    result = false;
                }
                
            }
            catch (Exception ex)
            {
                if (Dialogs != null)
                    Dialogs.Alert(ex.Message);
            }
            return result;
        }
        #endregion

        #region General Variables for App
        /// <summary>
        /// Static, so the flag is shared by every view model instance.
        /// </summary>
        static bool applicationwasonbackground = false;
        public bool ApplicationWasOnBackground { get => applicationwasonbackground; set => applicationwasonbackground = value; }



        static int baseassistlevellocal = 0;
        public int BaseAssistLevelLocal
        {
            get => baseassistlevellocal;
            set
            {
                baseassistlevellocal = value;

            }
        }

        #endregion
        #region Data services

        /// <summary>
        /// Maps a user level 0 to 5 onto a torque percentage in steps of 20; any other level gives
        /// 40.
        /// </summary>
        public byte SetValueOfAssistLevelTorque(int assistLevelLocal)
        {

            switch (assistLevelLocal)
            {
                case 0:
                    return 0x00;
                case 1:
                    return 20;
                case 2:
                    return 40;
                case 3:
                    return 60;
                case 4:
                    return 80;
                case 5:
                    return 100;

                default:
                    return 40;
            }

        }
        /// <summary>
        /// Same 20-step table as torque; other levels give 40.
        /// </summary>
        public byte SetValueOfAssistLevelNormal(int assistLevelLocal)
        {

            switch (assistLevelLocal)
            {
                case 0:
                    return 0x00;
                case 1:
                    return 20;
                case 2:
                    return 40;
                case 3:
                    return 60;
                case 4:
                    return 80;
                case 5:
                    return 100;

                default:
                    return 40;
            }

        }
        /// <summary>
        /// Speed levels 1 to 5 map to 60 through 100 in steps of 10; other levels give 40.
        /// </summary>
        public byte SetValueOfAssistLevelSpeed(int assistLevelLocal)
        {
            switch (assistLevelLocal)
            {
                case 0:
                    return 0x00;
                case 1:
                    return 60;
                case 2:
                    return 70;
                case 3:
                    return 80;
                case 4:
                    return 90;
                case 5:
                    return 100;

                default:
                    return 40;
            }

        }
        /// <summary>
        /// Current levels grow unevenly: 15, 25, 40, 63, 100; other levels give 40.
        /// </summary>
        public byte SetValueOfAssistLevelCurrent(int assistLevelLocal)
        {

            switch (assistLevelLocal)
            {
                case 0:
                    return 0x00;
                case 1:
                    return 15;
                case 2:
                    return 25;
                case 3:
                    return 40;
                case 4:
                    return 63;
                case 5:
                    return 100;

                default:
                    return 40;
            }
        }

        /// <summary>
        /// Inverse of SetValueOfAssistLevelSpeed: each stored value falls in its level's range, so
        /// 70 maps back to 2; values above 100 give 1.
        /// </summary>
        public byte GetAssistLevelSpeed()
        {
            var percentAssistLevel = BikeServices.serviceBtoMModel.AssistLevelSpeed;
            if (percentAssistLevel < 1) return 0;
            if (percentAssistLevel >= 1 && percentAssistLevel <= 60) return 1;
            if (percentAssistLevel >= 61 && percentAssistLevel <= 70) return 2;
            if (percentAssistLevel >= 71 && percentAssistLevel <= 80) return 3;
            if (percentAssistLevel >= 81 && percentAssistLevel <= 90) return 4;
            if (percentAssistLevel >= 91 && percentAssistLevel <= 100) return 5;
            return 1;


        }

        /// <summary>
        /// Buckets the speed-assist percentage into levels of width 20; values above 100 give 1.
        /// </summary>
        public byte GetAssistLevelTorque()
        {
            var percentAssistLevel = BikeServices.serviceBtoMModel.AssistLevelSpeed;
            if (percentAssistLevel < 1) return 0;
            if (percentAssistLevel >= 1 && percentAssistLevel <= 20) return 1;
            if (percentAssistLevel >= 21 && percentAssistLevel <= 40) return 2;
            if (percentAssistLevel >= 41 && percentAssistLevel <= 60) return 3;
            if (percentAssistLevel >= 61 && percentAssistLevel <= 80) return 4;
            if (percentAssistLevel >= 81 && percentAssistLevel <= 100) return 5;
            return 1;


        }

        /// <summary>
        /// Buckets the current-assist percentage into levels of width 20, matching
        /// SetValueOfAssistLevelNormal.
        /// </summary>
        public byte GetAssistLevelNormal()
        {
            var percentAssistLevel = BikeServices.serviceBtoMModel.AssistLevelCurrent;
            if (percentAssistLevel < 1) return 0;
            if (percentAssistLevel >= 1 && percentAssistLevel <= 20) return 1;
            if (percentAssistLevel >= 21 && percentAssistLevel <= 40) return 2;
            if (percentAssistLevel >= 41 && percentAssistLevel <= 60) return 3;
            if (percentAssistLevel >= 61 && percentAssistLevel <= 80) return 4;
            if (percentAssistLevel >= 81 && percentAssistLevel <= 100) return 5;

            return 1;


        }

        /// <summary>
        /// Inverse of SetValueOfAssistLevelCurrent, e.g. 63 maps back to 4; values above 100 give
        /// 1.
        /// </summary>
        public byte GetAssistLevelCurrent()
        {
            var percentAssistLevel = BikeServices.serviceBtoMModel.AssistLevelCurrent;
            if (percentAssistLevel < 1) return 0;
            if (percentAssistLevel >= 1 && percentAssistLevel <= 15) return 1;
            if (percentAssistLevel >= 16 && percentAssistLevel <= 25) return 2;
            if (percentAssistLevel >= 26 && percentAssistLevel <= 40) return 3;
            if (percentAssistLevel >= 41 && percentAssistLevel <= 63) return 4;
            if (percentAssistLevel >= 64 && percentAssistLevel <= 100) return 5;
            return 1;


        }
        #endregion

    }

}
