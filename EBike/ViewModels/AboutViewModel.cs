/*
 * Backs the About screen: a command opens a fixed web contact page through Device.OpenUri, and
 * Version joins a localized label with a version text written in code.
 */
using System;
using Acr.UserDialogs;
using EBike.Model;
using Mvvmicro;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using Plugin.BLE.Abstractions.Exceptions;
using Plugin.Settings.Abstractions;
using Xamarin.Forms;

namespace EBike.ViewModels
{
    public class AboutViewModel : BaseViewModel
    {
        private readonly IUserDialogs _userDialogs;

        //*** Constructor *****************************************
        public AboutViewModel(IAdapter adapter, IUserDialogs userDialogs) : base(adapter)
        {
            _userDialogs = userDialogs;
        }


        //*** Commands ********************************************
        public RelayCommand OpenContact { get { return new RelayCommand(() => ContactOpen()); } }

        
        //*** Methods *********************************************
        private void ContactOpen()
        {
            Device.OpenUri(new Uri("https://www.vendor.example/da/teknik/connect-"));
        }

        /// <summary>
        /// Resume and Suspend only forward to BaseViewModel.
        /// </summary>
        public override void Resume()
        {
            base.Resume();
        }

        public override void Suspend()
        {
            base.Suspend();
        }

        public string Version
        {
            get
            {
                // The label is read from Resources.About_string4 in the current resource culture,
                // while the version number itself must be changed here in code.
                return Resources.About_string4 + " 1.0.1 build 26";
            }
        }
    }
}
