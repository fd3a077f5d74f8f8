/*
 * Describes one device for data binding and storage. Name, Guid and Address raise PropertyChanged,
 * while the trip, light, brightness and battery-estimate settings are plain properties. ID hashes
 * Name plus Guid with 64-bit FNV-1a, and DeviceSettings uses that ID as the storage key. The two
 * ten-element factor arrays start at fixed defaults. ResetTrip restores those defaults, and
 * UpdateArraysFactors pulls the arrays toward the stored averages.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

using Xamarin.Forms.GoogleMaps;


namespace EBike.Model
{
    public class DeviceRecord: INotifyPropertyChanged
    {
        string name = "";
        string address = "";
        Guid guid;
        bool isNotPairing = true;

        public event PropertyChangedEventHandler PropertyChanged;

        void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            var changed = PropertyChanged;
            if (changed != null)
            {
                changed.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public string Name
        {
            get => name;
            set
            {
                name = value;
                OnPropertyChanged();
            }
        }
        public string ID
        {
            // A null Name concatenates as empty text. Renaming a device gives it a new ID, so a
            // record saved under the old ID is not found by the new one.
            get => HashFNV1a(Name + Guid.ToString());
        }
        public Guid Guid
        {
            get => guid;
            set
            {
                guid = value;
                OnPropertyChanged();
            }
        }
        public string Address
        {
            get => address;
            set
            {
                address = value;
                OnPropertyChanged();
            }
        }

        public string idOrMac
        {
            get
            {
                // Returns Address on Android and the Guid text on every other platform.
                if (Xamarin.Forms.Device.RuntimePlatform == Xamarin.Forms.Device.Android)
                {
                    return Address;
                }
                return Guid.ToString();
            }
        }

        public bool IsNotPairing
        {
            get
            {
                // On iOS this always reports false, whatever was stored.
                if (Xamarin.Forms.Device.RuntimePlatform == Xamarin.Forms.Device.iOS) { return false; };
                return isNotPairing;
            }
            set
            {
                isNotPairing = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The constructor sets these same values again.
        /// </summary>
        public float SystemBrightness{get;set;}=255;
        public float SystemBrightnessNigth { get; set; } = 180;

        public DeviceRecord(string _name, Guid _guid, string _address)
        {
            Name = _name;
            Guid = _guid;
            Address = _address;
            
            OnPropertyChanged("Name");
            OnPropertyChanged("Guid");
            OnPropertyChanged("Address");

            // Trip and display values start at zero or off, but SetDistance and ResetTime start at
            // -1.
            AverageSpeed = 0;
            TotalDistance = 0;
            MaxSpeed = 0;

            AutoLight = false;
            Units = false;
            NigthMode = false;

            TripTime = 0;
            Distance = 0;

            TripTimeB = 0;
            TripDistance = 0;
            SetDistance = -1;

            SystemBrightness = 255;
            SystemBrightnessNigth = 180;

            AverageConsumptionCorrect = 30;
            RemainingcapacityCorrect = 0;

            StateLight = false;

            InfoIndex = 0;


            // Ten equal starting factors. UpdateArraysFactors blends toward these same defaults.
            RemainingcapacityArrayFactors = new double[] { 0.25, 0.25, 0.25, 0.25, 0.25,
                                                           0.25, 0.25, 0.25, 0.25, 0.25,};
            TimeRemainingcapacityArrayFactors = new double[] { 150, 150, 150, 150, 150,
                                                               150, 150, 150, 150, 150,
                                                             };
            ResetTime = -1;
            AverageConsumption = 0;
            AverageTime = 0;
            BikeMode = 0;

            HomePosition = new Position(0, 0);
        }

        /// <summary>
        /// Only restores the two factor arrays. Trip counters such as TripTime and TripDistance are
        /// left unchanged.
        /// </summary>
        public void ResetTrip()
        {
            RemainingcapacityArrayFactors = new double[] { 0.25, 0.25, 0.25, 0.25, 0.25,
                                                           0.25, 0.25, 0.25, 0.25, 0.25,};
            TimeRemainingcapacityArrayFactors = new double[] { 150, 150, 150, 150, 150,
                                                               150, 150, 150, 150, 150,
                                                             };
        }

        /// <summary>
        /// Sets every element to the midpoint of the average and the default, since 0.5 * x + 0.125
        /// is (x + 0.25) / 2 and 0.5 * t + 75 is (t + 150) / 2. For AverageConsumption 0.65 each
        /// factor becomes 0.45, and at 0.25 nothing changes. An average of zero leaves its array as
        /// it was.
        /// </summary>
        public void UpdateArraysFactors()
        {
            if(AverageConsumption != 0)
            {
                for (var i=0; i < RemainingcapacityArrayFactors.Length; i++)
                {
                    RemainingcapacityArrayFactors[i] = 0.5 * AverageConsumption + 0.125;
                }
            }

            if (AverageTime != 0)
            {
                for (var i = 0; i < TimeRemainingcapacityArrayFactors.Length; i++)
                {
                    TimeRemainingcapacityArrayFactors[i] = 0.5 * AverageTime + 75;
                }
            }
        }

        public double[] RemainingcapacityArrayFactors{get;set;}
        public double[] TimeRemainingcapacityArrayFactors { get; set; }
        public double AverageConsumption{get;set;}
        public double AverageTime { get; set; }
        public double RemainingcapacityCorrect { get; set; }
        public double AverageConsumptionCorrect { get; set; }
        public double AverageSpeed { get; set; }
        public double TotalDistance { get; set; }
        public double MaxSpeed { get; set; }
        public double TripTime { get; set; }
        public double Distance { get; set; }
        public double TripTimeB { get; set; }
        public double TripDistance { get; set; }
        public double SetDistance { get; set; }
        public bool AutoLight { get; set; }
        public int BikeMode { get; set; }
        public byte AssistLevel { get; set; }
        public bool StateLight { get; set; }
        public bool Units { get; set; }
        public bool NigthMode { get; set; }

        public Position HomePosition { get; set; }
        public int InfoIndex { get; set; }

        public int ResetTime { get; set; }


        /// <summary>
        /// 64-bit FNV-1a over UTF-16 code units. Each char is XORed in whole, then the hash is
        /// multiplied by the FNV prime, wrapping modulo 2^64 in the default unchecked context. The
        /// method returns the decimal text of the final ulong, and empty input returns the offset
        /// basis.
        /// </summary>
        public string HashFNV1a(string text)
        {
            ulong hash = 14695981039346656037;

            for (int i = 0; i < text.Length; i++)
            {
                hash = hash ^ text[i];
                hash = hash * 1099511628211;
            }

            return hash.ToString();
        }
    }

}
