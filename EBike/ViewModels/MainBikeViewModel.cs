/*
 * Runs the main riding screen of a Bluetooth LE e-bike. It turns values that BikeServices reads
 * from the bike into bindable display properties, and sends user changes (assist level, riding
 * mode, lamp) back as characteristic writes. Resume starts the 0.5-second OnTimer loop and
 * attaches the characteristic, adapter and Bluetooth-state handlers; Suspend and onCancel detach
 * them. OnTimer refreshes the info panels, counts down the assist-level hold-off and saves
 * settings on each tick. On a lost link, OnDeviceConnectionLost pauses the trip timer and retries;
 * OnDeviceConnected then calls Reconnect, which restarts the main read loop, with BikeSettings as
 * the persisted state shared by all these paths.
 */
using Acr.UserDialogs;
using EBike.Helpers;
using EBike.Model;
using EBike.Pages;
using EBike.Services;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using Plugin.Settings.Abstractions;
using Plugin.Vibrate;
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using Xamarin.Forms;

namespace EBike.ViewModels
{
    /// <summary>
    /// Static fields below are shared by every instance, so a new view model sees the timer flag,
    /// info index and connection flags left by an earlier one.
    /// </summary>
    public class MainBikeViewModel : BaseViewModel
	{
		private readonly IUserDialogs _userDialogs;
		/// <summary>
		/// OnTimer returns this value, and Device.StartTimer keeps calling OnTimer only while it
		/// returns true. Setting it false in Suspend ends the 0.5-second loop after its next tick.
		/// </summary>
		static bool bTimer = true;
		/// <summary>
		/// Image names for the primary info panel, chosen by the Info setter for items 0 to 4.
		/// </summary>
		static string infoImageDistance = "total_distance.png";
		static string infoImageTripDistance = "trip_distance.png";
		static string infoImageTripTime = "trip_time.png";
		static string infoImageRemainingDistance = "remaining_distance.png";
		static string infoImageClock = "clock.png";
		static bool runReconnect = false;
		/// <summary>
		/// Set while Reconnect runs, and Reconnect returns at once if it is already set.
		/// OnDeviceConnectionLost cancels tokenconfirmUser, waits 1.5 s and then clears it.
		/// </summary>
		static bool WaitUserAction = false;
		/// <summary>
		/// Keeps the outer retry loop in OnDeviceConnectionLost running. Suspend and Resume clear
		/// it, which ends that loop after its current pass.
		/// </summary>
		bool reconnect = true;
		DeviceSettings devicettings;
		int itempiBikeMode;

		/// <summary>
		/// Read by Resume. IsRestoreconnection makes Resume call Reconnect. IsLostconnection, while
		/// the app is in the foreground, makes Resume return before it starts the timer or attaches
		/// handlers. OnDeviceConnected and onCancel set and clear both flags.
		/// </summary>
		public static bool IsRestoreconnection = false;
		public static bool IsLostconnection = false;
		/// <summary>
		/// Bound to the arrow buttons: 1.0 at rest and 0.5 while a press is being handled.
		/// </summary>
		private float upTap = 1.0f;
		private float downTap = 1.0f;
		private float leftTap = 1.0f;
		private float rightTap = 1.0f;

		/// <summary>
		/// While bAssistLevelUpdate is false, UpdateCharacteristic does not copy the bike's assist
		/// level into AssistLevelLocal. AssistLevelUp and AssistLevelDown set this counter to 5 and
		/// OnTimer decrements it every 0.5 s, so incoming values are ignored for about 2.5 s after
		/// a press.
		/// </summary>
		private volatile int AssistLevelDontUpdate = 0;
		private volatile bool bAssistLevelUpdate = true;

		/// <summary>
		/// Stops a second ChangeLampState from entering while one is still running.
		/// </summary>
		bool isLampOper = false;
		/// <summary>
		/// The StateLamp setter uses 1 for on, 2 for auto and any other value for off.
		/// DisplayStatus also writes 3 here directly when auto light is enabled.
		/// </summary>
		int stateLamp = 0;

		string slampState = "";
		bool blampState = false;
		/// <summary>
		/// Starting lamp colours. The StateLamp setter switches between this green and yellow.
		/// </summary>
		Color lampforeground = Color.FromRgb(173,213,176);
		Color lampborder = Color.FromRgb(173, 213, 176);
		bool isLampOn = false;
		bool lampAuto = false;
		int assistLevelLocal;

		private string errorText = "";

		string infoImage = infoImageDistance;
		string infoUnit, infoTitle;
		string infoUnit2, infoUnit22, infoUnit12, infoTitle2, infoValue2;
		string infoValue;
		/// <summary>
		/// Index of the info item: 0 distance, 1 trip distance, 2 trip time, 3 remaining distance,
		/// 4 clock. OnTimer also formats 5, and at 6 the assist buttons edit the set distance. It
		/// is static, so it outlives an instance; the constructor reloads it from
		/// BikeSettings.InfoIndex.
		/// </summary>
		static int info;
		/// <summary>
		/// Set by AssitName the first time a set-distance mode is read, so the starting set
		/// distance is computed once per entry into that mode. Reading any other mode clears it.
		/// </summary>
		bool bSetDistance = false;

		/// <summary>
		/// Metric labels by default. The bSpeedUnit setter replaces them.
		/// </summary>
		string speedUnit = "km/h";
		string distanceUnit = "km";
        bool bspeedUnit;

		float progressWheel;

		System.Action doWorkAction;

		bool NeedReconect;
		IDevice LastConnectedDevice;
		/// <summary>
		/// Cancelled by OnDeviceConnectionLost when a Reconnect is waiting (WaitUserAction).
		/// </summary>
		System.Threading.CancellationTokenSource tokenconfirmUser;

		/// <summary>
		/// Shows the loading overlay, then restores the persisted settings for the selected device.
		/// The trip timer and trip distance are reset when ResetTime is -1 or the stored LastID
		/// differs from this device, so a trip never carries over between bikes. Otherwise both
		/// trip-time counters resume from the saved TripTime.
		/// </summary>
		public MainBikeViewModel (IAdapter adapter, ISettings settings, IUserDialogs userDialogs) : base(adapter)
		{
			Dialogs.ShowLoading(Resources.Message_loading, MaskType.Black);
			ConnectionLostGlobal = false;
			_userDialogs = userDialogs;

			devicettings = new DeviceSettings(settings);
			LoadSettings(settings,selecteddevicerec.ID);
            if (BikeSettings.ResetTime == -1 || !devicettings.LastID.Equals(selecteddevicerec.ID))
            {
                IsSetDistance = false;
                ResetTimerTrip();
                ResetTripDistance();
            }
            else
            {
                PreviousTripTime = (long)BikeSettings.TripTime;
                CurrentTripTime = (long)BikeSettings.TripTime;
            }

            // LastID is written only after the comparison above, so the next start compares
            // against this device.
            devicettings.LastID = selecteddevicerec.ID;
            SetOnlyPauseTimer(false);

			// Raising Info lets the view read the restored index, but the Info setter does not run
			// here. The panel text is built later, when OnTimer assigns bSpeedUnit, whose setter
			// reassigns Info.
			info = BikeSettings.InfoIndex;
			RaiseProperty("Info");
		}

