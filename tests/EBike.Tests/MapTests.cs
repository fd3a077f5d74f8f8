/*
 * Checks the map page and the About and License pages in the running app. The simulated phone
 * location is steered through the EBIKE_POSITION and EBIKE_GPS environment variables. RunningApp
 * clears EBIKE_GPS on start but leaves EBIKE_POSITION as it is, so tests that need a position set
 * it before starting the app. The app then picks up changes while the test waits.
 */
using System;
using System.Linq;
using EBike.Pages;
using Xamarin.Forms.GoogleMaps;
using Xunit;
using static EBike.Tests.RunningApp;

namespace EBike.Tests
{
    public class MapTests
    {
        [Fact]
        public void TheMapFollowsTheRider()
        {
            Environment.SetEnvironmentVariable("EBIKE_POSITION", "48.1,11.5");
            new RunningApp();
            DashboardTests.OpenDashboard();
            // the phone's location is off when the map opens: the search for the position ends, and the map follows once it is on
            Environment.SetEnvironmentVariable("EBIKE_GPS", "off");
            Click("Map");
            UntilShown<MapPage>();
            Until(() => Output.Contains("[loading] done: " + EBike.Resources.Map_message_position), "the search for the position ended");
            Environment.SetEnvironmentVariable("EBIKE_GPS", null);
            Until(() => Text.Contains("map centre 48.1,11.5"), "the map centred on the rider");
            Environment.SetEnvironmentVariable("EBIKE_POSITION", "48.2,11.6");
            Until(() => Text.Contains("map centre 48.2,11.6"), "the map following the rider");
            Environment.SetEnvironmentVariable("EBIKE_POSITION", "48.3,11.7");
            var camera = Find<Map>(m => true);
            // The step from 48.2,11.6 to 48.3,11.7 heads north-east. With longitude shrunk by cos
            // 48.25° ≈ 0.666, its bearing is atan2(0.0666, 0.1) ≈ 33.7°, inside the 33–35 range
            // checked.
            Until(() => camera.CameraPosition.Tilt == 60, "the camera turned to the heading");
            Assert.InRange(camera.CameraPosition.Bearing, 33, 35);
        }

        [Fact]
        public void TheMapsBikeButtonReturnsToTheSameDashboard()
        {
            new RunningApp(prepare: DashboardTests.AKeptTripOf12km);
            DashboardTests.OpenDashboard();
            var dashboard = Shown;
            Click("Map");
            UntilShown<MapPage>();
            Click("Bike");
            // Reference equality proves the Bike button brings back the existing page, and the
            // stack check proves no second MainBikePage was pushed.
            Until(() => Shown == dashboard, "the same dashboard");
            Assert.Single(dashboard.Navigation.NavigationStack.OfType<MainBikePage>());
            Until(() => Text.Contains("12.3"), "the trip kept");
        }

        [Fact]
        public void TheHomePointIsStoredInTheBikesRecord()
        {
            Environment.SetEnvironmentVariable("EBIKE_POSITION", "47.5,9.7");
            new RunningApp();
            DashboardTests.OpenDashboard();
            Click("Map");
            UntilShown<MapPage>();
            Until(() => Text.Contains("map centre 47.5,9.7"), "the map centred on the rider");
            // Opens the home-point dialog and confirms it. The record's HomePosition is read back
            // through a new DeviceSettings.
            Click(EBike.Resources.Map_SetHomePoint);
            Click(EBike.Resources.Map_btAdd);
            Until(() => Store.GetRecord(Store.GetListOfDevices().Single()).HomePosition.Latitude == 47.5, "the home point saved");
            Until(() => Output.Contains(EBike.Resources.Map_message_home), "the home point message");
            // with the home pin shown, the camera still turns to the heading
            Environment.SetEnvironmentVariable("EBIKE_POSITION", "47.6,9.8");
            Until(() => Text.Contains("map centre 47.6,9.8"), "the map following the rider");
            Environment.SetEnvironmentVariable("EBIKE_POSITION", "47.7,9.9");
            Until(() => Find<Map>(m => true).CameraPosition.Tilt == 60, "the camera turned to the heading");
        }

        [Fact]
        public void AboutAndLicenseOpenTheirLinks()
        {
            new RunningApp();
            UntilShown<ListOfDevicesPage>();
            Click(EBike.Resources.Menu_About);
            UntilShown<AboutPage>();
            Until(() => Text.Contains("1.0.1"), "the version");
            // TapText climbs from the label to the nearest ancestor with a tap recognizer, and
            // opening a link is seen only in the printed output.
            TapText("Privacy policy");
            Until(() => Output.Contains("https://www.cybenia.com/en/privacy-policy"), "the privacy policy opened");
            // The back control leads back to a page where the license menu entry is shown.
            Tap(Find<Controls.FrameButtonControl>(f => true));
            Click(EBike.Resources.Menu_License);
            UntilShown<LicensePage>();
            TapText("Apache 2.0 License");
            Until(() => Output.Contains("apache.org"), "the licence opened");
        }
    }
}
