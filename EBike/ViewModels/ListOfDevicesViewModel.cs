using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Plugin.BLE.Abstractions.Contracts;
using System.Diagnostics;
using Acr.UserDialogs;
using System.Collections.ObjectModel;
using Mvvmicro;
using Plugin.BLE.Abstractions;
using Xamarin.Forms;
using System.Threading;
using Xamarin.Essentials;
using EBike.Model;
using EBike.Pages;
using System.Runtime.CompilerServices;
using Debug = System.Diagnostics.Debug;
using PermissionStatus = Xamarin.Essentials.PermissionStatus;
using EBike.Controls;

namespace EBike.ViewModels
{
  /// <summary>
  /// Main view of bluetooth device list
  /// </summary>
  public class ListOfDevicesViewModel : BaseViewModel
  {
    protected readonly IAdapter adapter; // Bluetooth adapter
    
    // Saved devices list
    private ObservableCollection<DeviceRecord> savedDevices= new ObservableCollection<DeviceRecord>();
    string DeviceName = ""; // Bonding device name
    private DeviceSettings devicettings;

    /// <summary>
    ///   Delete device command
    /// </summary>
    public RelayCommand<object> DeleteCommand { get; }
    /// <summary>
    ///   Pair device command
    /// </summary>
    public RelayCommand<object> PairCommand { get; }
    /// <summary>
    ///   Error history show until 1st connection
    /// </summary>
    public bool ShowHistory { get; set; }

    /// <summary>
    /// Exceptions during setup are caught and discarded, so members assigned after the failing step
    /// keep their default values.
    /// </summary>
    public ListOfDevicesViewModel(IBluetoothLE bluetoothLe, IAdapter _adapter, Plugin.Settings.Abstractions.ISettings settings, IUserDialogs userDialogs) : base(bluetoothLe, _adapter, settings, userDialogs)
    {
      try
      {
        // load device settings from settings file
        devicettings = new DeviceSettings(settings);

        // Init bluetooth
        adapter = _adapter;
        DeleteCommand = new RelayCommand<object>(DeleteDeviceCommand, null);
        PairCommand = new RelayCommand<object>(PairDeviceCommand, null);
        // Bond changes for any device reach OnDeviceBond, not only the device passed to
        // BondToKnowDevice.
        adapter.DeviceBondStateChanged += OnDeviceBond;

        // Not awaited and called with request false, so it only records the GPS state and never
        // offers the settings prompt.
        CheckLocation(false);
      }
      catch (Exception)
      {
      }
    }
    /// <summary>
    ///   Check GPS status
    /// </summary>
    /// <param name="request">Request for open GPS settings if it is off</param>
    /// <returns>Is GPS enabled</returns>
    public async Task<bool> CheckLocation(bool request)
    {
      // Location is requiring only for discovering devices
      // Hence no checking in another platforms

      if (Device.RuntimePlatform == "Android")
      {
        IsGpsEnable = DependencyService.Get<IGpsDependencyService>().IsGpsEnable();
        // The prompt appears only when the caller asks for it and GPS is off. The value returned
        // was read before the prompt, so enabling GPS in settings shows up only on the next call.
        if (!IsGpsEnable & request)
        {
          if (await Dialogs.ConfirmAsync(Resources.PleaseEnableLocationToUseThisApp, Resources.EnableLocation, Resources.LocationSettings, Resources.Add_button_cancel, null))
          {
            DependencyService.Get<IGpsDependencyService>().OpenSettings();
          }
        }   
        return IsGpsEnable;
      }
      else
        return true;

    }
    /// <summary>
    ///   Check is permissions for Bluetooth are granted
    /// </summary>
    /// <returns>true if permissions checked</returns>
    public async Task<bool> HasCorrectPermissions()
    {
        // all permissions could request permission
        var bluetoothState = await DependencyService.Get<IPlatformHelpers>().CheckAndRequestBluetoothPermissions();
        // On denial the user is alerted and sent to the app settings page. BLE is switched on only
        // after permission is granted.
        if (bluetoothState != PermissionStatus.Granted)
        {
            await Dialogs.AlertAsync(Resources.PermissionDeniedNotScanning);
            AppInfo.ShowSettingsUI();
            return false;
        }

        // Check of turned BLE hardware
        DependencyService.Get<IPlatformHelpers>().TurnOnBLE();

        return true;
    }

