/*
 * Holds the single DeviceRecord being added and exposes its Guid, name and address for binding.
 * UpdateModel must be called before the properties or AddDevice are used, because dr starts null
 * and every accessor dereferences it. AddDevice then passes the record to a DeviceSettings built
 * over the injected settings store.
 */
using System;
using Plugin.BLE.Abstractions;
using Mvvmicro;
using Plugin.BLE.Abstractions.Contracts;
using EBike.Model;
using Plugin.Settings.Abstractions;
using Acr.UserDialogs;

namespace EBike.ViewModels
{
    public class AddDeviceViewModel : BaseViewModel
    {
        //*** Properties ******************************************
        #region Properties
        private DeviceSettings devicettings;
        /// <summary>
        /// Set only by UpdateModel; each call replaces the record instead of editing the old one.
        /// </summary>
        private DeviceRecord dr;

        public Guid Id
        {
            get
            {
                return dr.Guid;
            }
            set
            {
                dr.Guid = value;
                RaiseProperty("Id");
            }
        }

        public string Name
        {
            get
            {
                return dr.Name;
            }
            set
            {
                dr.Name = value;
                RaiseProperty("Name");
            }
        }
        public string Address
        {
            get
            {
                return dr.Address;
            }
            set
            {
                dr.Address = value;
                RaiseProperty("Address");
            }
        }

        #endregion
        // Constructor 
        //--------------------------------------
        #region ListOfDevicesViewModel

        public AddDeviceViewModel(IAdapter adapter, ISettings settings, IUserDialogs userDialogs) : base(adapter)
        {
            devicettings = new DeviceSettings(settings);
        }
        #endregion

        #region Methods
        public void AddDevice()
        {
            // This is the same record instance the properties edit, so changes made through Id,
            // Name or Address before this call are included.
            devicettings.AddRecord(dr);
        }
        #endregion

        public void UpdateModel(DeviceListItemViewModel item)
        {
            dr = new DeviceRecord(item.Name, item.Id, item.Address);
            // All three properties are raised because the whole record was replaced at once.
            RaiseProperty("Address");
            RaiseProperty("Id");
            RaiseProperty("Name");
        }

    }
}