		/// <summary>
		/// Handler for BikeServices.UpdateCharacteristic, which receives the name of the value that
		/// changed. It raises that property so bindings re-read it, and runs DisplayStatus or
		/// ControllerStatus for status names. For mode or assist-level names it recomputes
		/// AssistLevelLocal. It does nothing once RunMainThreadisFinished is set.
		/// </summary>
		void UpdateCharacteristic(string NameOfCharacteristic)
		{
            if (RunMainThreadisFinished)
				return;

			try
            {
				RaiseProperty("FirmwareVersion");
				RaiseProperty(NameOfCharacteristic);

				if (NameOfCharacteristic.Equals("BatterySOC"))
					RaiseProperty("BatterySOCIos");

				if (NameOfCharacteristic.Contains("DisplayStatus"))
					DisplayStatus();

				if (NameOfCharacteristic.Contains("ControllerStatus"))
					ControllerStatus();

				// With Info 6 the self-assignment keeps the value but still copies it to
				// BaseAssistLevelLocal through the setter.
				if (NameOfCharacteristic.Equals("BikeMode") || NameOfCharacteristic.Contains("AssistLevel"))
				{
					if (Info == 6)
                    {
						AssistLevelLocal = AssistLevelLocal;
					}
					else
					{
						if (!IsSetDistance)
						{
							// Skipped during the hold-off after a press, so an older value from
							// the bike does not overwrite the level just chosen. SPEED and TORQUE
							// read the speed-assist value and POWER and NORMAL the current-assist
							// value. BikeSettings stores it unless a restore is in progress.
							if (bAssistLevelUpdate)
							{
								switch (BikeServices.serviceBtoMModel.BikeMode)
								{
									case (int)Constants.BikeMode.SPEED:
									   if(!IsRestoring)
											BikeSettings.AssistLevel = (byte)BikeServices.serviceBtoMModel.AssistLevelSpeed;

										AssistLevelLocal = GetAssistLevelSpeed();
										break;
									case (int)Constants.BikeMode.TORQUE:
										if (!IsRestoring)
											BikeSettings.AssistLevel = (byte)BikeServices.serviceBtoMModel.AssistLevelSpeed;

										AssistLevelLocal = GetAssistLevelTorque();
										break;
									case (int)Constants.BikeMode.POWER:
										if (!IsRestoring)
											BikeSettings.AssistLevel = (byte)BikeServices.serviceBtoMModel.AssistLevelCurrent;

										AssistLevelLocal = GetAssistLevelCurrent();
										break;
									case (int)Constants.BikeMode.NORMAL:
										if (!IsRestoring)
											BikeSettings.AssistLevel = (byte)BikeServices.serviceBtoMModel.AssistLevelCurrent;

										AssistLevelLocal = GetAssistLevelNormal();
										break;
								}
							}
						}
						else
						{
               
							// In set-distance mode the control shows the stored distance,
							// converted to miles when Units is set. For example 50 × 0.621371 =
							// 31.07, which rounds to 31; ToEven rounds 30.5 to 30.
							if (BikeSettings.Units)
								AssistLevelLocal = (Int32)Math.Round(BikeSettings.SetDistance * 0.621371212962,MidpointRounding.ToEven);
							else
								AssistLevelLocal = (Int32)Math.Round((BikeSettings.SetDistance), MidpointRounding.ToEven);
						}

						// Each mode name is filled only while empty: GlobalAssitName for the
						// speed/eco family and GlobalAssitName2 for the other family.
						if (GlobalAssitName.Equals("") && IsSpeedOrEco)
							GlobalAssitName = AssitName;

						if (GlobalAssitName2.Equals("") && !IsSpeedOrEco)
							GlobalAssitName2 = AssitName;

						RaiseProperty("GlobalAssitName");
						RaiseProperty("IsSpeedOrEco");
						RaiseProperty("IsNormal");
						RaiseProperty("IsTorgue");
						RaiseProperty("ShowSetDistance");
						RaiseProperty("ShowValueSetDistance");
						// Persists the bike's current mode code after each mode or assist update.
						BikeSettings.BikeMode = BikeServices.serviceBtoMModel.BikeMode;
					}
				}
            }
            catch (Exception e)
            {
				// On any failure the mode-related properties are still raised, so the view
				// re-reads them.
				RaiseProperty("GlobalAssitName");
				RaiseProperty("IsSpeedOrEco");
				RaiseProperty("IsNormal");
				RaiseProperty("IsTorgue");
				RaiseProperty("ShowSetDistance");
				RaiseProperty("ShowValueSetDistance");
			}

		}

		/// <summary>
		/// Detaches the characteristic handler, lets the timer loop end after its next tick, and
		/// stops the retry loop in OnDeviceConnectionLost. The adapter and Bluetooth-state handlers
		/// stay attached until onCancel removes them.
		/// </summary>
		public override void Suspend()
		{
			base.Suspend();

			BikeServices.UpdateCharacteristic -= UpdateCharacteristic;

			bTimer = false;
			reconnect = false;
		}

		/// <summary>
		/// Timer callback started by Resume every 0.5 s. It rewrites the info value for the current
		/// item and re-reads the set distance each time oneKm reaches 1000. It also runs the
		/// assist-level hold-off countdown, syncs the unit flag and saves settings. Errors still
		/// save settings, and the returned bTimer decides whether the timer fires again.
		/// </summary>
		bool OnTimer()
		{
			try
			{
				RaiseProperty("BatterySOCIos");

				switch (Info)
				{
					case 0://Distance
						// Distance is divided by 1000 and shown with one decimal. The miles branch
						// multiplies by 0.621371212962, so a value of 10 shows as 6.2.
						if (!bSpeedUnit)
							InfoValue = String.Format("{0:F1}", BikeSettings.Distance / 1000);
						else
							InfoValue = String.Format("{0:F1}", (BikeSettings.Distance / 1000) * 0.621371212962);
						break;

					case 1://TripDistance
						if (!bSpeedUnit)
							InfoValue = String.Format("{0:F1}", BikeSettings.TripDistance / 1000);
						else
							InfoValue = String.Format("{0:F1}", (BikeSettings.TripDistance / 1000) * 0.621371212962);
						break;

					case 2://TripTime
						// TripTime is in seconds, so 3725 shows as 01:02:05.
						TimeSpan ts = TimeSpan.FromSeconds(BikeSettings.TripTime);
						InfoValue = ts.ToString(@"hh\:mm\:ss");
						break;

					case 3://RemainingDistance
						// A remaining capacity of 65535 or 0 means unknown and shows as ---.
						if (BikeServices.serviceBtoMModel.RemainingBatteryCapacity == 65535 ||
						BikeServices.serviceBtoMModel.RemainingBatteryCapacity == 0)//Unknown, 65535
							InfoValue = "---";
						else
						{
							if (!bSpeedUnit)
								InfoValue = String.Format("{0:F2}", Math.Round(RemainingDistance, 0));
							else
								InfoValue = String.Format("{0:F2}", Math.Round((RemainingDistance) * 0.621371212962, 0));
						}
						break;

					case 4://Clock
						// The metric setting uses 24-hour HH:mm. Imperial uses en-US h:mm tt, so
						// 14:05 shows as 2:05 PM.
						if (!bSpeedUnit)
						{
							DateTime date2 = DateTime.Now;
							date2 = date2.ToLocalTime();
							InfoValue = date2.ToString("HH:mm");
						}
						else
						{
							var culture = new System.Globalization.CultureInfo("en-US");
							var date = DateTime.Now;
							date = date.ToLocalTime();
							InfoValue = date.ToString("h:mm tt", culture);
						}
						break;
                    case 5:
						// Consumption as a percentage of the highest reading seen so far; for
						// example a fraction of 0.5 shows as 50 (see CurrentConsumption).
						InfoValue = (CurrentConsumption*100).ToString();
						break;
				}

				// Each time oneKm reaches 1000 it restarts at 0, and in set-distance mode the
				// displayed distance is re-read from BikeSettings.
				if (oneKm >= 1000)
				{
					oneKm = 0;
					if (IsSetDistance)
					{
						if (BikeSettings.Units)
							AssistLevelLocal = (Int32)Math.Round(BikeSettings.SetDistance * 0.621371212962, MidpointRounding.ToEven);
						else
							AssistLevelLocal = (Int32)Math.Round((BikeSettings.SetDistance), MidpointRounding.ToEven);
					}
				}

				// Hold-off countdown. After 5 ticks updates are allowed again, and
				// AssistLevelLocal is re-read from the bike for the current mode.
				if (!bAssistLevelUpdate)
				{
					AssistLevelDontUpdate--;
					if (AssistLevelDontUpdate == 0)
					{
						bAssistLevelUpdate = true;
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
					}
				}

				// Assigning bSpeedUnit runs its setter on every tick, which reassigns Info and
				// rebuilds both info panels.
				bSpeedUnit = BikeSettings.Units;
				RaiseProperty("SpeedUnit");
				SaveSettings();
			}
			catch (Exception e)
			{
				SaveSettings();
			}

			return bTimer;
		}


		/// <summary>
		/// True only while the remaining battery capacity is known (not 0 and not 65535). Returns
		/// false when BikeServices is null.
		/// </summary>
		public bool ShowSetDistance
		{
			get
			{
				if(BikeServices == null)
					return false;

				if (
				BikeServices.serviceBtoMModel.RemainingBatteryCapacity != 65535 &&
				BikeServices.serviceBtoMModel.RemainingBatteryCapacity != 0)//Unknown, 65535
					return true;
				else
					return false;
			}
		}

