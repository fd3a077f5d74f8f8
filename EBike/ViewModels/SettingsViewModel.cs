/*
 * Backs the settings screen of the bike app: it binds phone screen brightness, assist-mode
 * selection, units, wheel size, trip and speed resets, the debug log and read-only controller and
 * display status. Live bike values come from BikeServices.serviceBtoMModel, and user choices go to
 * BikeSettings and are persisted through the base class's SaveSettings. The constructor shows a
 * loading dialog, and Resume hides it once it has subscribed to characteristic updates and loaded
 * the wheel size. Suspend removes that subscription, so the two must stay paired. Mode selection
 * is split between iBikeMode and iiBikeMode, and the base flag isSpeedOrEco decides which of their
 * setters is allowed to act.
 */
using System;
using Plugin.BLE.Abstractions.Contracts;
using Acr.UserDialogs;
using Xamarin.Forms;
using EBike.Services;
using System.Threading.Tasks;
using EBike.Helpers;
using static EBike.Enumerations.EnumBikeAssist;
using System.Linq;
using Plugin.Settings.Abstractions;
using EBike.Pages;
using EBike.Model;

namespace EBike.ViewModels
{
    /// <summary>
    /// View model for the settings page; most state lives in the base class (BikeServices,
    /// BikeSettings, NigthMode, isSpeedOrEco) and this class maps it to bindable values and
    /// commands.
    /// </summary>
    public class SettingsViewModel : BaseViewModel
    {
        private readonly IUserDialogs _userDialogs;
        /// <summary>
        /// Created in the constructor from the injected ISettings; Name uses it to delete the old
        /// record and to set LastID.
        /// </summary>
        DeviceSettings devicettings;
        /// <summary>
        /// Holds the last index computed or set by iBikeMode.
        /// </summary>
        int itempiBikeMode;
        /// <summary>
        /// Holds the last value passed to the iiBikeMode setter.
        /// </summary>
        int tempiiBikeMode;
        /// <summary>
        /// Zeroed by AverageSpeedReset together with the base average-speed reset.
        /// </summary>
        float prevspeed;
        bool showDebug = false;
        public bool IsTorgue { get { return IsTorgueEnable; } }
        /// <summary>
        /// Whether the phone adjusts brightness itself; iOS always reports false and only Android
        /// writes the value through to the platform service.
        /// </summary>
        public bool IsAuto
        {
            get
            {
                if (Device.RuntimePlatform == "iOS")
                    return false;
                else
                    return DependencyService.Get<IBrightnessScreen>().IsAuto;
            }
            set
            {
                // Only Android applies the change, and only when it differs from the current
                // platform state; IsAuto is raised on every platform either way.
                if (Device.RuntimePlatform == "Android")
                    if (value != DependencyService.Get<IBrightnessScreen>().IsAuto)
                    {
                        DependencyService.Get<IBrightnessScreen>().IsAuto = value;
                        // The brightness is stored in the night slot or the day slot, chosen by
                        // the bike's night-mode flag, so each mode keeps its own setting.
                        if (BikeSettings.NigthMode == true)
                        {
                            if (DependencyService.Get<IBrightnessScreen>().IsAuto == true)
                            {
                                // Auto mode is encoded by adding 1000 to the brightness, so auto
                                // with brightness 128 is stored as 1128 and manual 128 as plain
                                // 128.
                                BikeSettings.SystemBrightnessNigth = 1000;
                                BikeSettings.SystemBrightnessNigth = BikeSettings.SystemBrightnessNigth + DependencyService.Get<IBrightnessScreen>().Brightness;
                            }
                            else
                                BikeSettings.SystemBrightnessNigth = DependencyService.Get<IBrightnessScreen>().Brightness;

                        }
                        else
                        {
                            if (DependencyService.Get<IBrightnessScreen>().IsAuto == true)
                            {
                                BikeSettings.SystemBrightness = 1000;
                                BikeSettings.SystemBrightness = BikeSettings.SystemBrightness + DependencyService.Get<IBrightnessScreen>().Brightness;
                            }
                            else
                                BikeSettings.SystemBrightness = DependencyService.Get<IBrightnessScreen>().Brightness;
                        }
                        SaveSettings();
                    }
                // Raised outside the Android check so the switch snaps back to false on iOS.
                RaiseProperty(nameof(IsAuto));
            }
        }

