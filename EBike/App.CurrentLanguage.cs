/*
 * Holds the app-wide language code in a static field, starting as "EN".
 */
using Xamarin.Forms;
using Xamarin.Essentials;
using Xamarin.Forms.Xaml;
using Xamarin.Forms.Internals;

namespace EBike
{
    public partial class App : Application
    {
        public static string CurrentLanguage = "EN"; // default language
    }
}
