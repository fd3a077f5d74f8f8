/*
 * Wraps one BLE device for a bound list row, computing its id, connection state, signal strength,
 * display name and address from the wrapped IDevice on every read, so nothing is cached. Update
 * can swap in a new device and raises change notifications so bound views read the values again.
 */
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using System;
using System.ComponentModel;
using Xamarin.Forms;

namespace EBike.ViewModels
{
  /// <summary>
  /// Represents device in list of linked or saved devices
  /// </summary>
  public class DeviceListItemViewModel : INotifyPropertyChanged
  {
    public event PropertyChangedEventHandler PropertyChanged;

    void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
    {
      // Copying the delegate into a local before the null check means a handler removed between
      // the check and the call cannot cause a null invocation.
      var changed = PropertyChanged;
      if (changed != null)
        changed(this, new PropertyChangedEventArgs(propertyName));
    }

    public IDevice Device { get; private set; }

    public Guid Id
    {
      get { return Device.Id; }
    }

    //Check is device has been linked or not 
    public bool IsConnected
    {
      get { return Device.State == Plugin.BLE.Abstractions.DeviceState.Connected; }
    }

    public int Rssi
    {
      get { return Device.Rssi; }
    }

    //Get display name of device
    public string Name
    {
      get
      {
        // The null check must come before ToUpper. Upper-casing makes the match ignore letter
        // case, so any advertised name containing the marker shows the fixed name; a null name is
        // returned as null.
        if (Device.Name != null && Device.Name.ToUpper().Contains("CYBENIA"))
        {
          return "Pelviro  E-bike";
        }
        else
          return Device.Name;
      }
    }

    //Get device adress
    public string Address
    {
      get { return Device.NativeDevice.ToString(); }
    }
    public string strId { get { return Device.Id.ToString(); } }

    public string idOrMac
    {
      get
      {
        // On Android the native device's string form is returned; on every other platform the Guid
        // string is.
        if (Xamarin.Forms.Device.RuntimePlatform == "Android")
          return Address;
        else
          return strId;
      }
    }


    /// <summary>
    /// Constructor
    /// </summary>
    public DeviceListItemViewModel(IDevice device)
    {
      Device = device;
      // No handler can be attached while the constructor runs, so these notifications reach no
      // one.
      OnPropertyChanged("IsConnected");
      OnPropertyChanged("idOrMac");
    }

    /// <summary>
    /// Update device status
    /// </summary>
    /// <param name="newDevice"></param>
    public void Update(IDevice newDevice = null)
    {
      // Passing null keeps the current device and only repeats the notifications. Name, Address
      // and Id are not announced here.
      if (newDevice != null)
        Device = newDevice;

      OnPropertyChanged("IsConnected");
      OnPropertyChanged("Rssi");
      OnPropertyChanged("idOrMac");
    }
  }
}
