// Stand-in for Mono.Android (the Android API of Xamarin.Android): only what the EBike Android head calls.
// The "phone" here is this process: system settings live in memory, the light sensor reports the lux in
// EBIKE_LUX, the API level comes from EBIKE_ANDROID_SDK (default 30), and what Android would show is printed.
// As on Android, an activity started from a context that is no activity needs the new-task flag.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

namespace Android.Runtime
{
    public static class ResourceIdManager
    {
        /// <summary>
        /// Empty in this stub; in Xamarin.Android it refreshes the resource IDs of referenced
        /// libraries.
        /// </summary>
        public static void UpdateIdValues()
        {
        }
    }

    public interface IJavaObject : IDisposable
    {
        IntPtr Handle { get; }
    }
}

namespace Java.Lang
{
    public class Object : Android.Runtime.IJavaObject
    {
        /// <summary>
        /// Always zero here, where Xamarin.Android gives the JNI handle of the peer Java object.
        /// </summary>
        public IntPtr Handle => IntPtr.Zero;

        public void Dispose()
        {
        }
    }
}

namespace Android.OS
{
    public class Bundle
    {
    }

    public enum BuildVersionCodes
    {
        Lollipop = 21,
        LollipopMr1 = 22,
        R = 30,
        S = 31
    }

    public static class Build
    {
        public static class VERSION
        {
            public static BuildVersionCodes SdkInt =>
                (BuildVersionCodes)int.Parse(Environment.GetEnvironmentVariable("EBIKE_ANDROID_SDK") ?? "30", CultureInfo.InvariantCulture);
        }
    }
}

namespace Android.Content
{
    [Flags]
    public enum ActivityFlags
    {
        NewTask = 0x10000000
    }

    public class Intent
    {
        public Intent(string action)
        {
            Action = action;
        }

        public string Action { get; }

        public ActivityFlags Flags { get; private set; }

        public Intent AddFlags(ActivityFlags flags)
        {
            Flags |= flags;
            return this;
        }
    }

    public class ContentResolver
    {
    }

    public abstract class Context
    {
        public const string SensorService = "sensor";
        public const string LocationService = "location";

        static readonly Dictionary<string, object> services = new Dictionary<string, object>
        {
            { SensorService, new Android.Hardware.SensorManager() },
            { LocationService, new Android.Locations.LocationManager() }
        };

        public ContentResolver ContentResolver { get; } = new ContentResolver();

        /// <summary>
        /// An unknown service name throws KeyNotFoundException in this stub; Android returns null.
        /// </summary>
        public object GetSystemService(string name) => services[name];

        public void StartActivity(Intent intent)
        {
            if (!(this is Android.App.Activity) && !intent.Flags.HasFlag(ActivityFlags.NewTask))
                throw new Android.Util.AndroidRuntimeException("Calling startActivity() from outside of an Activity context requires the FLAG_ACTIVITY_NEW_TASK flag.");
            Console.WriteLine($"[android] start activity {intent.Action}");
        }
    }
}

namespace Android.App
{
    public class Activity : Android.Content.Context
    {
        // What Android's activity thread calls to run the lifecycle
        public void PerformCreate(Android.OS.Bundle savedInstanceState)
        {
            OnCreate(savedInstanceState);
        }

        protected virtual void OnCreate(Android.OS.Bundle savedInstanceState)
        {
        }
    }

    // The application's own context, which is no activity
    public class Application : Android.Content.Context
    {
        public static Android.Content.Context Context { get; } = new Application();
    }
}

namespace Android.Provider
{
    public static class Settings
    {
        public const string ActionLocationSourceSettings = "android.settings.LOCATION_SOURCE_SETTINGS";

        public static class System
        {
            public const string ScreenBrightness = "screen_brightness";
            public const string ScreenBrightnessMode = "screen_brightness_mode";

