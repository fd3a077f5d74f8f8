/*
 * Code-behind for a license page: it takes its view model from the default container, hides the
 * navigation back button and hands its own back tap to the view model.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EBike.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LicensePage : BasePage
    {
        public LicensePage()
        {
            try
            {
                BindingContext = Mvvmicro.Container.Default.Get<ViewModels.LicenseViewModel>();
                InitializeComponent();
                NavigationPage.SetHasBackButton(this, false);
            }
            catch (Exception ex)
            {
                // Construction errors are logged, not rethrown, so the page may stay partly built.
                Controls.DeviceLog.Error(ex.ToString());
            }
        }

        async void Back_Tapped(object sender, EventArgs e)
        {
            // Skipped when the binding context is not a license view model, such as after a failed
            // constructor.
            if (BindingContext is ViewModels.LicenseViewModel vm)
                await vm.BackButtonPressed();
        }
    }
}