        /// <summary>
        /// Brightness as a fraction from 0 to 1 for a slider, so brightness 255 reads as 1.0.
        /// </summary>
        public float ProgressBrightnessFloat
        {
            get
            {
                return Brightness / 255.0f;
            }
            set
            {
                // Rounds up when converting back: a slider value of 0.5 gives 127.5, which becomes
                // 128, and the write and save happen only if that differs from the current
                // brightness.
                if (Brightness != (int)Math.Ceiling((value * 255.0)))
                {
                    Brightness = (int)Math.Ceiling((value * 255.0));
                    // The percent label depends on this value, so it is refreshed along with the
                    // save.
                    RaiseProperty(nameof(strProgressBrightness));
                    SaveSettings();
                }
            }
        }
        /// <summary>
        /// Integer form of Brightness for bindings; it saves only when the value changes.
        /// </summary>
        public int ProgressBrightness
        {
            get
            {
                return Brightness;
            }
            set
            {
                if (Brightness != value)
                {
                    Brightness = value;
                    SaveSettings();
                }
            }
        }
        /// <summary>
        /// Percent label with no decimals, e.g. brightness 128 gives 128/255 ≈ 0.502, which formats
        /// as about 50% in the current culture.
        /// </summary>
        public string strProgressBrightness
        {

            get
            {
                return string.Format("{0:P0}", ProgressBrightnessFloat);
            }

        }
        /// <summary>
        /// Re-raises the brightness, auto and night-mode bindings so the page picks up changes made
        /// elsewhere, such as in the system brightness settings.
        /// </summary>
        public void Update()
        {
            RaiseProperty(nameof(IsAuto));
            RaiseProperty(nameof(ProgressBrightness));
            RaiseProperty(nameof(setNigthMode));
            RaiseProperty(nameof(strProgressBrightness));
            RaiseProperty(nameof(NightmodeState));
        }
        /// <summary>
        /// Phone screen brightness from 0 to 255, read from and written to the platform service on
        /// Android only; other platforms read 0 and ignore writes.
        /// </summary>
        public int Brightness
        {
            get
            {
                if (Device.RuntimePlatform == "Android")
                    return DependencyService.Get<IBrightnessScreen>().Brightness;
                else
                    return 0;
            }
            set
            {
                // Skips the write when the platform already has this value, which prevents a save
                // on every redundant slider event.
                if ((Device.RuntimePlatform == "Android") && (DependencyService.Get<IBrightnessScreen>().Brightness != value))
                {
                    DependencyService.Get<IBrightnessScreen>().Brightness = value;

                    // Uses the same encoding as IsAuto: the night or day slot gets brightness plus
                    // 1000 when auto is on, or the plain brightness when it is off.
                    if (BikeSettings.NigthMode == true)
                        if (DependencyService.Get<IBrightnessScreen>().IsAuto == true)
                        {
                            BikeSettings.SystemBrightnessNigth = 1000;
                            BikeSettings.SystemBrightnessNigth = BikeSettings.SystemBrightnessNigth + DependencyService.Get<IBrightnessScreen>().Brightness;
                        }
                        else
                            BikeSettings.SystemBrightnessNigth = DependencyService.Get<IBrightnessScreen>().Brightness;
                    else
                    {
                        if (DependencyService.Get<IBrightnessScreen>().IsAuto == true)
                        {
                            BikeSettings.SystemBrightness = 1000;
                            BikeSettings.SystemBrightness = BikeSettings.SystemBrightness + DependencyService.Get<IBrightnessScreen>().Brightness;
                        }
                        else
                            BikeSettings.SystemBrightness = DependencyService.Get<IBrightnessScreen>().Brightness;
                    }
                    SaveSettings();
                }
            }
        }

        /// <summary>
        /// Cached mode label; an empty string means it has not been computed yet, and the sBikeMode
        /// getter fills it in.
        /// </summary>
        private string sbikeMode = "";
        private string ssbikeMode = "";
        /// <summary>
        /// Wheel circumference in cm; 218 is the default until Resume loads it from the bike, and
        /// 86 is its inch value (218 / 2.54 ≈ 85.8).
        /// </summary>
        private int progressWheelSize = 218;
        private int progressWheelSizeInch = 86;
        private bool _batterySOHUnitsVisible = true;
        private string selectedAssistName = "Normal";

        /// <summary>
        /// Shows a loading overlay that stays up until Resume hides it.
        /// </summary>
        public SettingsViewModel(IAdapter adapter, IUserDialogs userDialogs, ISettings settings) : base(adapter)
        {
            this.devicettings = new DeviceSettings(settings);
            _userDialogs = userDialogs;
            Dialogs.ShowLoading(Resources.Message_loading, MaskType.Black);

            // Reads the current mode type, then raises IsSpeedOrEco and IsNormal so the page shows
            // the right mode picker.
            var modetype = BikeModeType;
            RaiseProperty(nameof(IsSpeedOrEco));
            RaiseProperty(nameof(IsNormal));
        }

        /// <summary>
        /// Handler for BikeServices.UpdateCharacteristic: it raises the property with the given
        /// name, and for names containing Speed, DisplayStatus or ControllerStatus it also raises
        /// the properties derived from them.
        /// </summary>
        void UpdateCharacteristic(string NameOfCharacteristic)
        {
            RaiseProperty(NameOfCharacteristic);
            // The checks use Contains rather than equality, so any characteristic name that
            // includes one of these words triggers the matching group.
            if (NameOfCharacteristic.Contains("Speed"))
            {
                RaiseProperty(nameof(AverageSpeed));
                RaiseProperty(nameof(MaxSpeed));
                RaiseProperty(nameof(InfoDistance));
                RaiseProperty(nameof(DistanceUnit));
            }
            if (NameOfCharacteristic.Contains("DisplayStatus"))
            {
                RaiseProperty(nameof(DisplayStatusText));
                RaiseProperty(nameof(LastErrorCode));
                RaiseProperty(nameof(BrakeStatus));
                RaiseProperty(nameof(WalkAssist));
                RaiseProperty(nameof(LightStatus));
                RaiseProperty(nameof(FirmwareVersion));
            }
            if (NameOfCharacteristic.Contains("ControllerStatus"))
            {
                RaiseProperty(nameof(ControllerStatusText));
                RaiseProperty(nameof(cErrorCode));
                RaiseProperty(nameof(RegenerationActive));
                RaiseProperty(nameof(RegenerationEnabled));
                RaiseProperty(nameof(RegenerationSupported));
                RaiseProperty(nameof(MotorEnabled));
            }
        }

