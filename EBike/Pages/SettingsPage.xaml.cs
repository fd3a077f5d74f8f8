/*
 * Backs the settings screen: a four-tab carousel (application, bike, a third tab built by
 * LoadDataTemplate, and debug) with a sliding tab indicator and label styles that follow the
 * selected position, plus handlers that write user choices into the shared SettingsViewModel.
 * Taps, action sheets, sliders and hold-to-repeat plus and minus buttons all read the view model
 * from BindingContext and change its properties or call its commands. The plus and minus handlers
 * share three flags so that only one repeat loop runs at a time, and releasing the button ends
 * that loop.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using EBike.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Mvvmicro;
using EBike.Controls;
using EBike.Helpers;
using EBike.Singletons;

namespace EBike.Pages
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class SettingsPage : BasePage
	{
		/// <summary>
		/// Stays true while a plus or minus button is held; the repeat loop in ChangeValue keeps
		/// running until a release handler clears it.
		/// </summary>
		bool longPress = false;
		/// <summary>
		/// Set while a repeat loop is running, so a second press only changes the direction and
		/// does not start a second loop.
		/// </summary>
		bool isPressed = false;
		/// <summary>
		/// Direction for the running loop, read again on every step, so pressing the other button
		/// mid-loop reverses it.
		/// </summary>
		bool isPlus = false;

		public SettingsPage()
		{

			try
			{
				// The view model is resolved before InitializeComponent so that bindings created
				// from the XAML see it at once.
				BindingContext = Container.Default.Get<SettingsViewModel>();
				InitializeComponent();
				// Lists every setting except the last three entries of Settings.AllSettings().
				List.ItemsSource = Settings.AllSettings().Take(Settings.AllSettings().Count - 3).ToList();
				myCarousel.ItemsSource = new CarouselPageTemplateList {
					new DataTemplate(() => new ApplicationTabTemplate { root = this, parentValues = new object[] { this } }.LoadDataTemplate()),
					new DataTemplate(() => Resources["BikeTab"]), new DataTemplate(LoadDataTemplate), new DataTemplate(() => Resources["DebugTab"]) };
				NavigationPage.SetHasBackButton(this,false);
				myCarousel.Position = 0;
				// The handler is attached after Position is set to 0, so that initial assignment
				// is not routed through PositionSelected.
				myCarousel.PositionSelected += PositionSelected;
				// Full opacity matches the starting position 0; PositionSelected dims bvApp to 0.5
				// on every other tab.
				bvApp.Opacity = 1.0;
			}
			catch (Exception ex) {
				DeviceLog.Error(ex.ToString());
			}

		}
		protected override void OnAppearing()
		{
			base.OnAppearing();
			// Position 0, and any other value not listed such as 3, moves the indicator under the
			// first of the three labels.
			switch (myCarousel.Position)
			{
				default:						
					var tasks = Task.WhenAll(TabIndicator.TranslateTo(Width * 1 / 6 - 20, 0, 1000, Xamarin.Forms.Easing.BounceOut));
					break;
				case 1:
					tasks = Task.WhenAll(TabIndicator.TranslateTo(Width * 1 / 2 - 20, 0, 500, Xamarin.Forms.Easing.BounceOut));
					break;
				case 2:	
					tasks = Task.WhenAll(TabIndicator.TranslateTo(Width * 5 / 6 - 20, 0, 500, Xamarin.Forms.Easing.BounceOut));
					break;
				}
			}


		public async void PositionSelected(object sender, EventArgs e)
		{
			// The debug tab is reachable only when ShowDebug is set; otherwise a swipe to position
			// 3 is pushed back to the service tab at 2.
			if ((this.BindingContext as SettingsViewModel).ShowDebug == false && myCarousel.Position == 3)
			{
				myCarousel.Position = 2;       
			}
			// The indicator's x offset is Width*(2p+1)/6 - 20, the centre of the p-th third minus
			// 20. For example, with Width 360 and p = 1 it is 360*3/6 - 20 = 160. The label styles
			// change only after this animation finishes.
			await Task.WhenAll(TabIndicator.TranslateTo(Width * (myCarousel.Position * 2 + 1) / 6 - 20, 0, 500, Xamarin.Forms.Easing.BounceOut));
			// Opacity is reset first because only case 3 dims the labels, and leaving the debug
			// tab must bring them back.
			lApp.Opacity = lBike.Opacity = lService.Opacity = 1.0;
			switch (myCarousel.Position)
			{
				case 0:
					bvApp.Opacity = 1.0;
					lApp.SetDynamicResource(StyleProperty, "LabelStyleActiveSetting");
					lBike.SetDynamicResource(StyleProperty, "LabelStyleUnActiveSetting");
					lService.SetDynamicResource(StyleProperty, "LabelStyleUnActiveSetting");
					break;
				case 1:
					bvApp.Opacity = 0.5;
					lBike.SetDynamicResource(StyleProperty, "LabelStyleActiveSetting");
					lApp.SetDynamicResource(StyleProperty, "LabelStyleUnActiveSetting");
					lService.SetDynamicResource(StyleProperty, "LabelStyleUnActiveSetting");
					break;
				case 2:
					bvApp.Opacity = 0.5;
					lService.SetDynamicResource(StyleProperty, "LabelStyleActiveSetting");
					lBike.SetDynamicResource(StyleProperty, "LabelStyleUnActiveSetting");
					lApp.SetDynamicResource(StyleProperty, "LabelStyleUnActiveSetting");
					break;
				case 3:
					bvApp.Opacity = 0.5;
					lApp.Opacity = 0.5;
					lBike.Opacity = 0.5;
					lService.Opacity = 0.5;
					break;
			}
		}
		private async void OnAppliaction(object sender, EventArgs e)
		{
			myCarousel.Position = 0;
			await Task.WhenAll(TabIndicator.TranslateTo(Width * 1 / 6 - 20, 0, 500, Xamarin.Forms.Easing.BounceOut));
		}
		public async void OnService(object sender, EventArgs e)
		{
			myCarousel.Position = 2;
			await Task.WhenAll(TabIndicator.TranslateTo(Width * 5 / 6 - 20, 0, 500, Xamarin.Forms.Easing.BounceOut));
		}
		public async void OnBike(object sender, EventArgs e)
		{
			myCarousel.Position = 1;
			await Task.WhenAll(TabIndicator.TranslateTo(Width * 1 / 2 - 20, 0, 500, Xamarin.Forms.Easing.BounceOut));
		}
		public void OnDebug(object sender, EventArgs e)
		{
			myCarousel.Position = 3;
		}
		public void SwitchMode_ValueChanged(object sender, ToggledEventArgs args)
		{
		}
		public void Picker_SelectedIndexChanged(object sender, EventArgs e)
		{
		}
		public void Picker2_SelectedIndexChanged(object sender, EventArgs e)
		{
		}

		public void SwitchUnit_ValueChanged(object sender, ToggledEventArgs args)
		{
			(this.BindingContext as SettingsViewModel).Changeunit();
		}
		/// <summary>
		/// The cast truncates, so a slider value of 49.9 becomes 49, unlike the wheel sliders
		/// below, which round.
		/// </summary>
		void Brightness_ValueChanged(object sender, EventArgs e)
		{
			var item = sender as Slider;
			(this.BindingContext as SettingsViewModel).ProgressBrightness = (int)item.Value;
		}

		void Wheel_ValueChanged(object sender, EventArgs e)
		{
			var item = sender as Slider;
			var svm = (this.BindingContext as SettingsViewModel);
			// Rounds half to even (26.5 gives 26, 27.5 gives 28) and writes only when the whole
			// number changes, so sliding within one step sets nothing.
			if (svm.ProgressWheelSize != (int)Math.Round(item.Value, MidpointRounding.ToEven))
			{
				svm.ProgressWheelSize = (int)Math.Round(item.Value, MidpointRounding.ToEven);
			}
		}
		void WheelInch_ValueChanged(object sender, EventArgs e)
		{
			var item = sender as Slider;
			var svm = (this.BindingContext as SettingsViewModel);
			if (svm.ProgressWheelSizeInch != (int)Math.Round(item.Value, MidpointRounding.ToEven))
			{
				svm.ProgressWheelSizeInch = (int)Math.Round(item.Value, MidpointRounding.ToEven);
			}
		}
		/// <summary>
		/// Tap and swipe versions share one body. The locktap flag blocks any repeat while it is
		/// set, and SettingsBike(null) runs only when the parameterless OnBike() returns false.
		/// </summary>
		public async void OnTapBike(object sender, EventArgs args)
		{

			SettingsViewModel vm = this.BindingContext as SettingsViewModel;
			if (vm.locktap == false)
			{
				vm.locktap = true;
				if (OnBike()==false)
				{
				vm.SettingsBike(null);
				}
				await Task.Delay(200);
			}
		}


		/// <summary>
		/// Same gate as OnTapBike, but the check awaits OnMap() and falls back to
		/// SettingsMap(null).
		/// </summary>
		public async void OnTapMap(object sender, EventArgs args)
		{
			SettingsViewModel vm = this.BindingContext as SettingsViewModel;
			if (vm.locktap == false)
			{
				vm.locktap = true;
				if (await OnMap()==false)
				{ 
				vm.SettingsMap(null);
				}
			} 
		}
		public async void OnTapBike(object sender, SwipedEventArgs args)
		{

			SettingsViewModel vm = this.BindingContext as SettingsViewModel;
			if (vm.locktap == false)
			{
				vm.locktap = true;
				if (OnBike() == false)
				{
					vm.SettingsBike(null);
				}
				await Task.Delay(200);
			}
		}
		public async void OnTapMap(object sender, SwipedEventArgs args)
		{
			SettingsViewModel vm = this.BindingContext as SettingsViewModel;
			if (vm.locktap == false)
			{
				vm.locktap = true;
				if (await OnMap() == false)
				{
					vm.SettingsMap(null);
				}
			}
		}
		public void PressedMinus(object sender, EventArgs args)
		{
			// The flag is set before ChangeValue starts so that its loop condition already holds
			// on the first check.
			longPress = true;
			ChangeValue(false);
		} 
		public void ReleasedMinus(object sender, EventArgs args) 
		{
			longPress = false;

		} 
		/// <summary>
		/// Runs the loop on a worker task and applies at least one step for each press. The wait
		/// between steps gets shorter the longer the button is held: 300 ms for the first 10 steps,
		/// 200 ms for steps 11 to 15, 100 ms for 16 to 20, 50 ms for 21 to 25, then 25 ms. Once the
		/// button is released, SetWheelSize is awaited and isPressed is cleared so the next press
		/// can start a new loop.
		/// </summary>
		private async void ChangeValue(bool Plus) 
		{
			isPlus = Plus;
			if (isPressed == true)
			{
				return;
			}
			isPressed = true;

			await Task.Run(async () =>{
				var svm = (this.BindingContext as SettingsViewModel);
				if (svm != null)
				{
					var i = 0;
					do
					{
						if (isPlus == true)
						{
							svm.CommandPlus();
						}
						else
						{
							svm.CommandMinus();

						}
						// The post-increment compares the old count, so exactly ten 300 ms waits
						// happen before the later cases, which test the new count.
						if (i++ < 10)
							await Task.Delay(300);
						else if (i <= 15)
							await Task.Delay(200);
						else if (i <= 20)
							await Task.Delay(100);
						else if (i <= 25)
							await Task.Delay(50);
						else
							await Task.Delay(25);

					} while (longPress == true);

				await svm.SetWheelSize();
				}
			isPressed = false;
			});

		}


		public void PressedPlus(object sender, EventArgs args) 
		{
			longPress = true; 
			ChangeValue(true);
		} 
		public void ReleasedPlus(object sender, EventArgs args) 
		{
			longPress = false;
		}
		public void OnTapNight(object sender, EventArgs args)
		{
			SettingsViewModel setting = this.BindingContext as SettingsViewModel;
			setting.NigthMode = !setting.NigthMode;
		}
		public async void SetWheelSize(object sender, EventArgs args)
		{
			await (this.BindingContext as SettingsViewModel).SetWheelSize();
		}
		void Name_Completed(object sender, EventArgs e)
		{
			// when input key is press.
			var entry = sender as Entry;
			(this.BindingContext as SettingsViewModel).Name = entry.Text;
		}
		async void TapLabelESPicker_Tapped(object sender, EventArgs e)
		{
			var option = new List<string>();
			var svm = (this.BindingContext as SettingsViewModel);
			option.Add(EBike.Resources.AssistName_Speed);
			option.Add(EBike.Resources.AssistName_ECO);
			// if device support setdistance than add to selection
			if ((svm.RemainingBatteryCapacity != 65535) && (svm.RemainingBatteryCapacity != 0))
			{
				if (svm != null)
				{
					if (svm.ShowSetDistance == true)
					{
						option.Add(EBike.Resources.AssistName_Setdistance);
					}
				}
				else {
					option.Add(EBike.Resources.AssistName_Setdistance);
				}
			}
			string action = await DisplayActionSheet(EBike.Resources.SelectDrivingMode, "Cancel", null, option.ToArray());
			// The cancel button's text matches none of the options, so cancelling, like dismissing
			// the sheet, leaves iBikeMode unchanged.
			if (action != null)
			{
				if (action.Equals(EBike.Resources.AssistName_Speed))
				{
					svm.iBikeMode = (int)BikeMode.Speed;
				}
				if (action.Equals(EBike.Resources.AssistName_ECO))
				{
					svm.iBikeMode = (int)BikeMode.Eco;
				}
				if (action.Equals(EBike.Resources.AssistName_Setdistance))
				{
					svm.iBikeMode = (int)BikeMode.Distance;
				}
			}
		}
		/// <summary>
		/// Builds the second mode list, which is written to iiBikeMode rather than iBikeMode.
		/// Torque is listed only when IsTorgue is true, and set distance depends only on the
		/// battery capacity check, without ShowSetDistance.
		/// </summary>
		async void TapLabelTPicker_Tapped(object sender, EventArgs e)
		{
			var option = new List<string>();
			var svm = (this.BindingContext as SettingsViewModel);
			option.Add(EBike.Resources.AssistName_Normal);
			if (svm.IsTorgue == true)
			{
				option.Add(EBike.Resources.AssistName_Torque);
			}

			if ((svm.RemainingBatteryCapacity != 65535) && (svm.RemainingBatteryCapacity != 0))
			{
						option.Add(EBike.Resources.AssistName_Setdistance);
			}

			string action = await DisplayActionSheet(EBike.Resources.SelectDrivingMode, EBike.Resources.Button_cancel, null, option.ToArray());
			if (action != null)
			{
				if (action.Equals(EBike.Resources.AssistName_Normal))
				{
					svm.iiBikeMode = (int)BikeMode.Normal;
				}
				if (action.Equals(EBike.Resources.AssistName_Torque))
				{
					svm.iiBikeMode = (int)BikeMode.Torque;
				}
				if (action.Equals(EBike.Resources.AssistName_Setdistance))
				{
					svm.iiBikeMode = (int)BikeMode.Distance;
				}
			}
		}
		private void pickerES_SelectedIndexChanged(object sender, EventArgs e)
		{
		}
		private void pickerT_SelectedIndexChanged(object sender, EventArgs e)
		{
		}
		private async void ErrorLog_Tapped(object sender, EventArgs e)
		{
			(this.BindingContext as SettingsViewModel).IsFull = false;
			await Navigation.PushAsync(new HistoryPage());
		}
		private async void TapLabelresettrip_Tapped(object sender, EventArgs e)
		{
			var option = new List<string>();
			var svm = (this.BindingContext as SettingsViewModel);
			option.Add(EBike.Resources.ResetTrip_item1);
			option.Add(EBike.Resources.ResetTrip_item2);
			option.Add(EBike.Resources.ResetTrip_item3);
			option.Add(EBike.Resources.ResetTrip_item4);
			option.Add(EBike.Resources.ResetTrip_item5);
			option.Add(EBike.Resources.ResetTrip_item6);
			option.Add(EBike.Resources.ResetTrip_item7);
			// Each of the seven entries maps to a fixed ResetTime: -1, 5, 30, 60, 120, 240, and
			// 60*24*30 = 43200 for the last one.
			string action = await DisplayActionSheet(EBike.Resources.ResetTrip_title, "Cancel", null, option.ToArray());
			if (action != null)
			{
				if (action.Equals(EBike.Resources.ResetTrip_item1))
				{
					svm.ResetTime = -1;
				}
				if (action.Equals(EBike.Resources.ResetTrip_item2))
				{
					svm.ResetTime = 5;
				}
				if (action.Equals(EBike.Resources.ResetTrip_item3))
				{
					svm.ResetTime = 30;
				}
				if (action.Equals(EBike.Resources.ResetTrip_item4))
				{
					svm.ResetTime = 60;
				}
				if (action.Equals(EBike.Resources.ResetTrip_item5))
				{
					svm.ResetTime = 120;
				}
				if (action.Equals(EBike.Resources.ResetTrip_item6))
				{
					svm.ResetTime = 240;
				}
				if (action.Equals(EBike.Resources.ResetTrip_item7))
				{
					svm.ResetTime = 60 * 24 * 30;
				}

			}
		}
		/// <summary>
		/// Flips the view model's setUnits flag; the switch handler SwitchUnit_ValueChanged calls
		/// Changeunit instead.
		/// </summary>
		private void TapGestureRecognizer_Tapped_Unit(object sender, EventArgs e)
		{
			var svm = (this.BindingContext as SettingsViewModel);
			if (svm != null)
			{
				svm.setUnits = !svm.setUnits;
			}

		}
		/// <summary>
		/// Flips setNigthMode, a separate property from the NigthMode that OnTapNight toggles.
		/// </summary>
		private void TapGestureRecognizer_Tapped_Nigth(object sender, EventArgs e)
		{
			var svm = (this.BindingContext as SettingsViewModel);
			if (svm != null)
			{
				svm.setNigthMode = !svm.setNigthMode;
			}
		}
		private async void Back_Tapped(object sender, EventArgs e)
		{
			var vm = (this.BindingContext as SettingsViewModel);
			if (vm != null)
			{
				await vm.BackButtonPressed();
			}
		}
		private void Menu_Tapped(object sender, EventArgs e)
		{
			// The menu grid opens and closes on each tap; the license and about handlers close it
			// after their action.
			Menu_Grid.IsVisible = !Menu_Grid.IsVisible;
		}
		private async void License_Tapped(object sender, EventArgs e)
		{
			var svm = (this.BindingContext as SettingsViewModel);
			if (svm != null)
			{
				svm.LicenseShow();

			}
			Menu_Grid.IsVisible = false;
		}
		private async void About_Tapped(object sender, EventArgs e)
		{
			var svm = (this.BindingContext as SettingsViewModel);
			if (svm != null)
			{
				svm.AboutShow();

			}
			Menu_Grid.IsVisible = false;
		}
	}	
}
