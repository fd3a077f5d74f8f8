/*
 * Turns the light sensor into an event source: Start registers this object as the sensor listener,
 * each reading is raised as SensorValueChanged carrying its first value, and Stop unregisters it.
 */
using System;
using Application = Android.App.Application;
using Android.Content;
using Android.Hardware;
using EBike.Services;
using Xamarin.Forms;

[assembly: Dependency(typeof(EBike.Droid.Services.LightSensor))]
namespace EBike.Droid.Services
{
    // The ambient light sensor, in lux
    public class LightSensor : Java.Lang.Object, ILightSensor, ISensorEventListener
    {
        public event EventHandler<SensorValueChangedEventArgs> SensorValueChanged;

        SensorManager Manager => (SensorManager)Application.Context.GetSystemService(Context.SensorService);

        public void Start()
        {
            Manager.RegisterListener(this, Manager.GetDefaultSensor(SensorType.Light), SensorDelay.Normal);
        }

        public void Stop()
        {
            Manager.UnregisterListener(this);
        }

        /// <summary>
        /// Accuracy changes are ignored; only readings are passed on.
        /// </summary>
        public void OnAccuracyChanged(Sensor sensor, SensorStatus accuracy)
        {
        }

        public void OnSensorChanged(SensorEvent e)
        {
            // A light reading carries its lux in the first element of Values.
            SensorValueChanged?.Invoke(this, new SensorValueChangedEventArgs { Value = e.Values[0] });
        }
    }
}