        /// <summary>
        /// Read straight from the bike model on each access, so it reflects the most recently
        /// received value.
        /// </summary>
        public double RemainingBatteryCapacity
        {
            get
            {
                return BikeServices.serviceBtoMModel.RemainingBatteryCapacity;
            }
        }
        /// <summary>
        /// Unsubscribes from characteristic updates so the page stops reacting while it is not
        /// shown.
        /// </summary>
        public override void Suspend()
        {
            base.Suspend();
            if (BikeServices != null)
                BikeServices.UpdateCharacteristic -= UpdateCharacteristic;
        }

        /// <summary>
        /// Subscribes to characteristic updates, refreshes the wheel size from the bike and hides
        /// the loading overlay shown by the constructor.
        /// </summary>
        public override void Resume()
        {
            base.Resume();

            // The null checks let the page open without a connected bike; the wheel size then
            // keeps its last or default value.
            if (BikeServices != null)
                BikeServices.UpdateCharacteristic += UpdateCharacteristic;

            BaseBackGroundColor = BaseBackGroundColor;

            if (BikeServices != null)
                progressWheelSize = BikeServices.serviceBtoMModel.WheelSizeCm;
            // Converts cm to inches with banker's rounding for exact halves, e.g. 218 / 2.54 =
            // 85.83 gives 86.
            progressWheelSizeInch = (int)Math.Round(progressWheelSize / 2.54f, MidpointRounding.ToEven);
            RaiseProperty(nameof(ProgressWheelSize));
            RaiseProperty(nameof(ProgressWheelSizeInch));
            RaiseProperty(nameof(FirmwareVersion));

            Dialogs.HideLoading();
        }
        /// <summary>
        /// Set back to false once navigation completes, so the page can accept another tap.
        /// </summary>
        public bool locktap { get; set; }

        public Mvvmicro.RelayCommand<object> BikeCommand
        {
            get
            {
                // Each read of the property creates a new command that wraps SettingsBike.
                return new Mvvmicro.RelayCommand<object>((o) => SettingsBike(o));
            }
        }
        /// <summary>
        /// Pushes the bike page, then clears locktap after the push has finished.
        /// </summary>
        public async void SettingsBike(object param)
        {
            await _navigation.PushAsync(new MainBikePage());
            locktap = false;
        }
        public Mvvmicro.RelayCommand<object> MapCommand
        {
            get
            {
                return new Mvvmicro.RelayCommand<object>((o) => SettingsMap(o));
            }
        }
        public async void SettingsMap(object param)
        {
            await _navigation.PushAsync(new MapPage());
            locktap = false;
        }

        public Mvvmicro.RelayCommand ResetOdometr
        {
            get
            {
                return new Mvvmicro.RelayCommand(() =>
                {
                    OdometrReset();
                });
            }
        }
        /// <summary>
        /// Resets both distance counters, which the trip A and trip B commands each reset
        /// separately.
        /// </summary>
        void OdometrReset()
        {
            ResetDistance();
            ResetTripDistance();
        }
        public Mvvmicro.RelayCommand ResetTripA
        {
            get
            {
                return new Mvvmicro.RelayCommand(() =>
                {
                    TripAReset();
                });
            }
        }
        /// <summary>
        /// Resets only the counter cleared by ResetDistance, one of the two that OdometrReset
        /// clears.
        /// </summary>
        void TripAReset()
        {
            ResetDistance();
        }
        public Mvvmicro.RelayCommand ResetTripB
        {
            get
            {
                return new Mvvmicro.RelayCommand(() =>
                {
                    TripBReset();
                });
            }
        }
        /// <summary>
        /// Resets only the counter cleared by ResetTripDistance.
        /// </summary>
        void TripBReset()
        {
            ResetTripDistance();
        }
        public Mvvmicro.RelayCommand ResetMSpeed
        {
            get
            {
                return new Mvvmicro.RelayCommand(() =>
                {
                    MaxSpeedReset();
                });
            }
        }
        /// <summary>
        /// After the base reset, it raises MaxSpeed so the label shows the cleared value.
        /// </summary>
        void MaxSpeedReset()
        {
            ResetMaxSpeed();
            RaiseProperty(nameof(MaxSpeed));
        }
        public Mvvmicro.RelayCommand ResetAvrSpeed
        {
            get
            {
                return new Mvvmicro.RelayCommand(() =>
                {
                    AverageSpeedReset();
                });
            }
        }
        /// <summary>
        /// Clears the local previous-speed value before the base reset, then refreshes the label.
        /// </summary>
        void AverageSpeedReset()
        {
            prevspeed = 0;
            ResetAverageSpeed();
            RaiseProperty(nameof(AverageSpeed));
        }
        public Mvvmicro.RelayCommand ResetTrip
        {
            get
            {
                return new Mvvmicro.RelayCommand(() =>
                {
                    TripReset();
                });
            }
        }