		/// <summary>
		/// Maps between the bike's mode code (BikeModeType) and the index of the mode selector. The
		/// getter also records the index in itempiBikeMode. TORQUE records 0 but returns
		/// BikeMode.Torque, SETDISTANCE_NORMAL records and returns 1, and an unknown code returns
		/// -1.
		/// </summary>
		public int iBikeMode
		{
			get
			{
				switch (BikeModeType)
				{
					case (int)Constants.BikeMode.SPEED:
						itempiBikeMode = (int)BikeMode.Speed;
						return (int)BikeMode.Speed;
					case (int)Constants.BikeMode.POWER:
						itempiBikeMode = (int)BikeMode.Eco;
						return (int)BikeMode.Eco;
					case (int)Constants.BikeMode.NORMAL:
						itempiBikeMode = (int)BikeMode.Normal;
						return (int)BikeMode.Normal;
					case (int)Constants.BikeMode.TORQUE:
						itempiBikeMode = 0;
						return (int)BikeMode.Torque;
				}

				// Set-distance codes are checked only after the plain modes fall through.
				switch (BikeModeType)
				{
					case ((int)Constants.BikeMode.SETDISTANCE_SPEED):
					case ((int)Constants.BikeMode.SETDISTANCE_POWER):
					case ((int)Constants.BikeMode.SETDISTANCE_OFF):
						itempiBikeMode = (int)BikeMode.Distance;
						return (int)BikeMode.Distance;

					case ((int)Constants.BikeMode.SETDISTANCE_NORMAL):
						itempiBikeMode = 1;
						return 1;

					default:
						itempiBikeMode = -1;
						return -1;
				}
			}
			// In the speed/eco family the index becomes a command number: from speed, power or
			// set-distance codes it is index + 1, with 3 turned into 4, so index 1 gives 2 (eco)
			// and index 2 gives set distance. From a NORMAL code it is index + 3, so index 1 gives
			// 4. The last switch sends 1 speed, 2 eco, 3 torque and 4 set distance.
			set
			{
				int _BikeMode = 0;


				if (IsSpeedOrEco)
				{
					itempiBikeMode = value;
					switch (BikeModeType)
					{
						case (int)Constants.BikeMode.SPEED:
						case (int)Constants.BikeMode.POWER:
						case (int)Constants.BikeMode.SETDISTANCE_SPEED:
						case (int)Constants.BikeMode.SETDISTANCE_POWER:
						case (int)Constants.BikeMode.SETDISTANCE_OFF:
							_BikeMode = value + 1;
							if (_BikeMode == 3)
							{
								_BikeMode = 4;
								IsSetDistance = true;
							}
							else
								IsSetDistance = false;
							break;
						case (int)Constants.BikeMode.NORMAL:
						case (int)Constants.BikeMode.SETDISTANCE_NORMAL:
							_BikeMode = value + 3;
							if (_BikeMode == 4)
								IsSetDistance = true;
							else
								IsSetDistance = false;
							break;
					}
				}
				else
				{
					itempiBikeMode = value;
					switch (itempiBikeMode)
					{
						case (int)BikeMode.Normal:
							IsSetDistance = false;
							GlobalAssitName2 = Resources.AssistName_Normal;
							SetNormal(false);
							break;
						case (int)BikeMode.Torque:
							IsSetDistance = false;
							GlobalAssitName2 = Resources.AssistName_Torque;
							SetTorque(false);
							break;
						case (int)BikeMode.Distance:
							IsSetDistance = true;
							GlobalAssitName2 = Resources.AssistName_Setdistance;
							SetNormalSetDistance();
							break;
					}

					RaiseProperty("GlobalAssitName");
					RaiseProperty("IsSpeedOrEco");
					RaiseProperty("IsNormal");
					RaiseProperty("IsTorgue");
					RaiseProperty("ShowSetDistance");
					RaiseProperty("ShowValueSetDistance");
					return;
				}

				switch (_BikeMode)
				{
					case 1:
						SetSpeeedMode(false);
						GlobalAssitName = Resources.AssistName_Speed;
						break;
					case 2:
						SetEcoMode(false);
						GlobalAssitName = Resources.AssistName_ECO;
						break;
					case 3:
						GlobalAssitName = Resources.AssistName_Normal;
						SetTorque(false);
						break;
					case 4:
						GlobalAssitName = Resources.AssistName_Setdistance;
						// SetSetDistance runs when IsSpeedOrEco is true at this point. Otherwise
						// 100 is written directly to ASSISTLEVEL_SPEED.
						if(IsSpeedOrEco)
							SetSetDistance(false);
						else
							SetCharacteristicMtoB((int)BTOM_KEYS_DATA.ASSISTLEVEL_SPEED, new byte[] { 100 });
						break;
				}
			}
		}

        public bool ShowValueSetDistance
        {
            get
            {
                return IsSetDistance;
            }
        }
		public bool IsSpeedOrEco
		{
			get => isSpeedOrEco;
		}
		public bool IsTorgue
		{
			get => IsTorgueEnable;
		}
		/// <summary>
		/// Always the negation of IsSpeedOrEco.
		/// </summary>
		public bool IsNormal
		{
			get => !IsSpeedOrEco;
		}

		/// <summary>
		/// Called when the page returns. If the app went to background during a reconnect attempt,
		/// it ends the session and leaves. Otherwise it either restores a connection flagged by
		/// OnDeviceConnected, or starts the main read loop and trip timer. It then starts the
		/// OnTimer loop and attaches the handlers.
		/// </summary>
		public async override void Resume()
		{
			base.Resume();

			if (ApplicationWasOnBackground)
			{
				onCancel(true);
				return;
			}

			// Clearing reconnect ends any retry loop still running in OnDeviceConnectionLost.
			reconnect = false;

			if (!App.IsInBackgrounded && IsRestoreconnection)
				await Reconnect();
			else
            {
				// A lost connection in the foreground returns here, before the timer starts and
				// before any handler is attached.
				if (!App.IsInBackgrounded && IsLostconnection)
					return;

				await RunMainThread(false);
				RunTimeTrip();
			}

			bTimer = true;
			Device.StartTimer(TimeSpan.FromSeconds(0.5), OnTimer);

			// Each handler is removed before it is added, so repeated Resume calls never attach it
			// twice.
			BikeServices.UpdateCharacteristic -= UpdateCharacteristic;
			BikeServices.UpdateCharacteristic += UpdateCharacteristic;

			Adapter.DeviceConnectionLost -= OnDeviceConnectionLost;
			Adapter.DeviceConnectionLost += OnDeviceConnectionLost;
			Adapter.DeviceConnected -= OnDeviceConnected;
			Adapter.DeviceConnected += OnDeviceConnected;

			BluetoothLe.StateChanged -= OnStateChanged;
			BluetoothLe.StateChanged += OnStateChanged;

			// Auto light is switched off and then set up again. When the saved setting has it on,
			// the lamp badge shows A.
			OffAutoLight();
			AutoLight(false);
			if(BikeSettings.AutoLight)
			{
				LampState = " A ";
				bLampState = true;
			}
			RaiseProperty("NigthMode");
		}

		public float UpTap
		{
			get { return upTap; }
			set
			{
				upTap = value;
				RaiseProperty("UpTap");
			}
		}
		public float DownTap
		{
			get { return downTap; }
			set
			{
				downTap = value;
				RaiseProperty("DownTap");
			}
		}

		public float LeftTap
		{
			get { return leftTap; }
			set
			{
				leftTap = value;
				RaiseProperty("LeftTap");
			}
		}

		public float RightTap
		{
			get { return rightTap; }
			set
			{
				rightTap = value;
				RaiseProperty("RightTap");
			}
		}


		/// <summary>
		/// Upper bound for the assist control. In set-distance editing (Info 6 or IsSetDistance) it
		/// is a distance: 99 km, or 61 miles in imperial (99 × 0.621 is about 61.5). Otherwise it
		/// is assist level 5.
		/// </summary>
		public int MaxAssistLevel
		{
			get
			{
				if (Info == 6)
				{

					if (BikeSettings.Units)
						return (61);
					else
						return (99);
				}

				if (IsSetDistance)
				{
					if (BikeSettings.Units)
						return (61);
					else
						return (99);
				}
				else
					return (5);
			}

		}

		/// <summary>
		/// Commits AssistLevelLocal. In set-distance editing it stores the distance in km,
		/// converting miles back with 1.6093, so 31 becomes 49.89 and rounds to 50. Otherwise it
		/// writes the level to the bike without awaiting, and waits 250 ms before restoring UpTap.
		/// </summary>
		async void AssistLevelSet()
        {
			UpTap = 0.5f;
			await Task.Delay(10);

			if (Info == 6)
			{
				BikeSettings.SetDistance = ((BikeSettings.Units) ? Math.Round((AssistLevelLocal * 1.6093f), MidpointRounding.ToEven) : (AssistLevelLocal));
				InfoValue = AssistLevelLocal.ToString();
			}
			else
			{
				if (IsSetDistance)
				{
					BikeSettings.SetDistance = ((BikeSettings.Units) ? Math.Round((AssistLevelLocal * 1.6093f), MidpointRounding.ToEven) : (AssistLevelLocal));
				}
				else
				{
					switch (BikeServices.serviceBtoMModel.BikeMode)
					{
						case (int)Constants.BikeMode.SPEED:
							SetCharacteristicMtoB((int)BTOM_KEYS_DATA.ASSISTLEVEL_SPEED, new byte[] { SetValueOfAssistLevelSpeed(AssistLevelLocal) });
							break;
						case (int)Constants.BikeMode.TORQUE:
							SetCharacteristicMtoB((int)BTOM_KEYS_DATA.ASSISTLEVEL_SPEED, new byte[] { SetValueOfAssistLevelTorque(AssistLevelLocal) });
							break;
						case (int)Constants.BikeMode.POWER:
							SetCharacteristicMtoB((int)BTOM_KEYS_DATA.ASSISTLEVEL_CURRENT, new byte[] { SetValueOfAssistLevelCurrent(AssistLevelLocal) });
							break;
						case (int)Constants.BikeMode.NORMAL:
							SetCharacteristicMtoB((int)BTOM_KEYS_DATA.ASSISTLEVEL_CURRENT, new byte[] { SetValueOfAssistLevelNormal(AssistLevelLocal) });
							break;
					}
					await Task.Delay(250);
				}
			}

			UpTap = 1.0f;
		}

