/*
 * Android entry activity: creates the base activity, initialises Xamarin.Forms, then loads the
 * shared App with the device API level as an int.
 */
using Android.App;
using Android.OS;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace EBike.Droid
{
    public class MainActivity : FormsAppCompatActivity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            Forms.Init(this, savedInstanceState);
            LoadApplication(new App((int)Build.VERSION.SdkInt));
        }
    }
}
