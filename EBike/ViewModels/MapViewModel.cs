/*
 * Exposes live ride data from the connected bike to the map page as bindable properties: speed,
 * distance, battery level and assist level, in metric or imperial units. Resume subscribes to the
 * bike service's UpdateCharacteristic event and Suspend removes it, so the two must stay paired.
 * Between them, each notification re-raises the affected properties, and the page re-reads the
 * computed getters. The unit flag read from BikeSettings drives both the unit labels and the
 * number conversions.
 */
using System;
using System.Linq;
using Acr.UserDialogs;
using EBike.Helpers;
using EBike.Pages;
using Mvvmicro;
using Plugin.BLE.Abstractions.Contracts;
using Xamarin.Forms;
using Xamarin.Forms.GoogleMaps;

namespace EBike.ViewModels
{
    public class MapViewModel : BaseViewModel
    {
        private readonly IUserDialogs _userDialogs;

        private string address = "uknown";
        private string speedUnit = "km/h";
        private string distanceUnit = "km";
        private int assistLevelLocal;
        private bool bspeedUnit;

        /// <summary>
        /// The loading dialog shown here stays up until Resume hides it, so the page is masked from
        /// construction until it first resumes.
        /// </summary>
        public MapViewModel(IAdapter adapter, IUserDialogs userDialogs) : base(adapter) {
            _userDialogs = userDialogs;
            Dialogs.ShowLoading(Resources.Message_loading, MaskType.Gradient);
        }


        /// <summary>
        /// The route and position dialogs share one loading overlay, so either Hide method closes
        /// whichever one is showing.
        /// </summary>
        public void ShowGetPath() => Dialogs.ShowLoading(Resources.Map_message_route, MaskType.Gradient);
        public void HideGetPath() => Dialogs.HideLoading();
        public void ShowGetPosition() => Dialogs.ShowLoading(Resources.Map_message_position, MaskType.Gradient);
        public void HideGetPosition() => Dialogs.HideLoading();

        public RelayCommand<object> BikeCommand => new RelayCommand<object>(SettingsBike);
        public bool locktap { get; set; }

        /// <summary>
        /// locktap is cleared only after the awaited push completes, so it stays set while
        /// navigation is in progress.
        /// </summary>
        public async void SettingsBike(object param)
        {
            await _navigation.PushAsync(new MainBikePage());
            locktap = false;
        }

        public RelayCommand<object> SettingCommand => new RelayCommand<object>(SettingsShow);

        public async void SettingsShow(object param)
        {
            await _navigation.PushAsync(new SettingsPage());
            locktap = false;
        }

        public string Address
        {
            get => address;
            set
            {
                address = value;
                RaiseProperty("Address");
            }
        }

        /// <summary>
        /// Detaches from the bike service's notifications; without this the view model would keep
        /// raising updates while off screen.
        /// </summary>
        public override void Suspend() {
            base.Suspend();

            if (BikeServices != null)
                BikeServices.UpdateCharacteristic -= UpdateCharacteristic;
        }

        /// <summary>
        /// Units are re-read from BikeSettings on every resume, so a change made on the settings
        /// page shows up when returning here.
        /// </summary>
        public override void Resume() {
            bSpeedUnit = BikeSettings.Units;

            base.Resume();

            if (BikeServices != null)
                BikeServices.UpdateCharacteristic += UpdateCharacteristic;

            Dialogs.HideLoading();

            RaiseProperty("NigthMode");
        }

        private void UpdateCharacteristic(string NameOfCharacteristic)
        {
            // Matches by substring, so every characteristic whose name contains AssistLevel lands
            // here. The bike mode then picks which helper computes the level, and a mode outside
            // the four cases keeps the previous level.
            if (NameOfCharacteristic.Contains("AssistLevel"))
            {
                switch (BikeServices.serviceBtoMModel.BikeMode)
                {
                    case (int)Constants.BikeMode.SPEED:
                        AssistLevelLocal = GetAssistLevelSpeed();
                        break;
                    case (int)Constants.BikeMode.TORQUE:
                        AssistLevelLocal = GetAssistLevelTorque();
                        break;
                    case (int)Constants.BikeMode.POWER:
                        AssistLevelLocal = GetAssistLevelCurrent();
                        break;
                    case (int)Constants.BikeMode.NORMAL:
                        AssistLevelLocal = GetAssistLevelNormal();
                        break;
                }

                bSpeedUnit = BikeSettings.Units;
                RaiseProperty("Speed");
                RaiseProperty("FormattedInfoValue");
                RaiseProperty("AssistLevelLocal");
            }

            // Battery uses an exact name match, unlike the substring test above.
            if (NameOfCharacteristic.Equals("BatterySOC")) RaiseProperty("BatterySOCIos");
        }


