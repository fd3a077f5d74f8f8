/*
 * Shows the rider's live position on a Google map. While the page is visible it reads the device
 * location once a second, adds each fix that differs enough from the last to one track polyline,
 * and centres the map on it. When the track reaches three points, the oldest is dropped and the
 * camera turns and tilts along the remaining two. A home position stored on the view model is
 * drawn as the only pin and can be reset to the last centred position.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Acr.UserDialogs;
using EBike.ViewModels;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using Plugin.Vibrate;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.GoogleMaps;
using Xamarin.Forms.Xaml;
using Plugin.Settings;

namespace EBike.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MapPage : BasePage
    {
        /// <summary>
        /// Last centred position, set only by CenterLocation. It starts at (0,0), so a first fix
        /// away from (0,0) counts as movement.
        /// </summary>
        Position PreviousPosition;
        double ZoomLevel = 16.0;
        /// <summary>
        /// Generation counter that OnAppearing and OnDisappearing both increment; a timer keeps
        /// running only while its captured value still matches.
        /// </summary>
        int tracking;

        public MapPage()
        {
            try
            {
                BindingContext = Mvvmicro.Container.Default.Get<MapViewModel>();
                InitializeComponent();
                NavigationPage.SetHasBackButton(this, false);
            }
            catch (Exception ex)
            {
                // Construction errors are logged and swallowed rather than rethrown.
                Controls.DeviceLog.Error(ex.ToString());
            }
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            var vm = BindingContext as MapViewModel;
            // A home of exactly (0,0) is treated as unset, so no pin is drawn.
            if (vm.HomePosition.Latitude != 0 || vm.HomePosition.Longitude != 0)
                ShowHome(vm.HomePosition);
            // one timer while the page is shown: a timer of an earlier appearance stops at its next tick
            var run = ++tracking;
            // The first fix is awaited between showing and hiding the position prompt, so the
            // timer starts only after it finishes.
            vm.ShowGetPosition();
            await UpdatePosition();
            vm.HideGetPosition();
            Device.StartTimer(TimeSpan.FromSeconds(1), () =>
            {
                if (run != tracking)
                    return false;
                UpdatePosition();
                return true;
            });
        }

        protected override void OnDisappearing()
        {
            tracking++;
            base.OnDisappearing();
        }

        void ShowHome(Position home)
        {
            MyMap.Pins.Clear();
            MyMap.Pins.Add(new Pin { Label = EBike.Resources.Map_SetHomePoint, Position = home });
        }

        async Task UpdatePosition()
        {
            Location location;
            try
            {
                location = await Geolocation.GetLocationAsync();
            }
            catch (Exception)
            {
                // A failed or empty lookup skips this tick; the timer tries again a second later.
                return;
            }
            if (location == null)
                return;
            var position = new Position(location.Latitude, location.Longitude);
            if (MyMap.Polylines.Count == 0)
                MyMap.Polylines.Add(new Polyline());
            // This is compared with PreviousPosition before CenterLocation overwrites it, so both
            // calls test against the same earlier fix.
            if (AreWeMoved(PreviousPosition, position))
                MyMap.Polylines[0].Positions.Add(position);
            CenterLocation(position);
            // BikeMoved drops the oldest of three track points and turns the camera along the other two
            if (MyMap.Polylines[0].Positions.Count == 3)
                BikeMoved(position);
        }

        bool AreWeMoved(Position from, Position to)
        {
            // Either coordinate must change by more than 0.00001 degrees, about 1.1 m of latitude;
            // for example, 0.000005 in both gives false.
            return Math.Abs(from.Latitude - to.Latitude) > 0.00001 || Math.Abs(from.Longitude - to.Longitude) > 0.00001;
        }

        double CalcBearing(Position from, Position to)
        {
            var lat1 = from.Latitude * Math.PI / 180;
            var lat2 = to.Latitude * Math.PI / 180;
            var dLon = (to.Longitude - from.Longitude) * Math.PI / 180;
            var y = Math.Sin(dLon) * Math.Cos(lat2);
            var x = Math.Cos(lat1) * Math.Sin(lat2) - Math.Sin(lat1) * Math.Cos(lat2) * Math.Cos(dLon);
            // Initial great-circle bearing in degrees clockwise from north, normalised to [0,
            // 360). Example: from (0,0) to (0,1), y = sin 1° and x = 0, so atan2 gives 90, which
            // is east.
            return (Math.Atan2(y, x) * 180 / Math.PI + 360) % 360;
        }

        public void OnTapBike(object sender, EventArgs args)
        {
            var vm = BindingContext as MapViewModel;
            // Taps are ignored while the view model's locktap flag is set.
            if (!vm.locktap)
            {
                if (!OnBike())
                {
                    vm.SettingsBike(null);
                }
            }
        }

        public async void OnTapSetting(object sender, EventArgs args)
        {
            var vm = BindingContext as MapViewModel;
            if (!vm.locktap)
            {
                if (!await OnSetting())
                {
                    vm.SettingsShow(null);
                }
            }
        }

        void SetHome_Clicked(object sender, EventArgs e)
        {
            HomeButtons.IsVisible = true;
        }

        void AddHome_Clicked(object sender, EventArgs e)
        {
            var vm = BindingContext as MapViewModel;
            // Home becomes the last centred position, not a fresh fix.
            vm.HomePosition = PreviousPosition;
            vm.SaveSettings();
            ShowHome(PreviousPosition);
            vm.ShowMessageAddedHomePosition();
            HomeButtons.IsVisible = false;
        }

        void CancelHome_Clicked(object sender, EventArgs e)
        {
            HomeButtons.IsVisible = false;
        }

        async void CenterLocation(Position position)
        {
            try
            {
                if (AreWeMoved(PreviousPosition, position))
                {
                    PreviousPosition = new Position(position.Latitude, position.Longitude);
                    MyMap.MoveToRegion(MapSpan.FromCenterAndRadius(position, Distance.FromMeters(200.0)), true);
                }
            }
            catch (Exception)
            {
            }
        }

        async void BikeMoved(Position position)
        {
            try
            {
                // This runs only while the map has at most one pin and one polyline.
                if(MyMap.Pins.Count <= 1 && MyMap.Polylines != null && MyMap.Polylines?.Count <=1)
                {
                    try
                    {
                        
                        MyMap.MoveToRegion(MapSpan.FromCenterAndRadius(position, Distance.FromMeters(200.0)), true);
                        var oldestPosition = MyMap.Polylines?.FirstOrDefault()?.Positions?.FirstOrDefault();
                        // After the oldest point is removed, index 0 is the previous fix and index
                        // 1 the newest, so the bearing follows the last step travelled.
                        MyMap.Polylines?.FirstOrDefault()?.Positions?.Remove(oldestPosition.Value);
                        var first = MyMap.Polylines[0].Positions[0];
                        var last = MyMap.Polylines[0].Positions[1];
                        var bearing = CalcBearing(first, last);
                        Location point = new Location(MyMap.Polylines[0].Positions[1].Latitude, MyMap.Polylines[0].Positions[1].Longitude);
                        // Centres on the newest point at ZoomLevel, rotated to the bearing and
                        // tilted 60 degrees, over one second.
                        await MyMap.AnimateCamera(CameraUpdateFactory.NewCameraPosition(new CameraPosition(new Position(MyMap.Polylines[0].Positions[1].Latitude, MyMap.Polylines[0].Positions[1].Longitude), ZoomLevel, bearing, 60.0)), TimeSpan.FromSeconds(1.0));
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
