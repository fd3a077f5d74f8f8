// Stand-in for Xamarin.Forms.Platform.Android: the part of Xamarin.Forms' Android platform that the EBike head
// calls. Forms.Init makes the platform Android; LoadApplication starts the app (its main page appears).
using Android.App;
using Android.Content;
using Android.OS;

namespace Xamarin.Forms
{
    public static class Forms
    {
        public static void Init(Context activity, Bundle bundle)
        {
            Device.RuntimePlatform = Device.Android;
        }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    public class FormsAppCompatActivity : Activity
    {
        protected void LoadApplication(Application application)
        {
            application.SendStart();
        }
    }
}