        public int AssistLevelLocal
        {
            get => assistLevelLocal;
            set
            {
                assistLevelLocal = value;
                RaiseProperty("AssistLevelLocal");
            }
        }

        /// <summary>
        /// Converts the percentage to a 0–1 fraction, e.g. 75 becomes 0.75.
        /// </summary>
        public float BatterySOCIos => BatterySOC / 100.0f;

        public string StrBatterySOC => $"{BikeServices.serviceBtoMModel.BatterySOC}%";

        public float BatterySOC => BikeServices.serviceBtoMModel.BatterySOC;

        public string SpeedUnit
        {
            get => speedUnit;
            set
            {
                speedUnit = value;
                RaiseProperty("SpeedUnit");
                RaiseProperty("Speed");
            }
        }

        public string DistanceUnit
        {
            get => distanceUnit;
            set
            {
                distanceUnit = value;
                RaiseProperty("DistanceUnit");
            }
        }

        /// <summary>
        /// Setting the flag rewrites both unit labels through their setters, which also raise
        /// Speed. False selects km/h and km; true selects mph and mil.
        /// </summary>
        public bool bSpeedUnit
        {
            get => bspeedUnit;
            set
            {
                bspeedUnit = value;
                if (!bspeedUnit)
                {
                    SpeedUnit = "km/h";
                    DistanceUnit = "km";
                }
                else
                {
                    SpeedUnit = "mph";
                    DistanceUnit = "mil";
                }

                RaiseProperty("bSpeedUnit");
            }
        }


        public string strProgressSpeed
        {
            get
            {
                float wheelSize = BikeServices.serviceBtoMModel.WheelSizeM;
                // The formula below reads the raw value as time per wheel turn in ten-thousandths
                // of a second. Wheel size 2.0 and raw 5000 give 0.5, so 2.0 / 0.5 = 4 m/s, and
                // times 3.6 that is 14.4 km/h.
                float speedms = BikeServices.serviceBtoMModel.Speed / 10000.0f;
                var speed = 0.0f;

                // A raw value of zero would divide by zero, so speed stays 0.0 until a nonzero
                // value arrives.
                if (speedms > 0.0f)
                    speed = wheelSize / speedms * 3.6f;

                if (!bSpeedUnit)
                    return $"{speed:F1}";
                // Imperial multiplies the km/h value by the mile factor: 14.4 becomes 8.9.
                return $"{speed * 0.6213712f:F1}";
            }
        }

        public string InfoTitle => Resources.Main_Info_Distance;

        public string InfoDistance
        {
            get
            {
                // The stored distance is divided by 1000 and shown with two decimals, e.g. 12340
                // becomes 12.34; imperial applies the mile factor first.
                if (!bSpeedUnit) return $"{BikeSettings.Distance / 1000d:F2}";
                return $"{BikeSettings.Distance / 1000d * 0.6213712096214294:F2}";
            }
        }

        /// <summary>
        /// Builds a new two-span string on each read: the number in the larger font, then the unit
        /// label.
        /// </summary>
        public FormattedString FormattedInfoValue =>
            new FormattedString {
                Spans = {
                    new Span {
                        Text = InfoDistance,
                        FontSize = FontSizeMediumLarge,
                        FontFamily = "AvenirThin"
                    },
                    new Span {
                        Text = DistanceUnit,
                        FontSize = FontSizeMedium,
                        FontFamily = "AvenirThin"
                    }
                }
            };

        public FormattedString Speed
        {
            get
            {
                string s = strProgressSpeed;
                // Turns a culture's comma separator into a dot so the split below finds it. F1
                // always yields exactly one separator and one decimal digit.
                s = s.Replace(",", ".");
                string dashboardprogressSpeedmain = s.Substring(0, s.IndexOf("."));
                // The small part keeps the dot and its digit, so "14.4" splits into "14" and ".4".
                string dashboardprogressSpeedSmall = s.Substring(s.IndexOf("."), 2);
                RaiseProperty("SpeedUnit");

                return new FormattedString {
                    Spans = {
                        new Span {
                            Text = dashboardprogressSpeedmain,
                            FontSize = FontMapBigSpeed,
                            FontFamily = "AvenirNormal"
                        },
                        new Span {
                            Text = dashboardprogressSpeedSmall,
                            FontSize = FontMapSmallSpped,
                            FontFamily = "AvenirNormal"
                        }
                    }
                };
            }
        }

        public Position HomePosition
        {
            get => BikeSettings.HomePosition;
            set => BikeSettings.HomePosition = value;
        }

        public void ShowMessageAddedHomePosition() =>
            Dialogs.Toast(Resources.Map_message_home, TimeSpan.FromSeconds(1));
    }
}
