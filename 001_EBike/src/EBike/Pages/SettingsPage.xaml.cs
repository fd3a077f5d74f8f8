using ProgressRing.Plugin;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using EBike.Library;
using EBike.Controller;
using Plugin.Settings;
using EBike.Settings;
using EBike.Custom;
using static EBike.Controller.AppController;
using Plugin.Settings.Abstractions;

namespace EBike.Pages {
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SettingsPage : BasePage {

    }
}
