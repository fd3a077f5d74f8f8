using EBike.Models;
using EBike.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Timers;
using System.Linq;
using EBike.Singletons;
using EBike.Services;

namespace EBike.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SettingsPage : BasePage
    {
        public SettingsPage()
        {
            InitializeComponent();
            List.ItemsSource = Settings.AllSettings().Take(Settings.AllSettings().Count - 3).ToList();
        }
    }
}
