/*
 * Page that binds to a ScanViewModel from the Mvvmicro default container and forwards taps to it:
 * tapping a list item opens AddDevicePage for the view model's SelectedDevice, and the custom back
 * control calls BackButtonPressed.
 */
using EBike.Controls;
using EBike.ViewModels;
using System;
using System.ComponentModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EBike.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ScanPage : BasePage
    {
        public ScanPage()
        {
            try
            {
                // Set before InitializeComponent so bindings created from the XAML pick up this
                // view model.
                BindingContext = Mvvmicro.Container.Default.Get<ScanViewModel>();
                InitializeComponent();

                NavigationPage.SetHasBackButton(this, false);
            }
            catch (Exception ex)
            {
                // A construction failure is logged, not rethrown, so the page can exist without a
                // view model, which is why the handlers check for null.
                DeviceLog.Error(ex.ToString());
            }
        }

        async void Handle_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            var vm = BindingContext as ScanViewModel;
            if (vm != null && vm.SelectedDevice != null)
            {
                await Navigation.PushAsync(new AddDevicePage(vm.SelectedDevice));
            }
        }

        async void Back_Tapped(object sender, System.EventArgs e)
        {
            var vm = BindingContext as ScanViewModel;
            if (vm != null)
            {
                // Back navigation goes through here because the default back button is hidden.
                await vm.BackButtonPressed();
            }
        }
    }
}
