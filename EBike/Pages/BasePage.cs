/*
 * BasePage is a shared ContentPage base that ties each page's lifecycle to its BaseViewModel. On
 * appearing it gives the view model the page's Navigation, resumes it, and then either keeps or
 * clears the toolbar items. On disappearing it suspends the view model. Back presses are ignored
 * while BaseViewModel.LockOperation is set, and three helpers trim the navigation stack back to a
 * bike, map or settings page. FontCalc measures how tall a label's text is at a given font size
 * and width.
 */
using EBike.ViewModels;
using System;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace EBike.Pages
{
    public class BasePage : ContentPage
    {
        public Action CustomBackButtonAction { get; set; }

        /// <summary>
        /// Backing store for EnableBackButtonOverride; it defaults to false and binds one-way.
        /// </summary>
        public static readonly BindableProperty EnableBackButtonOverrideProperty = BindableProperty.Create(
            propertyName: "EnableBackButtonOverride",
            returnType: typeof(bool),
            declaringType: typeof(BasePage),
            defaultValue: false,
            defaultBindingMode: BindingMode.OneWay);

        public bool EnableBackButtonOverride
        {
            get { return (bool)GetValue(EnableBackButtonOverrideProperty); }
            set { SetValue(EnableBackButtonOverrideProperty, value); }
        }

        /// <summary>
        /// On Android, this waits one second off the main thread, snapshots the toolbar items, then
        /// clears and re-adds those same items on the main thread. Other platforms simply get an
        /// empty toolbar.
        /// </summary>
        private void FixToolBarItemsNotAppearingOnAndroid()
        {
            if (Device.RuntimePlatform == Device.Android)
            {
                Task.Run(async () =>
                {
                    await Task.Delay(1000);
                    // The snapshot is taken before Clear, so the re-add loop still has the items
                    // once the collection is empty.
                    var items = ToolbarItems.ToList();
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        ToolbarItems.Clear();
                        foreach (ToolbarItem item in items)
                            ToolbarItems.Add(item);
                    });
                });
            }
            else
            {
                ToolbarItems.Clear();
            }
        }

        protected override void OnAppearing()
        {
            try
            {
                base.OnAppearing();

                // SetNavigator runs before Resume, so the view model already holds this page's
                // Navigation when it resumes.
                BaseViewModel vm = BindingContext as BaseViewModel;
                int NavigationCount = Navigation.NavigationStack.Count;
                vm?.SetNavigator(Navigation);

                if (vm != null)
                    vm.Resume();

                // GetType is compared exactly, so subclasses of these two view models do not
                // match. Every other view model, including null, gets a cleared toolbar.
                if (vm?.GetType() == typeof(ListOfDevicesViewModel) || vm?.GetType() == typeof(SettingsViewModel))
                {
                    FixToolBarItemsNotAppearingOnAndroid();
                }
                else
                {
                    ToolbarItems.Clear();
                }
            }
            catch (Exception ex)
            {
                Controls.DeviceLog.Error(ex.ToString());
            }
        }

        protected override void OnDisappearing()
        {
            try
            {
                // Suspend pairs with the Resume call in OnAppearing.
                base.OnDisappearing();

                (BindingContext as BaseViewModel)?.Suspend();
            }
            catch (Exception ex)
            {
            }
        }

        public BasePage()
        {
            try
            {
                // On iOS, the colour change is queued to the main thread, so it runs after the
                // constructor has returned.
                NavigationPage.SetHasBackButton(this, false);
                if (Device.RuntimePlatform == Device.iOS)
                {
                    NavigationPage.SetBackButtonTitle(this, "");
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        Application.Current.MainPage.SetValue(NavigationPage.BarBackgroundColorProperty, Color.FromRgb(29, 29, 27));
                        Application.Current.MainPage.SetValue(NavigationPage.BarTextColorProperty, Color.FromRgb(166, 167, 167));
                    });
                }

            }
            catch (Exception ex)
            {
            }

        }

        /// <summary>
        /// The button shrinks to 0.8 scale over 50 ms, holds for 50 ms, then returns to 1 over 50
        /// ms, about 150 ms in all. It always ends at scale 1, whatever its starting scale.
        /// </summary>
        public async Task ButtonAnimation(Button bt)
        {
            double currentScale = 1;
            await bt.ScaleTo(currentScale - .20f, 50, Easing.Linear);
            await Task.Delay(50);
            await bt.ScaleTo(currentScale, 50, Easing.Linear);
        }

        public void OnBack(object sender, EventArgs args)
        {
            try
            {
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Returning true consumes the press, so back navigation is blocked only while the page has
        /// a BaseViewModel and the static LockOperation flag is set.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            if (BindingContext is BaseViewModel vm)
            {
                if (BaseViewModel.LockOperation)
                    return true;
                else
                    return base.OnBackButtonPressed();
            }
            else
                return base.OnBackButtonPressed();
        }


        /// <summary>
        /// The result only reports whether any MainBikePage is in the stack. The trimming below
        /// runs either way: with four pages [A,B,C,D], C is removed, giving [A,B,D], and then D is
        /// popped, leaving [A,B].
        /// </summary>
        public bool OnBike()
        {
            bool find = false;
            var stackslist = Navigation.NavigationStack.GetEnumerator();
            int counter = 0;
            while (stackslist.MoveNext())
            {
                if (stackslist.Current.GetType() == typeof(MainBikePage))
                {
                    find = true;
                    break;
                }

                counter++;
            }


            if (Navigation.NavigationStack.Count == 4)
            {
                Navigation.RemovePage(Navigation.NavigationStack[Navigation.NavigationStack.Count - 2]);
            }

            if (Navigation.NavigationStack.Count > 2)
            {
                // PopAsync is not awaited, so the method returns before the pop finishes.
                Navigation.PopAsync();
            }
            return find;
        }

        /// <summary>
        /// counter stops at the index of the first MapPage, or equals the stack count when there is
        /// none, in which case nothing is popped. For example, [Root,Map,X,Y] gives counter 1, so i
        /// runs 3 then 2 and two pops leave Map on top.
        /// </summary>
        public async Task<bool> OnMap()
        {
            bool find = false;
            var stackslist = Navigation.NavigationStack.GetEnumerator();
            int counter = 0;
            while (stackslist.MoveNext())
            {
                if (stackslist.Current.GetType() == typeof(MapPage))
                {
                    find = true;
                    break;
                }

                counter++;
            }

            for (int i = Navigation.NavigationStack.Count - 1; i > counter; i--)
            {
                await Navigation.PopAsync();
            }
            return find;
        }

        /// <summary>
        /// This works like OnMap, but trims back to the first SettingsPage.
        /// </summary>
        public async Task<bool> OnSetting()
        {
            bool find = false;
            var stackslist = Navigation.NavigationStack.GetEnumerator();
            int counter = 0;
            while (stackslist.MoveNext())
            {
                if (stackslist.Current.GetType() == typeof(SettingsPage))
                {
                    find = true;
                    break;
                }

                counter++;
            }

            for (int i = Navigation.NavigationStack.Count - 1; i > counter; i--)
            {
                await Navigation.PopAsync();
            }
            return find;
        }
    }




    /// <summary>
    /// The constructor sets the label's FontSize as a side effect. It then measures the text with
    /// the width constrained and the height unbounded, so TextHeight is the height the label would
    /// request at that size.
    /// </summary>
    internal struct FontCalc
    {
        public FontCalc(Label label, double fontSize, double containerWidth) : this()
        {
            FontSize = fontSize;
            label.FontSize = fontSize;
            SizeRequest sizerequest = label.Measure(containerWidth, double.PositiveInfinity, MeasureFlags.None);
            TextHeight = sizerequest.Request.Height;
        }

        public double FontSize { get; private set; }
        public double TextHeight { get; private set; }
    }
}