        /// <summary>
        /// Saves right after resetting the trip timer so the reset is persisted.
        /// </summary>
        void TripReset()
        {
            ResetTimerTrip();
            SaveSettings();
        }

        /// <summary>
        /// Fixed version and build text after a localized prefix.
        /// </summary>
        public string Version
        {
            get
            {
                return Resources.About_string4 + " " + "1.0.1" +" "+ "build " + "26";
            }

        }
        /// <summary>
        /// Index of the speed-family mode selector, derived from BikeModeType: Speed and ECO map to
        /// their own entries, Standard, Sport and AntiTheft map to Distance, Light maps to 0,
        /// EcoOff maps to 1, and anything else maps to -1; each result is also kept in
        /// itempiBikeMode.
        /// </summary>
        public int iBikeMode
        {
            get
            {
                switch (BikeModeType)
                {
                    case (int)EnumBikeMode.BikeModeSpeed:
                        itempiBikeMode = (int)BikeMode.Speed;
                        return (int)BikeMode.Speed;

                    case (int)EnumBikeMode.BikeModeECO:
                        itempiBikeMode = (int)BikeMode.Eco;
                        return (int)BikeMode.Eco;

                    case (int)EnumBikeMode.BikeModeLight:
                        itempiBikeMode = 0;
                        return 0;

                    case (int)EnumBikeMode.BikeModeStandard:
                    case (int)EnumBikeMode.BikeModeSport:
                    case (int)EnumBikeMode.BikeModeAntiTheft:
                        itempiBikeMode = (int)BikeMode.Distance;
                        return (int)BikeMode.Distance;

                    case (int)EnumBikeMode.BikeModeEcoOff:
                        itempiBikeMode = 1;
                        return 1;
                }
                itempiBikeMode = -1;
                return -1;
            }
            set
            {
                // Ignored unless the bike is in the speed/eco family; the other family is handled
                // by iiBikeMode.
                if (IsSpeedOrEco == false)
                    return;
                itempiBikeMode = value;
                int selectedMode = 0;
                // Turns the picker index into a mode number that depends on the current family, so
                // the same index means different modes in the two families.
                switch (BikeModeType)
                {
                    case (int)EnumBikeMode.BikeModeSport:
                    case (int)EnumBikeMode.BikeModeAntiTheft:
                    case (int)EnumBikeMode.BikeModeSpeed:
                    case (int)EnumBikeMode.BikeModeECO:
                    case (int)EnumBikeMode.BikeModeStandard:
                        // In the speed family, index 0 becomes 1 (Speed), index 1 becomes 2 (ECO),
                        // and index 2 becomes 3, which is moved to 4 (set distance).
                        selectedMode = value + 1;
                        if (selectedMode == 3)
                        {
                            selectedMode = 4;
                            IsSetDistance = true;
                        }
                        else
                            IsSetDistance = false;
                        break;
                    case (int)EnumBikeMode.BikeModeLight:
                    case (int)EnumBikeMode.BikeModeEcoOff:
                        // For Light and EcoOff the index is offset by 3, so 0 becomes 3 (Normal)
                        // and 1 becomes 4 (set distance).
                        selectedMode = value + 3;
                        if (selectedMode == 4)
                        {
                            IsSetDistance = true;
                        }
                        else
                            IsSetDistance = false;
                        break;
                }
                // Applies the chosen mode; Normal leaves the label and the global assist name
                // unchanged. If BikeModeType matches none of the cases, the mode stays 0 and
                // nothing is applied.
                switch (selectedMode)
                {
                    case 1:
                        sBikeMode = Resources.AssistName_Speed;
                        GlobalAssitName = Resources.AssistName_Speed;
                        SetSpeeedMode(false);
                        break;
                    case 2:
                        sBikeMode = Resources.AssistName_ECO;
                        GlobalAssitName = Resources.AssistName_ECO;
                        SetEcoMode(false);
                        break;
                    case 3:
                        SetNormal(false);
                        break;
                    case 4:
                        sBikeMode = Resources.AssistName_Setdistance;
                        GlobalAssitName = Resources.AssistName_Setdistance;
                        SetSetDistance(false);
                        break;
                }
                RaiseProperty(nameof(sBikeMode));
            }
        }
        public void SetMode(int value)
        {
        }