		/// <summary>
		/// Each read returns a new Command that wraps AssistLevelUp.
		/// </summary>
		public Command UpAssistLevel
		{
			get
            {
				return new Command(() => this.AssistLevelUp());
			}

		}

		/// <summary>
		/// Raises the value by one while it is below its bound. In set-distance editing the bound
		/// is 99 km or 61 miles, and only BikeSettings.SetDistance changes. Otherwise the bound is
		/// 5. The hold-off is armed first, then the level is converted by the function for the
		/// current mode, written to the bike, and saved unless a restore is in progress.
		/// </summary>
		public async Task AssistLevelUp()
		{
			if (Info == 6)
			{
				if (AssistLevelLocal < ((BikeSettings.Units) ? (61) : (99)))
				{
					AssistLevelLocal++;
					BikeSettings.SetDistance = ((BikeSettings.Units) ? Math.Round((AssistLevelLocal * 1.6093f), MidpointRounding.ToEven) : (AssistLevelLocal));
				}
				
				// With Info 6 the info value shows the edited distance, even when the bound was
				// already reached.
				InfoValue = AssistLevelLocal.ToString();

			}
			else
			{
				if (IsSetDistance)
				{
					if (AssistLevelLocal < ((BikeSettings.Units) ? (61) : (99)))
					{
						AssistLevelLocal++;
						BikeSettings.SetDistance = ((BikeSettings.Units) ? Math.Round((AssistLevelLocal * 1.6093f), MidpointRounding.ToEven) : (AssistLevelLocal));
					}
				}
				else
				{
					if (AssistLevelLocal < (5))
					{
						// The hold-off is armed before the write, so updates already on their way
						// back from the bike cannot reset the control.
						bAssistLevelUpdate = false;
						AssistLevelDontUpdate = 5;
						AssistLevelLocal++;

						// Stores the mode the write was made for, next to the assist level saved
						// below.
						BikeSettings.BikeMode = BikeServices.serviceBtoMModel.BikeMode;

						switch (BikeServices.serviceBtoMModel.BikeMode)
						{
							// SPEED and TORQUE write to ASSISTLEVEL_SPEED; POWER and NORMAL write
							// to ASSISTLEVEL_CURRENT. Each uses its own conversion of the level.
							case (int)Constants.BikeMode.SPEED:
								await SetCharacteristicMtoB((int)BTOM_KEYS_DATA.ASSISTLEVEL_SPEED, new byte[] { SetValueOfAssistLevelSpeed(AssistLevelLocal) });
								if (!IsRestoring)
									BikeSettings.AssistLevel = SetValueOfAssistLevelSpeed(AssistLevelLocal);
								break;
							case (int)Constants.BikeMode.TORQUE:
								await SetCharacteristicMtoB((int)BTOM_KEYS_DATA.ASSISTLEVEL_SPEED, new byte[] { SetValueOfAssistLevelTorque(AssistLevelLocal) });
								if (!IsRestoring)
									BikeSettings.AssistLevel = SetValueOfAssistLevelTorque(AssistLevelLocal);
								break;
							case (int)Constants.BikeMode.POWER:
								await SetCharacteristicMtoB((int)BTOM_KEYS_DATA.ASSISTLEVEL_CURRENT, new byte[] { SetValueOfAssistLevelCurrent(AssistLevelLocal) });
								if (!IsRestoring)
									BikeSettings.AssistLevel = SetValueOfAssistLevelCurrent(AssistLevelLocal);
								break;
							case (int)Constants.BikeMode.NORMAL:
								await SetCharacteristicMtoB((int)BTOM_KEYS_DATA.ASSISTLEVEL_CURRENT, new byte[] { SetValueOfAssistLevelNormal(AssistLevelLocal) });
								if (!IsRestoring)
									BikeSettings.AssistLevel = SetValueOfAssistLevelNormal(AssistLevelLocal);
								break;
						}
					}
				}
			}
		}

		public Command DownAssistLevel
		{
			get
            {
				return new Command(() => this.AssistLevelDown());
			}

		}

		/// <summary>
		/// Works like AssistLevelUp, with a lower bound of 0 in every mode.
		/// </summary>
		public async Task AssistLevelDown()
		{
			if (Info == 6)
			{
				if (AssistLevelLocal > 0)
				{
					AssistLevelLocal--;
					BikeSettings.SetDistance = ((BikeSettings.Units) ? Math.Round((AssistLevelLocal * 1.6093f), MidpointRounding.ToEven) : (AssistLevelLocal));
				}
			}
			else
			{
				if (IsSetDistance)
				{
					if (AssistLevelLocal > 0)
					{
						AssistLevelLocal--;
						BikeSettings.SetDistance = ((BikeSettings.Units) ? Math.Round((AssistLevelLocal * 1.6093f), MidpointRounding.ToEven) : (AssistLevelLocal));
					}
				}
				else
				{
					if (AssistLevelLocal > 0)
					{
						// Same hold-off as in AssistLevelUp: 5 timer ticks without overwrites
						// coming from the bike.
						bAssistLevelUpdate = false;
						AssistLevelDontUpdate = 5;
						AssistLevelLocal--;

						BikeSettings.BikeMode = BikeServices.serviceBtoMModel.BikeMode;

						switch (BikeServices.serviceBtoMModel.BikeMode)
						{
							case (int)Constants.BikeMode.SPEED:
								await SetCharacteristicMtoB((int)BTOM_KEYS_DATA.ASSISTLEVEL_SPEED, new byte[] { SetValueOfAssistLevelSpeed(AssistLevelLocal) });
								if (!IsRestoring)
									BikeSettings.AssistLevel = SetValueOfAssistLevelSpeed(AssistLevelLocal);
								break;
							case (int)Constants.BikeMode.TORQUE:
								await SetCharacteristicMtoB((int)BTOM_KEYS_DATA.ASSISTLEVEL_SPEED, new byte[] { SetValueOfAssistLevelTorque(AssistLevelLocal) });
								if (!IsRestoring)
									BikeSettings.AssistLevel = SetValueOfAssistLevelTorque(AssistLevelLocal);
								break;
							case (int)Constants.BikeMode.POWER:
								await SetCharacteristicMtoB((int)BTOM_KEYS_DATA.ASSISTLEVEL_CURRENT, new byte[] { SetValueOfAssistLevelCurrent(AssistLevelLocal) });
								if (!IsRestoring)
									BikeSettings.AssistLevel = SetValueOfAssistLevelCurrent(AssistLevelLocal);
								break;
							case (int)Constants.BikeMode.NORMAL:
								await SetCharacteristicMtoB((int)BTOM_KEYS_DATA.ASSISTLEVEL_CURRENT, new byte[] { SetValueOfAssistLevelNormal(AssistLevelLocal) });
								if (!IsRestoring)
									BikeSettings.AssistLevel = SetValueOfAssistLevelNormal(AssistLevelLocal);
								break;
						}
					}
				}
			}
		}

		public Command ChangeStateLamp
		{
			get
            {
				return new Command(() => this.ChangeLampState());
			}

		}

		/// <summary>
		/// Steps StateLamp forward. Android cycles off, on, auto (0 to 1 to 2 to 0) and iOS cycles
		/// 0 to 1 to 0. Each assignment runs the StateLamp setter, which writes the lamp mode to
		/// the bike, so on a wrap the setter runs twice. A state of 3 set by DisplayStatus passes
		/// through 4 before wrapping to 0.
		/// </summary>
		private void ChangeLampState()
		{

			if(isLampOper)
				return;

			isLampOper=true;
			StateLamp++;

			if (Device.RuntimePlatform == Device.Android && StateLamp >= 3)
				StateLamp = 0;

			if (Device.RuntimePlatform == Device.iOS && StateLamp >= 2)
				StateLamp = 0;

			isLampOper = false;
        }

		public bool IsiOS => Device.RuntimePlatform == Device.iOS;
		public bool IsAndroid => Device.RuntimePlatform == Device.Android;

		public Command ClearInfo
		{
			get
			{
				return new Command(() => this.InfoClear());
			}
		}

		/// <summary>
		/// Resets the counter shown in the info panel. Only distance, trip distance and trip time
		/// can be cleared; other items do nothing.
		/// </summary>
		private void InfoClear()
		{
			switch (Info)
			{
				case 0://Distance
					ResetDistance();
					break;
				case 1://TripDistance
					ResetTripDistance();
					break;
				case 2://TripTime
					ResetTimerTrip();
					break;
			}
		}

