/*
 * Shows a page for adding a device from a list item. The constructor gets an AddDeviceViewModel
 * from the container, loads the item into it, then builds the XAML. The tap handlers pass work to
 * the view model or navigate.
 */
using System;
using EBike.ViewModels;
using Mvvmicro;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using DeviceInfo = Xamarin.Essentials.DeviceInfo;

namespace EBike.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AddDevicePage : BasePage
    {
        public AddDevicePage(DeviceListItemViewModel item)
        {
            try
            {
                // The view model is bound and updated before InitializeComponent, so bindings read
                // the already loaded item.
                this.BindingContext = Container.Default.Get<AddDeviceViewModel>();

                var vm = this.BindingContext as AddDeviceViewModel;

                if (vm != null)
                {
                    vm.UpdateModel(item);
                }

                this.InitializeComponent();
            }
            catch (Exception ex)
            {
                // Errors are only logged, so the page can still open without components or a
                // binding context.
                Controls.DeviceLog.Error(ex.ToString());
            }
        }

        async void AddDeviceCommand(Object sender, System.EventArgs e)
        {
            var vm = this.BindingContext as AddDeviceViewModel;

            if (vm != null)
            {
                vm.AddDevice();
            }

            // Returns to the root page even when no view model was found.
            await Navigation.PopToRootAsync();   
        }

        async void CancelCommand(Object sender, System.EventArgs e)
        {
            await Navigation.PopAsync();
        }

        async void Back_Tapped(Object sender, System.EventArgs e)
        {
            var vm = this.BindingContext as AddDeviceViewModel;

            if (vm != null)
            {
                // The page does not navigate itself here; BackButtonPressed decides what follows.
                await vm.BackButtonPressed();
            }
        }
    }
}
