using Xamarin.Forms;
using Plugin.BLE.Abstractions.Contracts;
using System;
using Acr.UserDialogs;
using Mvvmicro;

namespace EBike.ViewModels
{
  /// <summary>
  ///   Software license View
  /// </summary>
  public class LicenseViewModel : BaseViewModel
  // Additional license open functions
  // Inherits main class
  {
    readonly IUserDialogs _userDialogs;

    public LicenseViewModel(IAdapter adapter, IUserDialogs userDialogs) : base(adapter)
    {
      _userDialogs = userDialogs;
    }
    private void LicenseOpen()
    {
      Xamarin.Forms.Device.OpenUri(new System.Uri("http://www.apache.org/licenses/LICENSE-2.0"));
    }

    /// <summary>
    ///   Open License
    /// </summary>
    public RelayCommand OpenLicense
    {
      get
      {
        // A new command is built on every read, and the null predicate means it can always run.
        return new RelayCommand(() => LicenseOpen(), null);
      }
    }
  }
}