        /// <summary>
        /// Label for the speed-family mode, computed once from iBikeMode and then cached in
        /// sbikeMode until something assigns it.
        /// </summary>
        public string sBikeMode
        {
            get
            {
                if (sbikeMode == "")
                {
                    switch (iBikeMode)
                    {
                        case (int)BikeMode.Speed:
                            sbikeMode = Resources.AssistName_Speed;
                            GlobalAssitName = Resources.AssistName_Speed;
                            break;
                        case (int)BikeMode.Eco:
                            sbikeMode = Resources.AssistName_ECO;
                            GlobalAssitName = Resources.AssistName_ECO;
                            break;
                        case (int)BikeMode.Distance:
                            sbikeMode = Resources.AssistName_Setdistance;
                            GlobalAssitName = Resources.AssistName_Setdistance;
                            break;
                        // For an unknown mode the label becomes the select-mode prompt, and
                        // GlobalAssitName is left as it was.
                        default:
                            sbikeMode = Resources.AssistName_Selectmode;
                            break;
                    }
             
                }
                return sbikeMode;
            }
            set
            {
                sbikeMode = value;
                RaiseProperty(nameof(sBikeMode));
            }
        }
        /// <summary>
        /// Label for the normal-family mode, lazily derived from iiBikeMode in the same way as
        /// sBikeMode and cached in ssbikeMode.
        /// </summary>
        public string ssBikeMode
        {
            get
            {
                if (ssbikeMode == "")
                {
                    switch (iiBikeMode)
                    {
                        case (int)BikeMode.Normal:
                            ssbikeMode = Resources.AssistName_Normal;
                            GlobalAssitName2 = Resources.AssistName_Normal;
                            break;
                        case (int)BikeMode.Torque:
                            ssbikeMode = Resources.AssistName_Torque;
                            GlobalAssitName2 = Resources.AssistName_Torque;
                            break;
                        case (int)BikeMode.Distance:
                            ssbikeMode = Resources.AssistName_Setdistance;
                            GlobalAssitName2 = Resources.AssistName_Setdistance;
                            break;
                        default:
                            ssbikeMode = Resources.AssistName_Selectmode;
                            break;
                    }
               
                }
                return ssbikeMode;
            }
            set
            {
                ssbikeMode = value;
                RaiseProperty(nameof(ssBikeMode));
            }
        }
        /// <summary>
        /// Index of the normal-family mode selector: Light maps to Normal, SportManual, EcoOff and
        /// Torque map to Torque, and all other types map to 0.
        /// </summary>
        public int iiBikeMode
        {
            get
            {
                switch (BikeModeType)
                {
                    case (int)EnumBikeMode.BikeModeLight:
                        return (int)BikeMode.Normal;

                    case (int)EnumBikeMode.BikeModeSportManual:
                    case (int)EnumBikeMode.BikeModeEcoOff:
                    case (int)EnumBikeMode.BikeModeTorque:
                        return (int)BikeMode.Torque;
                }
                return 0;
            }
            set
            {
                // This setter acts only when the bike is not in the speed/eco family, which is the
                // reverse of the iBikeMode guard.
                if (IsSpeedOrEco == true)
                    return;
                tempiiBikeMode = value;
                switch (tempiiBikeMode)
                {
                    case (int)BikeMode.Normal:
                        IsSetDistance = false;
                        SetNormal(false);
                        // Writes the backing field directly and then raises ssBikeMode once after
                        // the switch, so the cached label matches the new mode.
                        ssbikeMode = Resources.AssistName_Normal;
                        GlobalAssitName2 = Resources.AssistName_Normal;
                        break;
                    case (int)BikeMode.Torque:
                        IsSetDistance = false;
                        SetTorque(false);
                        ssbikeMode = Resources.AssistName_Torque;
                        GlobalAssitName2 = Resources.AssistName_Torque;
                        break;
                    case (int)BikeMode.Distance:
                        IsSetDistance = true;
                        // Distance mode uses its own command and sets IsSetDistance, while the
                        // other two cases clear it.
                        SetNormalSetDistance();
                        ssbikeMode = Resources.AssistName_Setdistance;
                        GlobalAssitName2 = Resources.AssistName_Setdistance;
                        break;
                    
                }
                RaiseProperty(nameof(ssBikeMode));
            }
        }

        /// <summary>
        /// Average speed with one decimal, converted to mph when Units is set, e.g. 20.0 km/h shows
        /// as 12.4.
        /// </summary>
        public string AverageSpeed
        {
            get
            {
                double circumference = BikeServices.serviceBtoMModel.WheelSizeM;
                float tempspeed = (float)BikeSettings.AverageSpeed;
                if (!BikeSettings.Units)
                {
                    return String.Format("{0:F1}", tempspeed);
                }
                else
                {
                    return String.Format("{0:F1}", tempspeed * 0.6213712f);
                }
            }
        }

        /// <summary>
        /// Maximum speed derived from the stored value, which is used as wheel revolution time in
        /// milliseconds: circumference / seconds × 3.6 gives km/h.
        /// </summary>
        public string MaxSpeed
        {
            get
            {
                float circumference = BikeServices.serviceBtoMModel.WheelSizeM;
                float time_s = (float)BikeSettings.MaxSpeed / 1000.0f;
                float wheelSpeedKmh = 0;
                // A non-positive time leaves the speed at 0, which avoids dividing by zero; e.g.
                // 2.18 m and 400 ms give 2.18 / 0.4 × 3.6 ≈ 19.6 km/h.
                if (time_s > 0)
                {
                    wheelSpeedKmh = (circumference / time_s) * 3.6f;
                }
                if (!BikeSettings.Units)
                {
                    return String.Format("{0:F1}", wheelSpeedKmh);
                }
                else
                {
                    return String.Format("{0:F1}", wheelSpeedKmh * 0.6213712f);
                }
            }
        }

