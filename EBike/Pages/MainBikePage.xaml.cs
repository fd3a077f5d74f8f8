/*
 * Code-behind for the main riding screen, which sends taps, swipes and press-and-hold gestures to
 * the MainBikeViewModel taken from the Mvvmicro container. Holding the up or down control starts
 * one background loop that steps the assist level again and again, with shorter waits the longer
 * it is held, and then commits the level once on release. Holding the assist-name label for about
 * 0.9 s opens an action sheet of driving modes, and a separate animated panel offers the same
 * modes by tap. Settings and map taps first await the page's OnSetting or OnMap and call the view
 * model only when that returns false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using EBike.Helpers;
using EBike.ViewModels;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EBike.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MainBikePage : BasePage
    {
        public int assistLevelLocal = 0;

        public int maxassistLevelLocal = 5;

        /// <summary>
        /// True while the up or down control is held; the press handlers set it and the release
        /// handlers clear it, and the ChangeValue loop keeps repeating only while it stays true.
        /// </summary>
        bool longPress = false;

        /// <summary>
        /// Guard that lets only one ChangeValue loop run at a time; set before the loop starts and
        /// cleared when it finishes.
        /// </summary>
        bool isPressed = false;
        /// <summary>
        /// Direction of the running loop, read on each pass, so a new press in the other direction
        /// while a loop runs reverses it instead of starting a second one.
        /// </summary>
        bool isPlus = false;

        /// <summary>
        /// Shared by PressedAssitName's timer callback, ReleasedAssitName and OnSpeedTimer: true
        /// from press until release, and the tick counter in Timer counts up only while it stays
        /// true.
        /// </summary>
        bool bPressedAssitName = false;
        int Timer = 0;
        /// <summary>
        /// False while the mode panel is collapsed and true while it is open; SelectMode_Clicked
        /// reads it to choose the animation targets and then flips it.
        /// </summary>
        bool isClose = false;

        public MainBikePage()
        {
            try
            {
                // The binding context is set before InitializeComponent so the XAML bindings
                // resolve against the view model from their first evaluation.
                BindingContext = Mvvmicro.Container.Default.Get<MainBikeViewModel>();
                InitializeComponent();

                NavigationPage.SetHasBackButton(this, false);

                if (EnableBackButtonOverride)
                    CustomBackButtonAction = () =>
                    {
                        var vm = BindingContext as MainBikeViewModel;
                        // Back cancels through the view model only while its main run has not
                        // finished or after the connection was lost; otherwise the override does
                        // nothing.
                        if (!vm.RunMainThreadisFinished || vm.ConnectionLostGlobal)
                        {
                            vm.onCancel(true);
                        }
                    };
                
                
            }
            catch (Exception)
            {

            }

        }


        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);

        }

        private bool OnTimer()
        {
            return true;
        }

        public async void OnTapSetting(object sender, EventArgs args)
        {
            var mbvm = BindingContext as MainBikeViewModel;
            // locktap lets the view model block this navigation; while it is set the tap is
            // ignored.
            if (!mbvm.locktap)
            {
                // OnSetting gets the first chance to handle the tap, and SettingsBike is the
                // fallback when it returns false.
                if (!await OnSetting())
                {
                    mbvm.SettingsBike(null);
                }
            }
        }
        /// <summary>
        /// Same handling as the tap overload, for a swipe gesture.
        /// </summary>
        async void OnTapSetting(object sender, SwipedEventArgs e)
        {
            var mbvm = BindingContext as MainBikeViewModel;
            if (!mbvm.locktap)
            {
                if (!await OnSetting())
                {
                    mbvm.SettingsBike(null);
                }
            }
        }

        public async void OnTapMap(object sender, EventArgs args)
        {
            var mbvm = BindingContext as MainBikeViewModel;
            if (!mbvm.locktap)
            {
                // Same pattern as settings: OnMap is tried first, and SettingsMap runs only when
                // it returns false.
                if (!await OnMap())
                {
                    mbvm.SettingsMap(null);
                }
            }
        }
        /// <summary>
        /// Swipe overload of the map handler, with the same lock check and fallback.
        /// </summary>
        public async void OnTapMap(object sender, SwipedEventArgs args)
        {
            var mbvm = BindingContext as MainBikeViewModel;
            if (!mbvm.locktap)
            {
                if (!await OnMap())
                {
                    mbvm.SettingsMap(null);
                }
            }
        }

        public void OnTapNight(object sender, EventArgs args)
        {
            var mbvm = BindingContext as MainBikeViewModel;
            // Toggles the view model's night-mode flag; the page itself does not restyle anything
            // here.
            mbvm.NigthMode = !mbvm.NigthMode;
        }
        private void PressedDown(object sender, EventArgs e)
        {
            var mvm = BindingContext as MainBikeViewModel;
            if (mvm != null)
            {
                // Dims the down control to half opacity while pressed; ReleasedDown restores it to
                // 1.
                mvm.DownTap = 0.5f;
                // Blocks the calling thread for about 10 ms before marking the press as held.
                Task.Delay(10).Wait();
                longPress = true;

                try
                {
                    // false means step the assist level down. If a loop is already running, this
                    // only changes its direction.
                    ChangeValue(false);
                }
                catch (Exception)
                {

                }
            }
        }
        private void ReleasedDown(object sender, EventArgs e)
        {
            // Clearing the flag makes the ChangeValue loop exit after its current wait, which then
            // commits the level.
            longPress = false;
            var mvm = BindingContext as MainBikeViewModel;
            if (mvm != null)
            {
                mvm.DownTap = 1f;
            }


        }



        private void PressedUp(object sender, EventArgs e)
        {
            var mvm = BindingContext as MainBikeViewModel;
            if (mvm != null)
            {
                // Same as PressedDown but for the up control, with UpTap as the opacity value.
                mvm.UpTap = 0.5f;
                Task.Delay(10).Wait();
                longPress = true;

                try
                {
                    ChangeValue(true);
                }
                catch (Exception)
                {

                }
            }
        }
        private void ReleasedUp(object sender, EventArgs e)
        {
            // Ends the hold for the up control, as ReleasedDown does for the down control.
            longPress = false;
            var mvm = BindingContext as MainBikeViewModel;
            if (mvm != null)
            {
                mvm.UpTap = 1f;
            }


        }

        /// <summary>
        /// Runs the repeat loop on a background task: each pass steps the level once, then waits
        /// 300 ms for the first 10 passes, 200 ms for the next 5, 100 ms for the next 5 and 50 ms
        /// after that. Holding for about 3 s therefore gives roughly 10 steps, not counting the
        /// time the level calls take. After release, SetAssistLevel runs once to commit the final
        /// value.
        /// </summary>
        private async void ChangeValue(bool Plus)
        {
            isPlus = Plus;
            // A second press while a loop runs returns here, after updating isPlus, so only one
            // loop is ever driving the level.
            if (isPressed)
            {
                return;
            }

            isPressed = true;
            await Task.Run(async () =>
                  {
                      var mvm = BindingContext as MainBikeViewModel;
                      if (mvm != null)
                      {
                          int i = 0;
                          do
                          {
                              if (isPlus)
                              {
                                  await mvm.AssistLevelUp();
                              }
                              else
                              {
                                  await mvm.AssistLevelDown();
                              }
                              // In any mode other than Speed, Eco, Torque or Distance a press
                              // gives exactly one step, with no repeat and no wait, before the
                              // level is committed.
                              if (mvm.LBikeModeType != (int)BikeModeType.Speed && mvm.LBikeModeType != (int)BikeModeType.Eco && mvm.LBikeModeType != (int)BikeModeType.Torque
                              && mvm.LBikeModeType != (int)BikeModeType.Distance)
                              {
                                  break;
                              }

                              // The post-increment compares the old count, so passes with i from 0
                              // to 9 take the 300 ms branch, and the later thresholds are checked
                              // against the already incremented value.
                              if (i++ < 10)
                              {
                                  await Task.Delay(300);
                              }
                              else if (i <= 15)
                              {
                                  await Task.Delay(200);
                              }
                              else if (i <= 20)
                              {
                                  await Task.Delay(100);
                              }
                              else if (i <= 25)
                              {
                                  await Task.Delay(50);
                              }
                              else
                              {
                                  await Task.Delay(50);
                              }


                          } while (longPress);

                          await mvm.SetAssistLevel();
                      }
                      // Cleared inside the task after SetAssistLevel, so a new press can start a
                      // loop only after the previous one has committed.
                      isPressed = false;
                  });

        }

        /// <summary>
        /// Long-press detector: a 0.1 s timer counts ticks while the label is held. On the ninth
        /// tick, about 0.9 s, it opens the mode sheet and stops. Releasing earlier makes the next
        /// tick return false, which stops the timer without showing anything.
        /// </summary>
        private void PressedAssitName(object sender, EventArgs e)
        {


            // Ignores repeated press events while a hold is already being timed, so only one timer
            // runs.
            if (!bPressedAssitName)
            {
                bPressedAssitName = true;
                Timer = 0;
                Device.StartTimer(TimeSpan.FromSeconds(0.1), () =>
                {
                    bool bretTimer = false;
                    var vm = BindingContext as MainBikeViewModel;
                    if (bPressedAssitName)
                    {

                        // Timer starts at 0, so ticks 1 to 8 see 0 to 7 and keep the timer alive,
                        // and the ninth tick sees 8 and fires.
                        if (Timer++ == 8)
                        {
                            Task.Run(async () =>
                            {
                                List<string> option = new List<string>();
                                // The sheet lists Normal, plus Torque when IsTorgue is set, for
                                // one mode family, Speed and Eco for the other, and Set distance
                                // on top of either when ShowSetDistance is set.
                                if (!vm.IsSpeedOrEco)
                                {
                                    option.Add(EBike.Resources.AssistName_Normal);
                                    if (vm.IsTorgue)
                                    {
                                        option.Add(EBike.Resources.AssistName_Torque);
                                    }
                                }
                                else
                                {
                                    option.Add(EBike.Resources.AssistName_Speed);
                                    option.Add(EBike.Resources.AssistName_ECO);
                                }

                                if (vm.ShowSetDistance)
                                {
                                    option.Add(EBike.Resources.AssistName_Setdistance);
                                }


                                // DisplayActionSheet is called on the main thread because the list
                                // is built inside Task.Run.
                                Device.BeginInvokeOnMainThread((async () =>
                                {
                                    string action = await DisplayActionSheet(EBike.Resources.SelectDrivingMode, "Cancel", null, option.ToArray());

                                    if (action != null)
                                    {
                                        // The choice is matched by its localized label. iBikeMode
                                        // changes only when the label belongs to the current
                                        // family, but GlobalAssitName takes the chosen label in
                                        // each branch, and any answer that matches no label
                                        // changes nothing.
                                        if (action.Equals(EBike.Resources.AssistName_Normal))
                                        {
                                            if (!vm.IsSpeedOrEco) //normal
                                            {
                                                vm.iBikeMode = (int)BikeMode.Normal;
                                            }
                                            vm.GlobalAssitName = EBike.Resources.AssistName_Normal;
                                        }
                                        if (action.Equals(EBike.Resources.AssistName_Torque))
                                        {
                                            if (!vm.IsSpeedOrEco) //torque
                                            {
                                                vm.iBikeMode = (int)BikeMode.Torque;
                                            }
                                            vm.GlobalAssitName = EBike.Resources.AssistName_Torque;
                                        }
                                        if (action.Equals(EBike.Resources.AssistName_Speed))
                                        {
                                            if (vm.IsSpeedOrEco) //speed
                                            {
                                                vm.iBikeMode = (int)BikeMode.Speed;
                                            }
                                            vm.GlobalAssitName = EBike.Resources.AssistName_Speed;
                                        }
                                        if (action.Equals(EBike.Resources.AssistName_ECO))
                                        {
                                            if (vm.IsSpeedOrEco) //Eco
                                            {
                                                vm.iBikeMode = (int)BikeMode.Eco;
                                            }
                                            vm.GlobalAssitName = EBike.Resources.AssistName_ECO;
                                        }
                                        if (action.Equals(EBike.Resources.AssistName_Setdistance))
                                        {
                                            if (!vm.IsSpeedOrEco) //distance
                                            {
                                                vm.iBikeMode = (int)BikeMode.Distance;
                                            }
                                            else
                                            {
                                                vm.iBikeMode = (int)BikeMode.Distance;
                                            }
                                            vm.GlobalAssitName = EBike.Resources.AssistName_Setdistance;
                                        }
                                    }

                                }));
                            });
                            bretTimer = false;
                        }
                        else
                        {
                            bretTimer = true;
                        }

                    }
                    return bretTimer;
                });
            }


        }


        private void ReleasedAssitName(object sender, EventArgs e)
        {
            // Ending the hold makes the next timer tick return false. After the sheet has opened,
            // this only readies the flag for the next press.
            bPressedAssitName = false;

        }
        /// <summary>
        /// Timer-style callback that returns true to keep ticking and false to stop. With the flag
        /// held it counts up and, when the counter reaches 25, shows a Speed/Eco sheet and stops.
        /// It returns false at once when the label is not held.
        /// </summary>
        private async Task<bool> OnSpeedTimer()
        {
            if (bPressedAssitName)
            {
                if (Timer++ == 25)
                {
                    List<string> option = new List<string>();

                    option.Add(EBike.Resources.AssistName_Speed);
                    option.Add(EBike.Resources.AssistName_ECO);
                    var svm = BindingContext as SettingsViewModel;
                    // Set distance is offered when no SettingsViewModel is bound, or when
                    // RemainingBatteryCapacity is neither 65535 nor 0 and that view model's
                    // ShowSetDistance is true.
                    if (svm == null || (svm.RemainingBatteryCapacity != 65535 && svm.RemainingBatteryCapacity != 0))
                    {
                        if (svm != null)
                        {
                            if (svm.ShowSetDistance)
                            {
                                option.Add(EBike.Resources.AssistName_Setdistance);
                            }
                        }
                        else
                        {
                            option.Add(EBike.Resources.AssistName_Setdistance);
                        }
                    }
                    string action = await DisplayActionSheet(EBike.Resources.SelectDrivingMode, "Cancel", null, option.ToArray());

                    // The choice is applied only when a SettingsViewModel is bound, so with any
                    // other binding context the sheet has no effect.
                    if (svm != null && action != null)
                    {
                        if (action == EBike.Resources.AssistName_Speed)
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
                    return false;
                }

                return true;
            }
            return false;
        }

        private void Back_Tapped(object sender, EventArgs e)
        {
            // Runs the same back action as the hardware back button override.
            CustomBackButtonAction();
        }

        /// <summary>
        /// Toggles the mode panel: the button spins and shrinks while the grid scales to full size
        /// at its place (opening) or to zero while moving 150 units up and left (closing). The icon
        /// and the label's visibility are swapped before the button grows back.
        /// </summary>
        private async void SelectMode_Clicked(object sender, EventArgs e)
        {
            // Rotation is reset to 0 first so the 180-degree RotateTo plays a half-turn each time.
            SelectMode.Rotation = 0;

            await Task.WhenAll(
                SelectMode.RotateTo(180.0, 250, Easing.SinInOut),
                SelectMode.ScaleTo(0, 250, Easing.SinInOut),
                ModeGrid.ScaleXTo(isClose ? 0 : 1, isClose ? 150u : 250, null),
                ModeGrid.ScaleYTo(isClose ? 0 : 1, isClose ? 150u : 250, null),
                ModeGrid.TranslateTo(isClose ? -150 : 0, isClose ? -150 : 0, 250, null)
                );
            if (!isClose)
            {
                SelectMode.Text = "\uf00d";
                // The assist-name label is hidden while the panel is open and shown again once it
                // is collapsed.
                lbGlobalAssitName.IsVisible = false;

            }
            else
            {
                SelectMode.Text = "\uf828";
                lbGlobalAssitName.IsVisible = true;

            }
            // Flipped only after the animations finish, so the targets above always come from the
            // state before this click.
            isClose = !isClose;
            await Task.WhenAll(
               SelectMode.RotateTo(180.0, 250, Easing.SinInOut),
               SelectMode.ScaleTo(1, 250, Easing.SinInOut)
               );


        }

        /// <summary>
        /// Each mode tap handler sets iBikeMode only when the mode belongs to the current family,
        /// always updates the shown label, and then calls the toggle with null arguments to
        /// collapse the panel.
        /// </summary>
        private void Normal_Tapped(object sender, EventArgs e)
        {
            var vm = BindingContext as MainBikeViewModel;
            if (!vm.IsSpeedOrEco) //normal
            {
                vm.iBikeMode = (int)BikeMode.Normal;
            }
            vm.GlobalAssitName = EBike.Resources.AssistName_Normal;
            SelectMode_Clicked(null, null);
        }
        private void Speed_Tapped(object sender, EventArgs e)
        {
            var vm = BindingContext as MainBikeViewModel;
            if (vm.IsSpeedOrEco) //speed
            {
                vm.iBikeMode = (int)BikeMode.Speed;
            }
            vm.GlobalAssitName = EBike.Resources.AssistName_Speed;
            SelectMode_Clicked(null, null);
        }
        private void Eco_Tapped(object sender, EventArgs e)
        {
            var vm = BindingContext as MainBikeViewModel;
            if (vm.IsSpeedOrEco) //Eco
            {
                vm.iBikeMode = (int)BikeMode.Eco;
            }

            vm.GlobalAssitName = EBike.Resources.AssistName_ECO;
            SelectMode_Clicked(null, null);

        }
        private void Torque_Tapped(object sender, EventArgs e)
        {
            var vm = BindingContext as MainBikeViewModel;
            if (!vm.IsSpeedOrEco) //torque
            {
                vm.iBikeMode = (int)BikeMode.Torque;
            }
            vm.GlobalAssitName = EBike.Resources.AssistName_Torque;
            SelectMode_Clicked(null, null);
        }
        /// <summary>
        /// Unlike the other mode handlers, this one sets the Distance mode in either family.
        /// </summary>
        private void SetDistance_Tapped(object sender, EventArgs e)
        {
            var vm = BindingContext as MainBikeViewModel;
            if (!vm.IsSpeedOrEco) //distance
            {
                vm.iBikeMode = (int)BikeMode.Distance;
            }
            else
            {
                vm.iBikeMode = (int)BikeMode.Distance;
            }
            vm.GlobalAssitName = EBike.Resources.AssistName_Setdistance;
            SelectMode_Clicked(null, null);
        }


        private void Menu_Tapped(object sender, EventArgs e)
        {
            // Shows or hides the menu overlay. Each menu item handler below hides it again after
            // acting.
            Menu_Grid.IsVisible = !Menu_Grid.IsVisible;
        }

        private async void License_Tapped(object sender, EventArgs e)
        {
            var vm = BindingContext as MainBikeViewModel;
            if (vm != null)
            {
                vm.LicenseShow();
            }
            Menu_Grid.IsVisible = false;
        }

        private async void Setting_Tapped(object sender, EventArgs e)
        {
            // Same fallback as OnTapSetting, but it calls SettingsShow and skips the locktap
            // check.
            if (!await OnSetting())
            {
                var mbvm = BindingContext as MainBikeViewModel;
                if (mbvm != null)
                {
                    mbvm.SettingsShow();
                }
            }
            Menu_Grid.IsVisible = false;
        }

        private async void About_Tapped(object sender, EventArgs e)
        {
            var vm = BindingContext as MainBikeViewModel;
            if (vm != null)
            {
                vm.AboutShow();
            }
            Menu_Grid.IsVisible = false;
        }

        /// <summary>
        /// Night and Day both call OnNightTap, so the view model decides which way the mode
        /// switches.
        /// </summary>
        private void Night_Tapped(object sender, EventArgs e)
        {
            var vm = BindingContext as MainBikeViewModel;
            if (vm != null)
            {
                vm.OnNightTap();
            }
            Menu_Grid.IsVisible = false;
        }

        /// <summary>
        /// Same call as Night_Tapped, kept as a separate handler for the day menu entry.
        /// </summary>
        private void Day_Tapped(object sender, EventArgs e)
        {
            var vm = BindingContext as MainBikeViewModel;
            if (vm != null)
            {
                vm.OnNightTap();
            }
            Menu_Grid.IsVisible = false;
        }
    }
}