		/// <summary>
		/// Applies a lamp state: 1 on, 2 auto, anything else off. It updates colours and the A
		/// badge, sets SkipUpdate to 3 on the lamp entry before the change, and sets NeedUpdate
		/// after it. It then writes 1 or 0 to the lamp mode; auto writes 0 because IsLampOn is
		/// false.
		/// </summary>
		public int StateLamp
		{
			get => stateLamp;
			set
			{
				BikeServices.serviceBtoMModel.listBtoM[(int)BTOM_KEYS_DATA.LAMPMODE].SkipUpdate=3;
				stateLamp = value;
				switch (StateLamp)
				{
					case 1:
						IsLampAuto = false;
						IsLampOn = true;
						LampState = "   ";
						bLampState = false;
						LampForeground = Color.FromRgb(255, 244, 45);
						LampBorder = Color.FromRgb(173, 213, 176);
						break;
					case 2:
						IsLampOn = false;
						IsLampAuto = true;
						LampState = " A ";
						bLampState = true;
						LampBorder = Color.FromRgb(255, 244, 45);
						LampForeground = Color.FromRgb(173, 213, 176);
						break;
					default:
						IsLampAuto = false;
						IsLampOn = false;
						LampState = "   ";
						bLampState = false;
						LampForeground = Color.FromRgb(173, 213, 176);
						LampBorder = Color.FromRgb(173, 213, 176);
						break;
				}

				if (BikeServices != null)
				{
					// StateLight is not saved while a restore is in progress, so a restored state
					// is not written back.
					if (!IsRestoring)
						BikeSettings.StateLight = IsLampOn;

					BikeServices.serviceBtoMModel.listBtoM[(int)BTOM_KEYS_DATA.LAMPMODE].NeedUpdate=true;

					try
					{
						// Task.Run(...).Wait() blocks the caller until the write finishes. The 50
						// ms pause is also waited for synchronously, and any failure is ignored.
						Task.Run(async () =>
						{
							await SetCharacteristicMtoB(((int)BTOM_KEYS_DATA.LAMPMODE), new byte[] { ((IsLampOn) ? (byte)1 : (byte)0) });
						}).Wait();
						Task.Delay(50).Wait();
					}
					catch (Exception e)
                    {

					}

				}
				RaiseProperty("StateLamp");

			}
		}
		public Color LampForeground
		{
			get => lampforeground;
			set
			{
				lampforeground = value;
				RaiseProperty("LampForeground");
			}
		}
		public Color LampBorder
		{
			get => lampborder;
			set
			{
				lampborder = value;
				RaiseProperty("LampBorder");
			}
		}
		public string LampState
		{
			get => slampState;
			set
			{
				slampState = value;
				RaiseProperty("LampState");
			}
		}

		public bool bLampState
		{
			get => blampState;
			set
			{
				blampState = value;
				RaiseProperty("bLampState");
			}
		}

		public bool IsLampOn
		{
			get => isLampOn;
			set
			{
				isLampOn = value;
				RaiseProperty("IsLampOn");
			}
		}

		/// <summary>
		/// Setting it also saves the AutoLight setting, so reading LigthStatus or running
		/// DisplayStatus can persist it.
		/// </summary>
		public bool IsLampAuto
		{
			get
			{
				return lampAuto;
			}
			set
			{
				lampAuto = value;
				BikeSettings.AutoLight = value;
				RaiseProperty("IsLampAuto");
			}
		}

		/// <summary>
		/// Change notification fires only when the value differs. BaseAssistLevelLocal is copied on
		/// every set, which is why a self-assignment still syncs it.
		/// </summary>
		public int AssistLevelLocal
		{
			get
            {
				return assistLevelLocal;
			}
			set
            {
				if(assistLevelLocal != value)
                {
					assistLevelLocal = value;
					RaiseProperty("AssistLevelLocal");

				}
				BaseAssistLevelLocal = assistLevelLocal;

			}
		}

        /// <summary>
        /// Acts only in set-distance mode, and only with positive set and remaining distances. It
        /// first writes the ratio of 90% of the remaining distance to the set distance, capped at
        /// 100: remaining 40 and set 30 give 100 × 36 / 30 = 120, which becomes 100. It then
        /// computes a level from average consumption, saves it and writes it after the first write.
        /// </summary>
        public async Task SetAssistLevel()
        {
			if (IsSetDistance)
			{
				if((BikeSettings.SetDistance>0)&&(RemainingDistance>0))
                {
					double rangeAssistLevel = (100.0*(RemainingDistance * 0.9f)) / BikeSettings.SetDistance;
					if(rangeAssistLevel>100)						
						await SetCharacteristicMtoB(((int)BTOM_KEYS_DATA.ASSISTLEVEL_CURRENT), new byte[] { 100 });
					else
						await SetCharacteristicMtoB(((int)BTOM_KEYS_DATA.ASSISTLEVEL_CURRENT), new byte[] { (byte)rangeAssistLevel });

                    double consumption = ((BikeSettings.AverageConsumption* 3600) / BikeSettings.AverageTime);
					double rem_dist = (RemainingDistance / BikeSettings.SetDistance);
					// The level grows with average consumption and with the ratio of remaining to
					// set distance, relative to MaxCurrentConsumptionForSetDistance, and is capped
					// at 100.
					double assistLevel = 100*((consumption * rem_dist) / MaxCurrentConsumptionForSetDistance);
					if (assistLevel >= 100)
						assistLevel = 100;
					float batterySoc = BikeServices.serviceBtoMModel.BatterySOC;
					// Below 10% charge the level is limited to SOC × 10. At 5%, a computed 80
					// becomes 50 and a computed 30 stays. At 2% or less, any level not already
					// below SOC × 10 becomes 20.
					if(batterySoc<10)
                    {
						if ( assistLevel< (batterySoc*10))
							assistLevel = assistLevel;
						else if (batterySoc <= 2)
							assistLevel = 20;
						else
							assistLevel = (batterySoc * 10);

					}
						

					// The byte cast truncates, so 57.9 becomes 57.
					BikeSettings.AssistLevel = (byte)assistLevel;
					await SetCharacteristicMtoB(((int)BTOM_KEYS_DATA.ASSISTLEVEL_CURRENT), new byte[] { (byte)assistLevel });

				}

				RaiseProperty("AssistLevelLocal");
			}
		}
		/// <summary>
		/// Returns the latest reading as a fraction of the largest reading seen so far, raising
		/// MaxCurrentConsumption when it is exceeded. Readings above 25.4 give 0 and do not change
		/// the maximum. A reading of 5 against a maximum of 10 returns 0.5.
		/// </summary>
		public float CurrentConsumption
		{
			get
			{
				if (BikeServices.serviceBtoMModel.CurrentConsumption > 25.4f)
					return 0;

				if (BikeServices.serviceBtoMModel.CurrentConsumption > MaxCurrentConsumption)
					MaxCurrentConsumption = BikeServices.serviceBtoMModel.CurrentConsumption;

				return BikeServices.serviceBtoMModel.CurrentConsumption / MaxCurrentConsumption;
			}
		}
		public float BatterySOC
		{
			get
			{
				// Reading the value also raises StrBatterySOC, so the text label follows the
				// gauge.
				RaiseProperty("StrBatterySOC");

				return BikeServices.serviceBtoMModel.BatterySOC;
			}
		}

		public float BatterySOCIos
		{
			get
			{
				// Scaled for the iOS progress bar, so 75 gives 0.75.
				return (BatterySOC / 100);
			}
		}

		public string StrBatterySOC
		{
			get
			{
				// Charge as text with a percent sign, for example 75%.
				return String.Format("{0}%", BikeServices.serviceBtoMModel.BatterySOC);
			}
		}


		/// <summary>
		/// Wheel size divided by the raw speed value over 10000, times 3.6. For example, a wheel
		/// size of 2.2 and a raw value of 4000 give 2.2 / 0.4 × 3.6 = 19.8. A raw value of zero or
		/// below shows 0.0, and imperial multiplies by 0.6213712.
		/// </summary>
		public string strProgressSpeed
		{

			get
			{
				
				float WheelSizeM = BikeServices.serviceBtoMModel.WheelSizeM;
				float Speed = BikeServices.serviceBtoMModel.Speed / 10000.0f;

				float mySpeed=0;

				if (Speed > 0)
					mySpeed = WheelSizeM / Speed * 3.6f;


				if (!bSpeedUnit)
					return String.Format("{0:F1}", mySpeed);
				else
					return String.Format("{0:F1}", mySpeed * 0.6213712f);

			}

		}




		/// <summary>
		/// Splits the formatted speed into a large whole part and a small decimal part. The comma
		/// is first replaced by a dot, so the split also works where the culture prints 19,8. F1
		/// always gives one separator and one digit, so 19.8 becomes 19 and .8.
		/// </summary>
		public FormattedString Speed
		{
			get
			{
				string speedText = strProgressSpeed.Replace(",", ".");
				string speedWhole = speedText.Substring(0, speedText.IndexOf("."));
				string speedDecimals = speedText.Substring(speedText.IndexOf("."), 2);

				// Raising SpeedUnit on each read keeps the unit label in step with the value.
				RaiseProperty("SpeedUnit");

				return new FormattedString
				{
					Spans = {
						new Span{ Text=speedWhole, FontSize=FontMainBigSpeed, FontFamily="AvenirThin" },
						new Span{ Text=speedDecimals, FontSize=FontMainSmallSpeed, FontFamily="AvenirThin"}
					}
				};
			}
		}


		public string ErrorText
		{
			get
			{
				return errorText;
			}
			set
			{
				// Notifies the view only when the text actually changes.
				if (errorText != value)
				{
					errorText = value;
					RaiseProperty("ErrorText");
				}

			}
		}