        /// <summary>
        /// Distance divided by 1000, with an extra factor for miles when imperial units are chosen.
        /// </summary>
        public string InfoDistance
        {
            get
            {
                if (!BikeSettings.Units)
                {
                   return String.Format("{0:F1}", BikeSettings.Distance / 1000);
                }
                else
                {
                   return String.Format("{0:F1}", BikeSettings.Distance / 1000 * 0.6213712096214294);
                }
            }
        }
        public string SpeedUnit
        {
            get
            {
                // With no settings loaded, the unit labels fall back to metric.
                if (BikeSettings == null)
                    return "km/h";
                if (!BikeSettings.Units)
                {
                    return "km/h";
                }
                else
                    return "mph";
            }
        }
        public string DistanceUnit
        {
            get
            {
                if (BikeSettings == null)
                    return "km";
                if (!BikeSettings.Units)
                {
                    return "km";
                }
                else
                    return "mil";
            }

        }
        public string WheelUnit
        {
            get
            {
                if (BikeSettings == null)
                    return "cm";
                if (!BikeSettings.Units)
                {
                    return "cm";
                }
                else
                    return "inch";
            }

        }

        public int WheelSize
        {
            get
            {
                return BikeServices.serviceBtoMModel.WheelSizeCm;
            }
        }
        /// <summary>
        /// Sends the wheel size to the bike as a single byte on characteristic 7, which is why the
        /// cm value is kept within a byte's range.
        /// </summary>
        public async Task SetWheelSize()
        {
            await SetCharacteristicMtoB(7, new byte[] { (byte)ProgressWheelSize });
        }
        /// <summary>
        /// Steps the wheel size down by one unit in the active system and stops at 0.
        /// </summary>
        public void CommandMinus()
        {
            if (setUnits == false)
            {
                if (ProgressWheelSize > 0)
                    ProgressWheelSize = ProgressWheelSize - 1;
                RaiseProperty(nameof(ProgressWheelSize));
            }
            else
            {
                if (ProgressWheelSizeInch > 0)
                    ProgressWheelSizeInch = ProgressWheelSizeInch - 1;
                RaiseProperty(nameof(ProgressWheelSizeInch));
            }
        }
        public void CommandPlus()
        {
            if (setUnits == false)
            {
                // Capped at 254 cm, and in inch mode at 100, which converts to the same 254 cm
                // (100 × 2.54), so both stay within one byte.
                if (ProgressWheelSize < 254)
                    ProgressWheelSize = ProgressWheelSize + 1;
                RaiseProperty(nameof(ProgressWheelSize));
            }
            else
            {
                if (ProgressWheelSizeInch < 100)
                    ProgressWheelSizeInch = ProgressWheelSizeInch + 1;
                RaiseProperty(nameof(ProgressWheelSizeInch));
            }
        }
        /// <summary>
        /// Wheel circumference in cm; a change also recomputes the inch value, so the two stay
        /// consistent.
        /// </summary>
        public int ProgressWheelSize
        {
            get
            {
                return progressWheelSize;
            }
            set
            {
                if (progressWheelSize != value)
                {
                    progressWheelSize = value;
                    RaiseProperty(nameof(ProgressWheelSize));
                    progressWheelSizeInch = (int)Math.Round(progressWheelSize / 2.54f, MidpointRounding.ToEven);
                    RaiseProperty(nameof(ProgressWheelSizeInch));
                }
            }
        }

        /// <summary>
        /// Wheel size in inches; setting it stores the inches first and recomputes cm only when the
        /// rounded value differs.
        /// </summary>
        public int ProgressWheelSizeInch
        {
            get
            {
                return progressWheelSizeInch;
            }
            set
            {
                progressWheelSizeInch = value;
                // E.g. 86 inches gives 218.44, which rounds to 218; if the cm value is already
                // 218, nothing changes and no property is raised.
                if (progressWheelSize != (int)Math.Round(value * 2.54f, MidpointRounding.ToEven))
                {
                    progressWheelSize = (int)Math.Round(value * 2.54f, MidpointRounding.ToEven);
                    RaiseProperty(nameof(ProgressWheelSizeInch));
                    RaiseProperty(nameof(ProgressWheelSize));
                }
            }
        }
        /// <summary>
        /// Bike name stored in BikeSettings.
        /// </summary>
        public string Name
        {
            get
            {
                return BikeSettings.Name;
            }
            set
            {
                // The old record is removed before renaming, the renamed settings are then saved
                // and made the last used ID, so the old name does not remain as a separate record.
                devicettings.DelRecord(BikeSettings);
                BikeSettings.Name = value;
                SaveSettings();
                devicettings.LastID = BikeSettings.ID;
            }
        }

        public string FirmwareVersion
        {
            get
            {
                return BikeServices.serviceBtoMModel.FWversion;
            }
        }

