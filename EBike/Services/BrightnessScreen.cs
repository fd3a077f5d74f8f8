using System;
using Plugin.BLE.Abstractions.Contracts;
using Xamarin.Forms;

namespace EBike.Services
{
    /// <summary>
    /// Carries one sensor reading. For ILightSensor it is in lux, and AutoLight compares it against
    /// 150 and 500.
    /// </summary>
    public class SensorValueChangedEventArgs : EventArgs
    {
        public float Value { get; set; }
    }

    // Screen brightness of the phone (0..255) and its automatic mode
    public interface IBrightnessScreen
    {
        int Brightness { get; set; }
        /// <summary>
        /// Set from the same stored value as Brightness: a stored value above 1000 means automatic
        /// mode.
        /// </summary>
        bool IsAuto { get; set; }
    }

    // Ambient light sensor, in lux
    public interface ILightSensor
    {
        event EventHandler<SensorValueChangedEventArgs> SensorValueChanged;
        void Start();
        void Stop();
    }
}