    /// <summary>
    ///   Check validity of BLE permissions
    /// </summary>
    /// <returns>True if permissions OK</returns>
    public async Task<bool> CheckBLEPermissions()
    {
            // all permissions could request permission
            var bluetoothState = await DependencyService.Get<IPlatformHelpers>().CheckBluetoothPermissions();
        // This check shows no alert of its own, so it suits silent checks such as ScanForDevices.
        if (bluetoothState != PermissionStatus.Granted)
        {
            return false;
        }
        DependencyService.Get<IPlatformHelpers>().TurnOnBLE(); // Check of turned BLE hardware

        return true;
    }
    /// <summary>
    ///   Checking location permissions for Android 
    /// </summary>
    /// <returns>Requested permission status, or unknown if no request was made</returns>
    public async Task<PermissionStatus> Checkpermissions()
    {       
      // Unknown is returned on non-Android platforms, when permission was already granted, and
      // when the request throws PermissionException. Callers cannot tell these cases apart.
      PermissionStatus status = PermissionStatus.Unknown; // Default status is unknown
      if (Device.RuntimePlatform == "Android")
      {
        try
        {
          if (await Permissions.CheckStatusAsync<Permissions.LocationWhenInUse>() != PermissionStatus.Granted)
          {
            status = await Permissions.RequestAsync<Permissions.LocationWhenInUse>();
          }


        }
        catch (PermissionException) { }
      }
      return status;
    }
    /// <summary>
    ///   GPS status
    /// </summary>
    public bool IsGpsEnable
    {
      get => _isGpsEnable;
      set => _isGpsEnable = value;
    }
    /// <summary>
    ///  Go foreground 
    /// </summary>
    public override async void Resume()
    {
       base.Resume();

        // Location is requestings only for discovering devices, not needed close updating app
              
        await Checkpermissions();

        // Refresh devices if saved some permissions
        UpdateUserList();

        // Check Bluetooth in Adapter level
        if (Device.RuntimePlatform == "Android")
        {
            // On Android any state other than On triggers the alert. On iOS only Off does, so
            // other iOS states pass without an alert.
            if (GetState() != BluetoothState.On)
            {
                ShowBLEAlarm();
            }
        }

        // Check Bluetooth in IOs level
        if (Device.RuntimePlatform == "iOS")
        {
            if (GetState() == BluetoothState.Off)
            {
                ShowBLEAlarm();
            }
        }

        // Save bonding history parameter
        var list = devicettings.GetHistory();
      // ShowHistory is true only while the stored bonding history has at least one entry.
      ShowHistory = list.Count > 0;
      RaiseProperties(nameof(ShowHistory));
      
      // Not awaited, so the reconnect below can start before the scan has finished.
      ScanForDevices();

      // Connect to device if application was in background
      if (ApplicationWasOnBackground)
      {
        // Cleared before the connect attempt so a second Resume during the await does not start
        // another attempt.
        ApplicationWasOnBackground = false;
        // try to connect to last used device
        if (SelectedDeviceRec != null)
        {
          if (await ConnectToKnownDeviceAsync(SelectedDeviceRec, true))
          {
            await _navigation.PushAsync(new MainBikePage(), true);
          }
            
        }          
      }
    }

    /// <summary>
    /// Device discovering in accordance to permissions
    /// </summary>
    public async void ScanForDevices()
    {
      if (await CheckBLEPermissions())
      {
        CommandScan();
      }
    }
    public void CancelOfScan()
    {
      IsRefreshing = false;
      RaiseProperty(nameof(IsRefreshing));
    }
    /// <summary>
    /// Warning about disabled Bluetooth with the required restart
    /// </summary>
    public async void ShowBLEAlarm()
    {
      // Check only BLE permissions, without GPS if it is Android
      var status1 = await CheckBLEPermissions();
      if (!status1)
      {
        Dialogs.Alert(Resources.BLE_error_message, Resources.BLE_error_title);
      }
    }

    private bool _isGpsEnable;
    CancellationTokenSource _cancellationTokenSource;