        /// <summary>
        /// Fixed part number string.
        /// </summary>
        public string PartNumber
        {
            get
            {
                return "987654321";
            }
        }

        /// <summary>
        /// Battery health as text: 255 or anything above 100 gives N/A, 70 to 100 gives OK, and
        /// lower values show the number with the unit label.
        /// </summary>
        public string BatterySOH
        {
            get
            {
                int soh = BikeServices.serviceBtoMModel.BatterySOH;
                if (soh == 255)
                {
                    // Reading this getter also toggles BatterySOHUnitsVisible, so the unit label
                    // appears only when a raw number is shown.
                    BatterySOHUnitsVisible = false;
                    return "N/A";
                }
                if (soh > 100)
                {
                    BatterySOHUnitsVisible = false;
                    return "N/A";
                }
                if (soh >= 70 && soh <= 100)
                {
                    BatterySOHUnitsVisible = false;
                    return "OK";
                }
                else
                {
                    BatterySOHUnitsVisible = true;
                    return soh.ToString();
                }
            }
        }
        public bool BatterySOHUnitsVisible
        {
            get
            {
                return _batterySOHUnitsVisible;
            }
            set
            {
                _batterySOHUnitsVisible = value;
                RaiseProperty(nameof(BatterySOHUnitsVisible));
            }
        }

        public int DisplayStatus
        {
            get
            {
                return BikeServices.serviceBtoMModel.DisplayStatus;
            }
        }
        /// <summary>
        /// Looks up the localized message whose resource key comes from the error-code table,
        /// indexed by the display's last error code.
        /// </summary>
        public string DisplayStatusText
        {
            get
            {
                return Resources.ResourceManager.GetString(EBike.Helpers.cLastErrorCode.SLastErrorCodeResources[BikeServices.serviceBtoMModel.LastErrorCode]);
            }
        }
        public int LastErrorCode
        {
            get
            {
                return BikeServices.serviceBtoMModel.LastErrorCode;
            }
        }

        public string BrakeStatus
        {
            get
            {
                if (BikeServices.serviceBtoMModel.BrakeStatus != 0)
                    return Resources.Status_active;
                else
                    return Resources.Status_nonactive;
            }
        }

        public string WalkAssist
        {
            get
            {
                if (BikeServices.serviceBtoMModel.WalkAssist != 0)
                    return Resources.Status_active;
                else
                    return Resources.Status_nonactive;
            }
        }

        public string LightStatus
        {
            get
            {
                if (BikeServices.serviceBtoMModel.LigthStatus != 0)
                {
                    return Resources.Status_enabled;
                    
                }
                else
                    return Resources.Status_disabled;
            }
        }

        public int ControllerStatus
        {
            get
            {
                return BikeServices.serviceBtoMModel.ControllerStatus;
            }
        }
        /// <summary>
        /// Uses the same resource table as DisplayStatusText, indexed by the controller's error
        /// code.
        /// </summary>
        public string ControllerStatusText
        {
            get
            {
                return Resources.ResourceManager.GetString(EBike.Helpers.cLastErrorCode.SLastErrorCodeResources[BikeServices.serviceBtoMModel.ErrorCode]);
            }
        }
        public int cErrorCode
        {
            get
            {
                var tempint = BikeServices.serviceBtoMModel.ControllerStatus;
                return BikeServices.serviceBtoMModel.ErrorCode;
            }
        }

        public string RegenerationActive
        {
            get
            {
                if (BikeServices.serviceBtoMModel.RegenerationActive != 0)
                    return Resources.Status_active;
                else
                    return Resources.Status_nonactive;
            }
        }

        public string RegenerationEnabled
        {
            get
            {
                if (BikeServices.serviceBtoMModel.RegenerationEnabled != 0)
                {
                    return Resources.Status_enabled;
                   
                }
                else
                    return Resources.Status_disabled;
            }
        }

        public string RegenerationSupported
        {
            get
            {
                if (BikeServices.serviceBtoMModel.RegenerationSupported != 0)
                    return Resources.Status_yes;
                else
                    return Resources.Status_no;
            }
        }

        /// <summary>
        /// The check is reversed compared with the other status flags: a raw value of 1 shows
        /// disabled and any other value shows enabled.
        /// </summary>
        public string MotorEnabled
        {
            get
            {
                if (BikeServices.serviceBtoMModel.MotorEnabled != 1)
                {
                    return Resources.Status_enabled;
                    
                }
                else
                    return Resources.Status_disabled;
            }
        }

