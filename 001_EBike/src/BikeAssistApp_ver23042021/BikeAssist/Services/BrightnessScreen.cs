using System;
using Plugin.BLE.Abstractions.Contracts;
using Xamarin.Forms;

namespace EBike.Services
{
    public class SensorValueChangedEventArgs : EventArgs
    {
        public float Value { get; set; }
    }
}
