using System;
using System.Linq;
using EBike.Pages;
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
            Click("Map");
            UntilShown<MapPage>();
            Until(() => Text.Contains("map centre 48.1,11.5"), "the map centred on the rider");
            Environment.SetEnvironmentVariable("EBIKE_POSITION", "48.2,11.6");
            Until(() => Text.Contains("map centre 48.2,11.6"), "the map following the rider");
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
            Click(EBike.Resources.Map_SetHomePoint);
            Click(EBike.Resources.Map_btAdd);
            Until(() => Store.GetRecord(Store.GetListOfDevices().Single()).HomePosition.Latitude == 47.5, "the home point saved");
            Until(() => Output.Contains(EBike.Resources.Map_message_home), "the home point message");
        }

        [Fact]
        public void AboutAndLicenseOpenTheirLinks()
        {
            new RunningApp();
            UntilShown<ListOfDevicesPage>();
            Click(EBike.Resources.Menu_About);
            UntilShown<AboutPage>();
            Until(() => Text.Contains("1.0.1"), "the version");
            TapText("Privacy policy");
            Until(() => Output.Contains("https://www.cybenia.com/en/privacy-policy"), "the privacy policy opened");
            Tap(Find<Controls.FrameButtonControl>(f => true));
            Click(EBike.Resources.Menu_License);
            UntilShown<LicensePage>();
            TapText("Apache 2.0 License");
            Until(() => Output.Contains("apache.org"), "the licence opened");
        }
    }
}