        public bool setDayMode
        {
            get
            {
                return !setNigthMode;
            }
        }
        /// <summary>
        /// Night-mode switch backed by the base NigthMode; after a change it refreshes the
        /// brightness and auto bindings and both day and night state labels.
        /// </summary>
        public bool setNigthMode
        {
            get
            {
                return NigthMode;
            }
            set
            {
                // Settings are saved before the new value is assigned.
                SaveSettings();
                NigthMode = value;

                RaiseProperty(nameof(IsAuto));
                RaiseProperty(nameof(ProgressBrightness));
                RaiseProperty(nameof(strProgressBrightness));
                RaiseProperty(nameof(StrNigthMode));
                RaiseProperty(nameof(setDayMode));
                RaiseProperty(nameof(setNigthMode));
            }
        }
        public string StrNigthMode
        {
            get
            {
                if (setNigthMode == true)
                    return Resources.State_on;
                return Resources.State_off;
            }
        }
        public bool setUnitsInvers
        {
            get
            {
                return !setUnits;
            }
        }
        /// <summary>
        /// True means imperial units; with no settings loaded it reads false, which is metric.
        /// </summary>
        public bool setUnits
        {
            get
            {
                if (BikeSettings == null)
                    return false;
                return BikeSettings.Units;
            }
            set
            {
                // It saves only on a real change, but the unit labels and the inverse flag are
                // raised on every assignment.
                if (BikeSettings.Units != value)
                {
                    BikeSettings.Units = value;
                    SaveSettings();
                    RaiseProperty(nameof(setUnits));
                }
                RaiseProperty(nameof(SpeedUnit));
                RaiseProperty(nameof(WheelUnit));
                RaiseProperty(nameof(StrUnits));
                RaiseProperty(nameof(setUnitsInvers));
            }
        }
        public string StrUnits
        {
            get
            {
                if (setUnits == true)
                    return Resources.Unit_Imperial;
                return Resources.Unit_metric;
            }
        }
        /// <summary>
        /// Flips the units in BikeSettings without saving and without raising any property.
        /// </summary>
        public void Changeunit()
        {
            BikeSettings.Units = !BikeSettings.Units;
        }
        public string SelectedAssistName
        {
            get
            {
                return selectedAssistName;
            }
            set
            {
                if (selectedAssistName != value)
                {
                    selectedAssistName = value;
                    RaiseProperty(nameof(SelectedAssistName));
                }
            }
        }
        /// <summary>
        /// The two properties are complementary views of the base isSpeedOrEco flag; they pick
        /// which mode picker is shown and which mode setter is allowed to act.
        /// </summary>
        public bool IsSpeedOrEco
        {
            get
            {
                return isSpeedOrEco;
            }
        }
        public bool IsNormal
        {
            get
            {
                return !isSpeedOrEco;
            }
        }

        /// <summary>
        /// Set-distance is hidden when remaining capacity reads 65535 and shown for any other
        /// value.
        /// </summary>
        public bool ShowSetDistance
        {
            get
            {
                if (BikeServices.serviceBtoMModel.RemainingBatteryCapacity == 65535)
                    return false;
                return true;
            }
        }

        public Mvvmicro.RelayCommand ClearBaseLog
        {

            get
            {
                return new Mvvmicro.RelayCommand(BaseLogClear);
            }
        }
        /// <summary>
        /// Clears the log text and raises BaseLog_Display, which is the property the page binds to.
        /// </summary>
        public void BaseLogClear()
        {
            BaseLogDisplay = "";
            RaiseProperty(nameof(BaseLog_Display));
        }
        public Mvvmicro.RelayCommand Save_BaseLog
        {
            get
            {
                return new Mvvmicro.RelayCommand(BaseLogSave);
            }
        }
        /// <summary>
        /// Writes the log in both the plain and CSV forms.
        /// </summary>
        public void BaseLogSave()
        {
            SaveBaseLog();
            SaveBaseLogCSV();
        }
        public string BaseLog_Display
        {
            get
            {
                return BaseLogDisplay;
            }
        }
        public bool ShowDebug
        {
            get
            {
                return showDebug;
            }
            set
            {
                showDebug = value;
                RaiseProperty(nameof(ShowDebug));
            }
        }
        public Mvvmicro.RelayCommand ShowDebugCommand
        {

            get
            {
                return new Mvvmicro.RelayCommand(CommandShowDebug);
            }
        }
        /// <summary>
        /// Toggles the debug section; the ShowDebug setter raises the change.
        /// </summary>
        public void CommandShowDebug()
        {
            ShowDebug = !ShowDebug;
        }
        public int ResetTime
        {
            get
            {
                return BikeSettings.ResetTime;
            }
            // Saves and raises both the value and its label, so the picker text follows the new
            // value.
            set
            {
                BikeSettings.ResetTime = value;
                SaveSettings();
                RaiseProperty(nameof(ResetTime));
                RaiseProperty(nameof(sResetTime));
            }
        }
        /// <summary>
        /// Label for the reset interval: 5, 30, 60, 120, 240 and 43200 map to items 2 to 7, and any
        /// other value, including 0, gets item 1.
        /// </summary>
        public string sResetTime
        {
            get
            {
                switch (ResetTime)
                {
                    case 5:
                        return Resources.ResetTrip_item2;
                    case 30:
                        return Resources.ResetTrip_item3;
                    case 60:
                        return Resources.ResetTrip_item4;
                    case 120:
                        return Resources.ResetTrip_item5;
                    case 240:
                        return Resources.ResetTrip_item6;
                    case 43200:
                        return Resources.ResetTrip_item7;
                    default:
                        return Resources.ResetTrip_item1;
                }
            }
        }
    }
}