		public bool IsDisplayError
		{
			get
			{
				return BikeServices.serviceBtoMModel.LastErrorCode > 0;
			}
		}

		public bool IsControllerError
		{
			get
			{
				return BikeServices.serviceBtoMModel.ErrorCode > 0;
			}
		}

		/// <summary>
		/// Syncs the lamp display with the bike's light status. IsLampOn follows a non-zero status.
		/// The stateLamp field is written directly (3 for auto, otherwise the status), which
		/// bypasses the StateLamp setter, so nothing is written back to the bike and no change
		/// notification is raised for it.
		/// </summary>
		public void DisplayStatus()
		{
			byte ButtonStatus = (byte)BikeServices.serviceBtoMModel.DisplayStatus;

			IsLampOn = (LigthStatus != 0);
			IsLampAuto = BikeSettings.AutoLight;
			if (IsLampAuto)
				stateLamp = 3;
			else
				stateLamp = LigthStatus;

			RaiseProperty("IsDisplayError");
			RaiseProperty("IsControllerError");
		}
		/// <summary>
		/// Builds the error text from the controller error code. The code is used as an index into
		/// cLastErrorCode.SLastErrorCodeResources to find the resource key of the message.
		/// </summary>
		public void ControllerStatus()
		{
			byte Status = (byte)BikeServices.serviceBtoMModel.ControllerStatus;

			int errorCode = BikeServices.serviceBtoMModel.ErrorCode;

			ErrorText = Resources.Main_Errorcode + BikeServices.serviceBtoMModel.ErrorCode.ToString() + ": " + Resources.ResourceManager.GetString(cLastErrorCode.SLastErrorCodeResources[errorCode]);

			RaiseProperty("IsDisplayError");
			RaiseProperty("IsControllerError");
		}

		/// <summary>
		/// Reading the status also switches IsLampAuto on when the AutoLight setting is on.
		/// </summary>
		public byte LigthStatus
		{
			get
            {
				byte status = BikeServices.serviceBtoMModel.LigthStatus;

				if (BikeSettings.AutoLight)
					IsLampAuto = true;

				return status;
			}
		}

		public string InfoUnit
		{
			get
			{
				return infoUnit;
			}
			// Also raises FormattedInfoValue, because the primary panel is drawn from the value
			// and unit spans together.
			set
			{
				infoUnit = value;
				RaiseProperty("InfoUnit");
				RaiseProperty("FormattedInfoValue");
			}
		}
		public string InfoTitle
		{
			get
			{
				return infoTitle;
			}
			set
			{
				infoTitle = value;
				RaiseProperty("InfoTitle");
			}
		}

		public string InfoUnit2
		{
			get
			{
				return infoUnit2;
			}
			set
			{
				infoUnit2 = value;
				RaiseProperty("InfoUnit2");
				RaiseProperty("FormattedInfoValue2");
			}
		}
		public string InfoUnit22
		{
			get
			{
				return infoUnit22;
			}
			set
			{
				infoUnit22 = value;
				RaiseProperty("InfoUnit22");
			}
		}
		public string InfoUnit12
		{
			get
			{
				return infoUnit12;
			}
			set
			{
				infoUnit12 = value;
				RaiseProperty("InfoUnit12");
			}
		}

		public string InfoTitle2
		{
			get
			{
				return infoTitle2;
			}
			set
			{
				infoTitle2 = value;
				RaiseProperty("InfoTitle2");
			}
		}
		public string InfoValue2
		{
			get
			{
				return infoValue2;
			}
			set
			{
				infoValue2 = value;
				RaiseProperty("InfoValue2");
				RaiseProperty("FormattedInfoValue2");
			}
		}

		/// <summary>
		/// Value and unit spans of the secondary panel, rebuilt when InfoValue2 or InfoUnit2
		/// changes.
		/// </summary>
		public FormattedString FormattedInfoValue2
		{
			get
			{
				return new FormattedString
				{
					Spans = {
						new Span {Text=InfoValue2, FontSize=FontSizeMediumLarge, FontFamily = "AvenirNormal" },
						new Span { Text=InfoUnit2, FontSize=FontSizeMedium, FontFamily = "AvenirNormal"}
					}
				};
			}
		}

		public string InfoImage
		{
			get
			{
				return infoImage;
			}
			set
			{
				infoImage = value;
				RaiseProperty("InfoImage");
			}
		}

		public string InfoValue
		{
			get
			{
				return infoValue;
			}
			set
			{
				infoValue = value;
				RaiseProperty("InfoValue");
				RaiseProperty("FormattedInfoValue");
			}
		}

		public FormattedString FormattedInfoValue
		{
			get
			{
				return new FormattedString
				{
					Spans = {
						new Span {Text=InfoValue, FontSize=FontSizeMediumLarge, FontFamily = "AvenirNormal" },
						new Span { Text=InfoUnit, FontSize=FontSizeMedium, FontFamily = "AvenirNormal"}
					}
				};

			}
		}

		/// <summary>
		/// Returns the display name for the bike's current mode. On the first read in a
		/// set-distance mode it seeds the set distance with 90% of the remaining distance, so
		/// remaining 50 gives 45. The result is clamped: above 100 becomes 99 and below 0 becomes
		/// 0. It is loaded into AssistLevelLocal in the chosen unit, and reading a plain or unknown
		/// mode clears the flag so the next entry seeds again.
		/// </summary>
		public string AssitName
		{

			get
			{
				switch (BikeModeType)
				{
					case (int)Constants.BikeMode.NORMAL:
						bSetDistance = false;
						return (Resources.AssistName_Normal);
					case (int)Constants.BikeMode.TORQUE:
						bSetDistance = false;
						return (Resources.AssistName_Torque);
					case (int)Constants.BikeMode.POWER:
						bSetDistance = false;
						return (Resources.Main_AssistName_power);
					case (int)Constants.BikeMode.SPEED:
						bSetDistance = false;
						return (Resources.Main_AssistName_speed);
					case (int)Constants.BikeMode.SETDISTANCE_OFF:
					case (int)Constants.BikeMode.SETDISTANCE_NORMAL:
					case (int)Constants.BikeMode.SETDISTANCE_POWER:
					case (int)Constants.BikeMode.SETDISTANCE_SPEED:

						if (!bSetDistance)
						{
							bSetDistance = true;
							BikeSettings.SetDistance = (RemainingDistance * 0.90f);

							if (BikeSettings.SetDistance > 100)
								BikeSettings.SetDistance = (99);
							if (BikeSettings.SetDistance < 0)
								BikeSettings.SetDistance = (0);

							if (BikeSettings.Units)
								AssistLevelLocal = (Int32)Math.Round(BikeSettings.SetDistance * 0.621371212962, MidpointRounding.ToEven);
							else
								AssistLevelLocal = (Int32)Math.Round((BikeSettings.SetDistance), MidpointRounding.ToEven);
						}

						return (Resources.AssistName_Setdistance);
				}


				bSetDistance = false;
				return ("");
			}
		}

		public int LBikeModeType
		{
			get
			{
				return BikeModeType;
			}
		}

