/*
 * Code-behind for a page that takes its view model from the shared container, hides the navigation
 * back button, passes taps on its own back control to the view model, and opens a privacy policy
 * link.
 */
using System;
using EBike.ViewModels;
using Mvvmicro;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EBike.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AboutPage : BasePage
    {
        public AboutPage()
        {
            try
            {
                BindingContext = Container.Default.Get<AboutViewModel>();
                InitializeComponent();
                NavigationPage.SetHasBackButton(this, false);
            }
            catch (Exception ex)
            {
                // Errors are logged, not rethrown.
                Controls.DeviceLog.Error(ex.ToString());
            }
        }

        async void Back_Tapped(System.Object sender, System.EventArgs e)
        {
            var viewModel = BindingContext as AboutViewModel;
            // The cast yields null if the context is not an AboutViewModel, so the tap does
            // nothing.
            if (viewModel != null)
                await viewModel.BackButtonPressed();
        }

        async void Privacypolicy_Tapped(System.Object sender, System.EventArgs e)
        {
            await Launcher.OpenAsync(new Uri("https://www.cybenia.com/en/privacy-policy"));
        }
    }
}