            static readonly Dictionary<string, int> values = new Dictionary<string, int>
            {
                { ScreenBrightness, 128 },
                { ScreenBrightnessMode, 0 }
            };

            public static int GetInt(Android.Content.ContentResolver resolver, string name)
            {
                lock (values)
                    return values[name];
            }

            /// <summary>
            /// Always stores the value and returns true, with no WRITE_SETTINGS permission check as
            /// Android makes; the resolver is ignored.
            /// </summary>
            public static bool PutInt(Android.Content.ContentResolver resolver, string name, int value)
            {
                lock (values)
                    values[name] = value;
                global::System.Console.WriteLine($"[android] system setting {name} = {value}");
                return true;
            }
        }
    }
}

namespace Android.Hardware
{
    public enum SensorType
    {
        Light = 5
    }

    public enum SensorDelay
    {
        Normal = 3
    }

    public class Sensor
    {
        public SensorType Type { get; internal set; }
    }

    public class SensorEvent
    {
        public Sensor Sensor { get; internal set; }
        public IList<float> Values { get; internal set; }
    }

    public enum SensorStatus
    {
        Unreliable = 0
    }

    public interface ISensorEventListener : Android.Runtime.IJavaObject
    {
        void OnAccuracyChanged(Sensor sensor, SensorStatus accuracy);
        void OnSensorChanged(SensorEvent e);
    }

    // Reports the lux in EBIKE_LUX about every half second to each registered listener
    public class SensorManager
    {
        readonly Dictionary<ISensorEventListener, Timer> listeners = new Dictionary<ISensorEventListener, Timer>();

        /// <summary>
        /// Never null here; Android returns null when the device lacks the sensor.
        /// </summary>
        public Sensor GetDefaultSensor(SensorType type) => new Sensor { Type = type };

        public bool RegisterListener(ISensorEventListener listener, Sensor sensor, SensorDelay rate)
        {
            lock (listeners)
            {
                UnregisterListener(listener);
                // Readings come on a thread-pool timer every 500 ms whatever the rate, not on the
                // main looper thread where Android delivers them by default.
                listeners[listener] = new Timer(_ =>
                {
                    var lux = Environment.GetEnvironmentVariable("EBIKE_LUX");
                    if (lux != null)
                        listener.OnSensorChanged(new SensorEvent { Sensor = sensor, Values = new[] { float.Parse(lux, CultureInfo.InvariantCulture) } });
                }, null, 500, 500);
            }
            return true;
        }

        public void UnregisterListener(ISensorEventListener listener)
        {
            lock (listeners)
            {
                if (listeners.Remove(listener, out var timer))
                    timer.Dispose();
            }
        }
    }
}

namespace Android.Locations
{
    public class LocationManager
    {
        public const string GpsProvider = "gps";

        /// <summary>
        /// Ignores the provider argument.
        /// </summary>
        public bool IsProviderEnabled(string provider) => Environment.GetEnvironmentVariable("EBIKE_GPS") != "off";
    }
}

namespace Android.Bluetooth
{
    public class BluetoothAdapter
    {
        public static BluetoothAdapter DefaultAdapter { get; } = new BluetoothAdapter();

        public bool IsEnabled { get; private set; } = true;

        /// <summary>
        /// Switches on at once here; Android's Enable is asynchronous.
        /// </summary>
        public bool Enable()
        {
            IsEnabled = true;
            return true;
        }
    }
}

namespace Android.Util
{
    public class AndroidRuntimeException : Exception
    {
        public AndroidRuntimeException(string message) : base(message) { }
    }

    public static class Log
    {
        public static int Info(string tag, string msg) => Write("I", tag, msg);
        public static int Warn(string tag, string msg) => Write("W", tag, msg);
        public static int Error(string tag, string msg) => Write("E", tag, msg);

        static int Write(string level, string tag, string msg)
        {
            Console.WriteLine($"{level}/{tag}: {msg}");
            return 0;
        }
    }
}