		/// <summary>
		/// Selects the info item. The index is saved only when it changes, but the panel text is
		/// rebuilt on every set. The primary panel splits the value from its unit span: trip time
		/// shows 01:02 and :05, and the clock shows 14:05 and :07, with AM/PM in InfoUnit12 for
		/// imperial. Items 5 and 6 leave both panels as they were.
		/// </summary>
		public int Info
		{
			get
			{
				return info;
			}
			set
			{
				if (info != value)
				{
					BikeSettings.InfoIndex = value;
					SaveSettings();
				}
				info = value;
				RaiseProperty("Info");

				switch (info)
				{
					case 0:// Distance
						InfoImage = infoImageDistance;
						InfoTitle = Resources.Main_Info_Distance;
						if (!bSpeedUnit)
							InfoValue = String.Format("{0:F1}", (BikeSettings.Distance) / 1000);
						else
							InfoValue = String.Format("{0:F1}", (BikeSettings.Distance / 1000) * 0.621371212962);

						InfoUnit = DistanceUnit;
						InfoUnit12 = "";

						break;
					case 1:// TripDistance
						InfoImage = infoImageTripDistance;
						InfoTitle = Resources.Main_Info_TripDistance;
						if (!bSpeedUnit)
							InfoValue = String.Format("{0:F1}", (BikeSettings.TripDistance) / 1000);
						else
							InfoValue = String.Format("{0:F1}", (BikeSettings.TripDistance / 1000) * 0.621371212962);

						InfoUnit = DistanceUnit;
						InfoUnit12 = "";

						break;
					case 2:// TripTime
						InfoImage = infoImageTripTime;
						InfoTitle = Resources.Main_Info_TripTime;
						
						TimeSpan ts = TimeSpan.FromSeconds(CurrentTripTime);
						InfoValue = ts.ToString(@"hh\:mm");
						InfoUnit = ts.ToString(@"\:ss");
						InfoUnit12 = "";
						break;
					case 3:// RemainingDistance
						InfoImage = infoImageRemainingDistance;
						InfoTitle = Resources.Main_Info_Remainingdistance;
						if (BikeServices.serviceBtoMModel.RemainingBatteryCapacity == 65535 ||
						BikeServices.serviceBtoMModel.RemainingBatteryCapacity == 0)//Unknown, 65535
							InfoValue = "---";
						else
						{
							if (!bSpeedUnit)
								InfoValue = String.Format("{0:F0}", Math.Round(RemainingDistance, 0));
							else
								InfoValue = String.Format("{0:F0}", Math.Round((RemainingDistance) * 0.621371212962, 0));
						}
						InfoUnit = DistanceUnit;
						InfoUnit12 = "";
						break;
					case 4:// Clock
						InfoImage = infoImageClock;
						InfoTitle = Resources.Main_Info_Clock;
						if (!bSpeedUnit)
						{
							DateTime date2 = DateTime.Now;
							date2 = date2.ToLocalTime();
							InfoValue = date2.ToString("HH:mm");
							date2 = DateTime.Now;
							date2 = date2.ToLocalTime();
							InfoUnit = date2.ToString(":ss");
							InfoUnit12 = "";
						}
						else
						{
							var culture = new System.Globalization.CultureInfo("en-US");
							var date = DateTime.Now;
							date = date.ToLocalTime();
							InfoValue = date.ToString("h:mm", culture);
							date = DateTime.Now;
							date = date.ToLocalTime();
							InfoUnit = date.ToString(":ss", culture);
							date = DateTime.Now;
							date = date.ToLocalTime();
							InfoUnit12 = date.ToString("tt", culture);
						}
						break;
				}



				// The secondary panel shows the item after the current one: distance, then trip
				// distance, trip time, remaining distance, clock, and back to distance.
				switch (info)
				{
					case 4:// Clock
						InfoTitle2 = Resources.Main_Info_Distance;
						if (!bSpeedUnit)
							InfoValue2 = String.Format("{0:F1}", (BikeSettings.Distance) / 1000);
						else
							InfoValue2 = String.Format("{0:F1}", (BikeSettings.Distance / 1000) * 0.621371212962);

						InfoUnit2 = DistanceUnit;
						InfoUnit22 = "";
						break;
					case 0:// Distance
						InfoTitle2 = Resources.Main_Info_TripDistance;
						if (!bSpeedUnit)
							InfoValue2 = String.Format("{0:F1}", (BikeSettings.TripDistance) / 1000);
						else
							InfoValue2 = String.Format("{0:F1}", (BikeSettings.TripDistance / 1000) * 0.621371212962);

						InfoUnit2 = DistanceUnit;
						InfoUnit22 = "";
						break;
					case 1:// TripDistance
						InfoTitle2 = Resources.Main_Info_TripTime;
						TimeSpan ts = TimeSpan.FromSeconds(CurrentTripTime);
						InfoValue2 = ts.ToString(@"hh\:mm");
						InfoUnit2 = ts.ToString(@"\:ss");
						InfoUnit22 = "";
						break;

					case 2:// TripTime
						InfoTitle2 = Resources.Main_Info_Remainingdistance;
						if (BikeServices.serviceBtoMModel.RemainingBatteryCapacity == 65535 ||
						BikeServices.serviceBtoMModel.RemainingBatteryCapacity == 0)//Unknown, 65535
							InfoValue2 = "---";
						else
						{
							if (!bSpeedUnit)
								InfoValue2 = String.Format("{0:F0}", Math.Round(RemainingDistance, 0));
							else
								InfoValue2 = String.Format("{0:F0}", Math.Round((RemainingDistance) * 0.621371212962, 0));
						}
						InfoUnit2 = DistanceUnit;
						InfoUnit22 = "";
						break;
					case 3:// RemainingDistance
						InfoTitle2 = Resources.Main_Info_Clock;

						if (!bSpeedUnit)
						{
							DateTime date2 = DateTime.Now;
							date2 = date2.ToLocalTime();
							InfoValue2 = date2.ToString("HH:mm");
							date2 = DateTime.Now;
							date2 = date2.ToLocalTime();
							InfoUnit2 = date2.ToString(":ss");
							InfoUnit22 = "";
						}
						else
						{
							var culture = new System.Globalization.CultureInfo("en-US");
							var date = DateTime.Now;
							date = date.ToLocalTime();
							InfoValue2 = date.ToString("h:mm", culture);
							date = DateTime.Now;
							date = date.ToLocalTime();
							InfoUnit2 = date.ToString(":ss", culture);
							date = DateTime.Now;
							date = date.ToLocalTime();
							InfoUnit22 = date.ToString("tt", culture);
						}
						break;
				}

			}
		}

		public Command LeftInfo
		{
			get
			{
				return new Command(() => this.InfoLeft());
			}
		}

		/// <summary>
		/// After a 200 ms pressed state, steps the info item back, wrapping from 0 to 4. A current
		/// 6 moves to 5.
		/// </summary>
		private async void InfoLeft()
		{
			LeftTap = 0.5f;
			await Task.Delay(200);
			if (Info > 0)
				Info--;
			else
				Info = 4;
			LeftTap = 1.0f;
		}

		public Command RightInfo
		{
			get
			{
				return new Command(() => this.InfoRight());
			}
		}

		/// <summary>
		/// After a 200 ms pressed state, steps the info item forward, wrapping from 4 to 0. Any
		/// value above 4 also goes to 0.
		/// </summary>
		private async void InfoRight()
		{
			RightTap = 0.5f;
			await Task.Delay(200);
			if (Info < 4)
				Info++;
			else
				Info = 0;
			RightTap = 1.0f;
		}

		public bool locktap { get; set; }

		/// <summary>
		/// Each read creates a new Command that opens the settings page.
		/// </summary>
		public Command<object> SettingCommand { get { return new Command<object>(SettingsBike); } }

		//Setting callback
		public async void SettingsBike(Object param)
		{
			// locktap is cleared only after the settings page has been pushed.
			await _navigation.PushAsync(new SettingsPage()); // _navigation - reference to the current NavigationController
			locktap = false;
		}

		public Command<object> MapCommand { get { return new Command<object>(SettingsMap); } }

		//Setting callback
		public async void SettingsMap(Object param)
		{
			// locktap is cleared only after the map page has been pushed.
			await _navigation.PushAsync(new MapPage()); // _navigation - reference to the current NavigationController
			locktap = false;
		}

		public string SpeedUnit
		{
			get
			{
				return speedUnit;
			}
			set
			{
				speedUnit = value;
				// Also raises Speed, so the big speed figure is redrawn in the new unit.
				RaiseProperty("SpeedUnit");
				RaiseProperty("Speed");
			}
		}

		public string DistanceUnit
		{
			get
			{
				return distanceUnit;
			}
			set
			{
				distanceUnit = value;
				RaiseProperty("DistanceUnit");
			}
		}

        /// <summary>
        /// Switches the labels between km/h with km and mph with mil, then reassigns Info to
        /// rebuild the panels in the new unit. OnTimer sets it from BikeSettings.Units on every
        /// tick.
        /// </summary>
        public bool bSpeedUnit
        {
            get
            {
                return bspeedUnit;
            }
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
                Info = Info;

                RaiseProperty("bSpeedUnit");

            }
        }

		public float ProgressWheel
		{
			get => progressWheel;
			set
			{
				progressWheel = value;
				// Raises WheelSize, which is derived from this value.
				RaiseProperty("WheelSize");
			}
		}

		public int WheelSize
		{
			// 218 times ProgressWheel, truncated, so 0.5 gives 109.
			get => (int)(218.0F*ProgressWheel);
		}


		/// <summary>
		/// Ends the session. It detaches the adapter and Bluetooth handlers, stops auto light and
		/// the timer, clears the connection flags, and cancels tokenForDisonnectSource so the
		/// connect loop in OnDeviceConnectionLost stops. With back set, Android calls
		/// Lostconnection and iOS pops the page.
		/// </summary>
		public async void onCancel(bool back)
		{
			Adapter.DeviceConnectionLost -= OnDeviceConnectionLost;
			Adapter.DeviceConnected -= OnDeviceConnected;
			BluetoothLe.StateChanged -= OnStateChanged;

			OffAutoLight();

			StopTimer();
			IsLostconnection = false;
			IsRestoreconnection = false;
			if (tokenForDisonnectSource!=null)
                tokenForDisonnectSource.Cancel();


            // iOS unsubscribes whenever the device is not disconnected. Android unsubscribes only
            // when it is connected.
            if (Device.RuntimePlatform == Device.iOS)
            {
				if(selecteddevice.Device.State != DeviceState.Disconnected)
					await BikeServices.UnsubUpdates();
            }
			else
            {
				if (selecteddevice.Device.State == DeviceState.Connected)
					await BikeServices.UnsubUpdates();
			}

            try
            {
                if (Device.RuntimePlatform == Device.iOS)
				{
					if(selecteddevice.Device.State== DeviceState.Connected)
						await Adapter.DisconnectDeviceAsync(selecteddevice.Device);
				}

				// Android disconnects, waits 200 ms, and disconnects again if the device is still
				// not disconnected. Failures here are ignored.
				if (Device.RuntimePlatform == Device.Android)
                {
					await Adapter.DisconnectDeviceAsync(selecteddevice.Device);
					await Task.Delay(200);

					if (selecteddevice.Device.State != DeviceState.Disconnected)
						await Adapter.DisconnectDeviceAsync(selecteddevice.Device);

                }
			}
			catch(Exception e)
            {
            }

			if (back)
			{
                if (Device.RuntimePlatform == Device.Android)
                {
					Lostconnection();
				}
				else
					await _navigation.PopAsync(true);
			}
		}

