/*
 * Shows the history screen: the constructor takes a HistoryViewModel from the Mvvmicro container
 * as binding context and hides the back button, and tap handlers pass clear and back actions to
 * that view model.
 */
using EBike.ViewModels;
using System;
using System.ComponentModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Mvvmicro;
using Acr.UserDialogs;
using Plugin.Vibrate;

namespace EBike.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class HistoryPage : BasePage
    {
        public HistoryPage()
        {
            try
            {
                // The context is set before InitializeComponent, so XAML bindings resolve against
                // the view model as the page loads.
                BindingContext = Mvvmicro.Container.Default.Get<HistoryViewModel>();
                InitializeComponent();
                NavigationPage.SetHasBackButton(this, false);
            }
            catch (Exception ex)
            {
                // Any failure is only logged, which can leave the page without content or context.
                Controls.DeviceLog.Error(ex.ToString());
            }
        }

        private void ButtonClear_Clicked(object sender, EventArgs e)
        {
            // If the context is not a HistoryViewModel, including null, the tap does nothing.
            if (BindingContext is HistoryViewModel vm)
            {
                vm.ClearHistory();
            }
        }

        private async void Back_Tapped(object sender, EventArgs e)
        {
            if (BindingContext is HistoryViewModel vm)
            {
                await vm.BackButtonPressed();
            }
        }
    }
}
