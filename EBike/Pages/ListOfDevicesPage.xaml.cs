/*
 * Code-behind of the known-devices list: takes its view model from the Mvvmicro container, opens
 * scanning once location and permissions pass, and opens the bike page after a tapped record
 * connects.
 */
using System;
using EBike.Model;
using EBike.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EBike.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ListOfDevicesPage : BasePage
    {
        public ListOfDevicesPage()
        {
            // Any failure resolving the view model or building the XAML is only logged, so the
            // page may show unbound or empty.
            try
            {
                BindingContext = Mvvmicro.Container.Default.Get<ListOfDevicesViewModel>();
                InitializeComponent();
                NavigationPage.SetHasBackButton(this, false);
            }
            catch (Exception ex)
            {
                Controls.DeviceLog.Error(ex.ToString());
            }
        }

        async void New_Clicked(object sender, EventArgs e)
        {
            var vm = BindingContext as ListOfDevicesViewModel;
            // Checks run left to right and stop at the first false, so permissions are asked about
            // only once location is on.
            if (vm != null && await vm.CheckLocation(true) && await vm.HasCorrectPermissions())
            {
                await Navigation.PushAsync(new ScanPage());
            }
        }

        async void Handle_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            var vm = BindingContext as ListOfDevicesViewModel;
            if (vm != null && e.Item is DeviceRecord rec)
            {
                // The selection is set before connecting, whether or not the connection then
                // succeeds.
                vm.SelectedDeviceRec = rec;
                if (await vm.ConnectToKnownDeviceAsync(rec, true))
                {
                    await Navigation.PushAsync(new MainBikePage());
                }
            }
        }
    }
}