    //Get/Set list of connected devices in system level
    public List<DeviceListItemViewModel> SystemDevices { get; private set; }

    //Get/Set list of saved devices in the app
    public ObservableCollection<DeviceRecord> SavedDevices
    {
      get { return savedDevices; }
      set { savedDevices = value; }
    }

    /// <summary>
    ///   Get system bonded devices
    ///   from Android or iOS system settings
    /// </summary>
    private void GetSystemConnectedOrPairedDevices()
    {
      try
      {
        // Only devices exposing this single service UUID are returned by the system query.
        Guid[] guid = { Guid.Parse("00010001-0000-1000-8000-AF83A6E0CF4D") };

        var pairedDevices = adapter.GetSystemConnectedOrPairedDevices(guid);

        if (pairedDevices != null)
        {
          if (pairedDevices.Count > 0)
          {
            // Update app list status according to system status
            for (int i = 0; i < savedDevices.Count; i++)
            {
              try
              {
                // First throws when no paired device matches. The catch is per record, so the loop
                // continues and that record keeps its current IsNotPairing value.
                var dev = pairedDevices.First(d => d.Id.Equals(savedDevices[i].Guid));
                if (dev != null)
                {
                  // Records are only ever marked as paired here; this method never sets
                  // IsNotPairing back to true.
                  savedDevices[i].IsNotPairing = false;
                }
              }
              catch (Exception)
              {              
              }
            }            
          }        
        }
      }

      catch (Exception)
      {

      }
    }

    /// <summary>
    ///   Change current bluetooth device
    /// </summary>
    public DeviceListItemViewModel SelectedDevice
    {
      set
      {
        selecteddevice = value;
      }
      get { return selecteddevice; }
    }

    /// <summary>
    ///   Get/Set saved device record
    /// </summary>
    public DeviceRecord SelectedDeviceRec
    {
      set { selecteddevicerec = value; }
      get { return selecteddevicerec; }
    }

    /// <summary>
    ///  Manual scanning
    /// </summary>
    public RelayCommand ScanCommand
    {
      get
      {
        // Each read of ScanCommand returns a new command instance.
        return new RelayCommand(() => CommandScan(), null);
      }
    }
    /// <summary>
    ///   Flag "IsRefreshing" provides scanning busy indicator running
    /// </summary>
    public bool IsRefreshing { get; set; }
    public void CommandScan()
    {
      // The method runs synchronously, so IsRefreshing is false both before and after and the busy
      // indicator is stopped as soon as the list is refreshed.
      IsRefreshing = false;
      RaiseProperty(nameof(IsRefreshing));
      if (SystemDevices != null)
      {
        SystemDevices.Clear();
        RaiseProperty(nameof(SystemDevices));
      }
      // Get system devices and bond status
      GetSystemConnectedOrPairedDevices();

      IsRefreshing = false;
      RaiseProperty(nameof(IsRefreshing));
    }
    /// <summary>
    ///   Delete one device
    /// </summary>
    /// <param name="device">Device to delete</param>
    private async void DeleteDevice(DeviceRecord device)
    {
      if (await Dialogs.ConfirmAsync(string.Format(Resources.Message_delete, device.Name, device.Guid), Resources.Button_delete, Resources.Button_delete, Resources.Button_cancel))
      {
        // Delete from saved list
        devicettings.DelRecord(new DeviceRecord(device.Name, device.Guid, device.Address));
        // and from current list
        UpdateUserList ();        
      }
    }
    /// <summary>
    /// Refresh current device list from saved
    /// </summary>
    private void UpdateUserList()
    {
      // The collection is cleared in place rather than replaced, so views bound to SavedDevices
      // stay attached.
      var list = devicettings.GetListOfDevices ();

      // Clear previous list
      if (savedDevices != null)
      {
        savedDevices.Clear ();
      }
      else
        savedDevices = new ObservableCollection<DeviceRecord>();

      // Copy last used devices list from settings to current list
      for (int i = 0; i < list.Count; i++)
      {
        DeviceRecord rec = devicettings.GetRecord (list[i]);
        // New DeviceRecord objects are added, so later changes such as IsNotPairing stay in this
        // list and are not written to settings.
        savedDevices.Add (new DeviceRecord (rec.Name, rec.Guid, rec.Address));
      }

      // Get system devices and bond status
      GetSystemConnectedOrPairedDevices();

      RaiseProperty (nameof(SavedDevices)); // Refresh list
    }
    /// <summary>
    /// Delete device command
    /// </summary>
    /// <param name="obj">Device to delete</param>
    public void DeleteDeviceCommand(object obj)
    {
      if (obj is DeviceRecord d)
      {
        DeleteDevice(d);
      }
    }
    /// <summary>
    /// Pair device command handler
    /// </summary>
    /// <param name="obj">Bonding device</param>
    public async void PairDeviceCommand(object obj)
    {
      var device = obj as DeviceRecord;
      if (device != null)
      {
        await BondToKnowDevice(device);
      }
    }
    /// <summary>
    /// Bonding progress window canceling
    /// </summary>
    private void onCancel ()
    {
      // Set before Cancel so the catch in BondToKnowDevice sees a user cancel and shows no timeout
      // alert.
      isUserCancel = true;
      tokenforBonding.Cancel();

    }
    Guid bondguid;
    private bool secondattempt;
    CancellationTokenSource tokenforBonding;