		/// <summary>
		/// Shows the connection-lost confirm unless one is still open, in which case it returns
		/// false. The dialog runs on a background task with tokenconfirmLostUser, which
		/// OnDeviceConnected cancels to close it. If waiting on the dialog throws, IsLostconnection
		/// is cleared and the dialog task is disposed.
		/// </summary>
		private bool ShowConnectIsLost()
        {
			if(Confirm!=null)
				if(!Confirm.IsCompleted)
					return false;

			var confirmconfig = new ConfirmConfig
			{
				Message = "Connection is lost" + "\r\n",
				CancelText = "Exit",
				OkText = "OK"
			};

			tokenconfirmLostUser = new System.Threading.CancellationTokenSource();
			Task.Run(async () =>
			{
				try
				{
					Confirm = Dialogs.ConfirmAsync(confirmconfig, tokenconfirmLostUser.Token);
					Confirm.Wait();

					if (!Confirm.Result)
					{
						Device.BeginInvokeOnMainThread(() =>
						{
						});
					}

					return;
				}
				catch (Exception e)
				{
					IsLostconnection = false;
					Confirm.Dispose();
				}
			});
			return true;

		}

		int retryConnectionLost = 0;
		private System.Threading.CancellationTokenSource tokenconfirmLostUser;
		/// <summary>
		/// Created on each retry pass in OnDeviceConnectionLost, and cancelled by onCancel to stop
		/// connecting.
		/// </summary>
		System.Threading.CancellationTokenSource tokenForDisonnectSource;
		System.Threading.CancellationTokenSource tokenForDisonnectSourceTimeOut;

		/// <summary>
		/// Handles a dropped link. ConnectionLostGlobal blocks further events until
		/// OnDeviceConnected or a new instance clears it. Each pass of the outer loop detaches
		/// updates, pauses the trip timer, stops the main read loop, and cancels a waiting
		/// Reconnect. It then disconnects and calls ConnectToDeviceAsync again and again until the
		/// device connects or the token is cancelled. The outer loop ends when Suspend or Resume
		/// clears reconnect, or the device connects.
		/// </summary>
		async void OnDeviceConnectionLost(object sender, Plugin.BLE.Abstractions.EventArgs.DeviceErrorEventArgs e)
		{
			if (ConnectionLostGlobal)
				return;

			ConnectionLostGlobal = true;


			reconnect = true;
			while (reconnect && e.Device.State != DeviceState.Connected)
			{
				try
				{
					// stop updates
					BikeServices.UpdateCharacteristic -= UpdateCharacteristic;
					await BikeServices.UnsubUpdates();

					SetPauseTimer(true);
					stopMainThread();

					if (WaitUserAction)
					{
						if(tokenconfirmUser != null)
							tokenconfirmUser.Cancel();

						await Task.Delay(1500);
						WaitUserAction = false;
					}

					if(GetState()==BluetoothState.On)
                    {
						// IsLostconnection is set only while Bluetooth is on, and only on iOS or
						// when the Android app is in background.
						if (Device.RuntimePlatform==Device.iOS || (Device.RuntimePlatform == Device.Android && App.IsInBackgrounded))

						{
								IsLostconnection = true;
						}
					}

					tokenForDisonnectSource = new System.Threading.CancellationTokenSource();
					await Adapter.DisconnectDeviceAsync(e.Device);
					if (e.Device.State != DeviceState.Connected && e.Device.State != DeviceState.Connecting)
					{
						// Failed attempts are counted only while the app is in background. After
						// five, ApplicationWasOnBackground is set so that Resume finishes the
						// teardown. Foreground retries continue without a limit.
						int countbackground = 5;
						while (true)
                        {
							try
                            {
								await Adapter.ConnectToDeviceAsync(e.Device, new ConnectParameters(UseAutoConnect, true), tokenForDisonnectSource.Token);
								if (e.Device.State == DeviceState.Connected)
									break;
							}
							catch (Exception ce)
                            {
                            }

							if (App.IsInBackgrounded)
							{
								countbackground--;
								if (countbackground == 0)
								{
									ApplicationWasOnBackground = true;
									onCancel(false);
									break;
								}
							}

							if (tokenForDisonnectSource.IsCancellationRequested)
								break;
						}
                        
					}
				}
				catch (Exception ee)
				{
					// On cancellation the device is disconnected again and ConnectionLostGlobal
					// stays set, so later loss events are ignored.
					if (tokenForDisonnectSource.IsCancellationRequested)
					{
						await Adapter.DisconnectDeviceAsync(e.Device);
						ConnectionLostGlobal = true;
					}
				}
				// Short pause between passes of the outer retry loop.
				await Task.Delay(100);
			}
		}

		/// <summary>
		/// Restores the session after OnDeviceConnected; WaitUserAction blocks overlapping calls.
		/// bRestore becomes true once SetPauseTimer(false) returns without throwing. If it throws,
		/// the flags are cleared, and the trip timer and set distance are reset below. With the
		/// device connected, it restarts the main read loop in restore mode and reattaches the
		/// characteristic handler; if that start fails, it returns with IsRestoreconnection still
		/// set.
		/// </summary>
		public async Task Reconnect()
		{
			if (WaitUserAction)
				return;

			tokenconfirmUser = new System.Threading.CancellationTokenSource();

			WaitUserAction = true;
			bool bRestore = false;
			try
			{
				bRestore = true;
				SetPauseTimer(false);
			}
			catch (Exception e)
			{
				OnConnect = false;
				IsRestoreconnection = false;
				WaitUserAction = false;
				if (tokenconfirmUser.IsCancellationRequested)
					return;
			}

				// IsRestoring is read by the lamp and assist setters, which then skip saving
				// values while the bike's state is being restored.
				IsRestoring = bRestore;
				WaitUserAction = false;
				if (!bRestore)
				{
					ResetTimerTrip();
					IsSetDistance = false;
				}

				if (LastConnectedDevice.State == DeviceState.Connected)
				{
					if (!await RunMainThread(LastConnectedDevice, IsRestoring))
					{
						OnConnect = false;
						return;
					}

					if (BikeServices != null)
					{
						BikeServices.UpdateCharacteristic -= UpdateCharacteristic;
						BikeServices.UpdateCharacteristic += UpdateCharacteristic;

				}
			}

			IsRestoreconnection = false;
		}

		public string FirmwareVersion
		{
			get
			{
				return BikeServices.serviceBtoMModel.FWversion;
			}
		}

		/// <summary>
		/// Runs when the adapter reports a connection; OnConnect lets only one run at a time. After
		/// 2 s it stops the main read loop and polls while the device is still connecting. When
		/// connected, it marks the connection for restore, closes the lost-connection dialog, waits
		/// 1 s, wraps the device as the selected device, clears ConnectionLostGlobal and vibrates
		/// for 500 ms. A backgrounded Android app leaves IsRestoreconnection set for Resume to
		/// handle.
		/// </summary>
		async void OnDeviceConnected(object sender, DeviceEventArgs e)
		{
			if (OnConnect)
				return;

			OnConnect = true;

			await Task.Delay(2000);
			stopMainThread();

			LastConnectedDevice = e.Device;

			int count = 0;
			while(LastConnectedDevice.State==DeviceState.Connecting)
            {
				await Task.Delay(20);
				// count++ compares the old value, so the loop ends after at most 27 polls of 20
				// ms, about 0.54 s.
				if (count++ > 25)
					break;
			}

			if(LastConnectedDevice.State== DeviceState.Connected)
            {
				try
				{
					IsRestoreconnection = true;
					IsLostconnection = false;

					if (tokenconfirmLostUser != null)
						tokenconfirmLostUser.Cancel();

					await Task.Delay(1000);
					
					selecteddevice = new DeviceListItemViewModel(LastConnectedDevice);
					ConnectionLostGlobal = false;
					CrossVibrate.Current.Vibration(TimeSpan.FromMilliseconds(500));

					// Reconnect runs at once on iOS or when the app is in the foreground.
					if (Device.RuntimePlatform == Device.iOS || App.IsInBackgrounded==false)
					{
						await Reconnect();
					}

				}
				catch (Exception ex)
				{
				}
			}
			OnConnect = false;
		}

		/// <summary>
		/// When Bluetooth turns off or its state becomes unknown, hides the loading overlay, ends
		/// the session and leaves the page.
		/// </summary>
		async void OnStateChanged(object sender, BluetoothStateChangedArgs e)
		{
			if (e.NewState == BluetoothState.Off || e.NewState == BluetoothState.Unknown)
			{
				Dialogs.HideLoading();
				onCancel(true);
			}
		}
	}
}