    /// <summary>
    /// Device bonding command
    /// </summary>
    /// <param name="device">Device to bond</param>
    /// <returns></returns>
    public async Task BondToKnowDevice(DeviceRecord device)
      {
      // Per-attempt state is reset here. secondattempt lets OnDeviceBond pass over the first
      // NotBonded event of this attempt.
      DeviceName = device.Name;
      bondguid = device.Guid;
      secondattempt = false;
      isUserCancel = false;
      // The previous source is disposed before it is replaced, so repeated bonding attempts do not
      // pile up timers.
      tokenforBonding?.Dispose();
      tokenforBonding = new CancellationTokenSource();
      // The 30 s timeout and the Cancel button both end the connect call with an exception, which
      // the catch below tells apart.
      tokenforBonding.CancelAfter(30000);

      var pgconf = new ProgressDialogConfig
      {
        Title = string.Format("Bonding to\r\n{0}\r\n{1}\r\n", device.Name, device.Guid),
        CancelText = "Cancel",
        IsDeterministic = false,
        OnCancel = onCancel
      };
      // The progress dialog is disposed when the block exits, including the early return after a
      // user cancel.
      using (var progress = Dialogs.Progress(pgconf)) // To create a progress
      {
        try
        {
          progress.Show ();

          await adapter.ConnectToKnownDeviceAsync (device.Guid, new ConnectParameters (UseAutoConnect, true), tokenforBonding.Token);
        }
        catch (Exception ex)
        {

          // Checked first because a user cancel also sets IsCancellationRequested. Without this
          // order a manual cancel would show the timeout alert.
          if (isUserCancel)
            return;
          if (tokenforBonding.IsCancellationRequested)
            Dialogs.Alert("Timeout of bonding.\r\nPerhaps this is not bond to the device.\r\nPlease make the device visible", "Connection error");
          else
            Dialogs.Alert(ex.Message, "Connection error");

        }
      }
    }
    /// <summary>
    /// Event handler of bonding device change
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e">Bonding parameters</param>
    void OnDeviceBond(object sender, Plugin.BLE.Abstractions.EventArgs.DeviceBondStateChangedEventArgs e)
    {
      try
      {
        if (e.State == Plugin.BLE.Abstractions.DeviceBondState.NotBonded)
        {
          // The first NotBonded of an attempt is tolerated. Nothing here sets secondattempt back
          // to false, so every later NotBonded shows the alert until the next BondToKnowDevice
          // call.
          if (!secondattempt)
          {
            secondattempt = true;
          }
          else
          {
            Dialogs.Alert("Perhaps this is not bond to the device\r\nPlease make the device visible", "Bonding error");
          }
        }

        if (e.State == Plugin.BLE.Abstractions.DeviceBondState.Bonded)
        {
          // A finished bond rebuilds the list so the paired state is read again from the system.
          UpdateUserList();
        }
      }
      catch (Exception ex)
      {
        Dialogs.Alert(ex.Message, "Bonding error");
      }

    }

    /// <summary>
    /// Flag is it application first run 
    /// </summary>
    static bool firstrun = true;

  }
}
