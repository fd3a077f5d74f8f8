/*
 * Drives the whole app through its dashboard page the way a rider would, and checks both the text
 * the screen renders and what the single simulated bike receives and reports. Each test starts a
 * fresh RunningApp, then calls OpenDashboard, which walks from the device list to a loaded
 * MainBikePage. Checks poll through Until, with a 15-second default, because the app updates the
 * screen and the bike from other threads. Other test classes reuse OpenDashboard and
 * AKeptTripOf12km.
 */
using System;
using System.Linq;
using EBike.Model;
using EBike.Pages;
using Plugin.BLE.Simulation;
using Xamarin.Forms;
using Xunit;
using static EBike.Tests.RunningApp;

namespace EBike.Tests
{
    public class DashboardTests
    {
        /// <summary>
        /// Single fails every test at once unless exactly one simulated bike exists.
        /// </summary>
        static SimulatedBike Bike => SimulatedBikes.All.Single();

        /// <summary>
        /// The order matters: the row is tapped only after the saved bike's name is rendered.
        /// Loaded then waits until the loading dialog is done and the "FW N/A" placeholder is gone,
        /// before the mode text is checked.
        /// </summary>
        internal static void OpenDashboard()
        {
            UntilShown<ListOfDevicesPage>();
            Until(() => Text.Contains(BikeName), "the saved bike");
            // The first ListView in the page's tree is taken, and its first row is the one tapped.
            Find<ListView>(l => true).NotifyRowTapped(0);
            UntilShown<MainBikePage>();
            Loaded(Shown);
            Until(() => Text.Contains("MODE: " + EBike.Resources.Main_AssistName_power), "the bike's mode");
        }

        // The last bike used, with 12.3 km on its trip, kept between connects for four hours; the bike stands, so the trip stays
        internal static void AKeptTripOf12km(DeviceSettings store)
        {
            Bike.SetBtoM(3, new byte[] { 0, 0 });
            // Runs through prepare, before MainActivity is created, so the app reads the changed
            // record when it starts. LastID marks this record as the one to reopen.
            var record = store.GetRecord(store.GetListOfDevices().Single());
            // The tests that use this expect 12345 to be rendered as "12.3".
            record.TripDistance = 12345;
            record.ResetTime = 240;
            store.AddRecord(record);
            store.LastID = record.ID;
        }

        /// <summary>
        /// Compares whole rendered lines, so a level "3" does not match inside "13" or "20.0".
        /// </summary>
        static bool Shows(string line) => Text.Split('\n').Contains(line);

        static void Press(Button button)
        {
            // Raises Pressed and then Released, rather than the Clicked event the other tests
            // send.
            button.SendPressed();
            button.SendReleased();
        }

        [Fact]
        public void ConnectingShowsTheBikesSpeedAndBattery()
        {
            new RunningApp();
            OpenDashboard();
            // The speed, battery and mode values come from the simulated bike's starting state.
            Until(() => Text.Contains("20.0") && Text.Contains("80%") && Text.Contains("MODE: Eco"), "speed, battery and mode");
        }

        [Fact]
        public void AssistUpWritesTheLevelOfTheModeAndShowsWhatTheBikeReports()
        {
            new RunningApp();
            OpenDashboard();
            Until(() => Shows("3"), "level 3");
            Press(Find<Button>(b => b.Text == "+"));
            // The first byte 63 sits in the eco band that RulesTests maps to level 4. The screen
            // must then show "4" from what the bike reports, and index 8 must stay unwritten.
            Until(() => Bike.LastWrite(9)?[0] == 63, "the eco level 4 written to MtoB 9");
            Until(() => Shows("4"), "level 4 shown");
            Assert.Null(Bike.LastWrite(8));
        }

        [Fact]
        public void ChoosingAModeWritesItAndShowsTheBikesMode()
        {
            new RunningApp();
            OpenDashboard();
            // The mode picker button is found by StyleId. Click then waits for the speed entry to
            // be rendered as a button before sending the click.
            Find<Button>(b => b.StyleId == "SelectMode").SendClicked();
            Click(EBike.Resources.AssistName_Speed);
            // Requires both the app's write to index 0 and the bike's own report at index 4 to be
            // 1.
            Until(() => Bike.LastWrite(0)?[0] == 1 && Bike.GetBtoM(4)[0] == 1, "speed mode written");
            Until(() => Text.Contains("MODE: " + EBike.Resources.Main_AssistName_speed), "the speed mode shown");
        }

        [Fact]
        public void SetDistanceRegulatesTheCurrentLevel()
        {
            new RunningApp();
            OpenDashboard();
            Find<Button>(b => b.StyleId == "SelectMode").SendClicked();
            Click(EBike.Resources.AssistName_Setdistance);
            // Choosing set distance first writes 100 to index 8. Pressing "-" afterwards must
            // produce a write to index 9.
            Until(() => Bike.LastWrite(8)?[0] == 100, "full speed level");
            Until(() => Text.Contains("MODE: " + EBike.Resources.AssistName_Setdistance), "set distance shown");
            Press(Find<Button>(b => b.Text == "-"));
            Until(() => Bike.LastWrite(9) != null, "the current level regulated");
        }

        [Fact]
        public void LightOnAndOffWriteTheLamp()
        {
            new RunningApp();
            OpenDashboard();
            var lamp = Find<Button>(b => b.Text.StartsWith("Light"));
            lamp.SendClicked();
            // Only bit 0 of the bike's index 6 is checked, so other flags in that byte do not
            // matter.
            Until(() => Bike.LastWrite(6)?[0] == 1 && (Bike.GetBtoM(6)[0] & 1) == 1, "the lamp on");
            lamp.SendClicked();
            // The lamp is on after the first click. Two more clicks follow, and the test then
            // waits for the written 0 and a cleared bit 0.
            lamp.SendClicked();
            Until(() => Bike.LastWrite(6)?[0] == 0 && (Bike.GetBtoM(6)[0] & 1) == 0, "the lamp off");
        }

        [Fact]
        public void NightModeSetsTheBrightnessAndIsSaved()
        {
            new RunningApp();
            OpenDashboard();
            Click("Night mode");
            // The brightness shows up in the printed output, not in the rendered page.
            Until(() => Output.Contains("screen_brightness = 180"), "the night brightness");
            Until(() => Store.GetRecord(Store.GetListOfDevices().Single()).NigthMode, "night mode saved");
        }

        [Fact]
        public void TheInfoPanelCyclesAndClearResetsTheTrip()
        {
            new RunningApp(prepare: AKeptTripOf12km);
            OpenDashboard();
            Until(() => Text.Contains("12.3"), "the trip distance");
            Click(">");
            // Each ">" click moves the info panel on. The test waits until the trip distance label
            // comes before the trip time label.
            Until(() => Text.IndexOf(EBike.Resources.Main_Info_TripDistance) < Text.IndexOf(EBike.Resources.Main_Info_TripTime), "the trip first");
            Click("Reset");
            Until(() => !Text.Contains("12.3"), "the trip reset");
        }

        [Fact]
        public void BackDisconnectsAndShowsTheStartScreen()
        {
            new RunningApp();
            OpenDashboard();
            // The first FrameButtonControl in the page's tree is the back control. Tap fires its
            // single-tap recognizers.
            Tap(Find<Controls.FrameButtonControl>(f => true));
            UntilShown<ListOfDevicesPage>();
        }
    
        [Fact]
        public void ABikeSwitchedOffAndOnIsReconnectedWithItsModeAndLight()
        {
            new RunningApp();
            OpenDashboard();
            Find<Button>(b => b.Text.StartsWith("Light")).SendClicked();
            Find<Button>(b => b.StyleId == "SelectMode").SendClicked();
            Click(EBike.Resources.AssistName_Speed);
            Until(() => Bike.GetBtoM(4)[0] == 1 && (Bike.GetBtoM(6)[0] & 1) == 1, "speed mode and light on");
            // The stored BikeMode must already be 1 before the bike is switched off, so the
            // restore can draw on it.
            Until(() => Store.GetRecord(Store.GetListOfDevices().Single()).BikeMode == 1, "the mode the bike took saved");
            Bike.SwitchOff();
            Bike.SwitchOn();
            // Reconnecting gets up to 30 seconds instead of the default 15.
            Until(() => Bike.GetBtoM(4)[0] == 1 && (Bike.GetBtoM(6)[0] & 1) == 1, "speed mode and light restored", 30000);
            Loaded(Shown);
            Until(() => Text.Contains("MODE: " + EBike.Resources.Main_AssistName_speed), "the dashboard live again");
            System.Threading.Thread.Sleep(2000);
            // The battery change is made only after reconnecting. Seeing "55%" proves that new
            // reports reach the screen, not just the state restored at connect.
            Bike.SetBtoM(1, new byte[] { 55 });
            Until(() => Text.Contains("55%"), "the battery the bike reports after the reconnection");
        }
    
        [Fact]
        public void AControllerErrorIsShownAndRecorded()
        {
            new RunningApp();
            OpenDashboard();
            // Status byte 0x50 carries error code 5 in its high nibble, as RulesTests checks. The
            // code must appear both on screen and in the history under BikeName.
            Bike.SetBtoM(0, new byte[] { 0x50 });
            Until(() => Text.Contains(EBike.Resources.Main_Errorcode + "5: " + EBike.Resources.Error5), "the error shown");
            Until(() => Store.GetHistory().Any(h => h.ErrorCode == 5 && h.DeviceName == BikeName), "the error recorded");
        }
    
        [Fact]
        public void HoldingTheModeNameOffersTheModes()
        {
            // The answers text is fed to Console input, so the offered mode list is answered with
            // the speed entry.
            new RunningApp(answers: EBike.Resources.AssistName_Speed + "\n");
            OpenDashboard();
            var name = Find<Button>(b => b.StyleId == "lbGlobalAssitName");
            // Only the press is sent at first, and the release comes after the prompt appears.
            // This checks that holding the name alone opens the choice.
            name.SendPressed();
            Until(() => Output.Contains(EBike.Resources.SelectDrivingMode), "the modes offered");
            name.SendReleased();
            Until(() => Bike.LastWrite(0)?[0] == 1, "speed mode written");
        }

        [Fact]
        public void TheMenuAndTheButtonsOpenTheOtherPages()
        {
            new RunningApp();
            OpenDashboard();
            // Visits each page in turn and returns through the back control, the map's Bike button
            // and the menu.
            Click("Settings");
            UntilShown<SettingsPage>();
            Tap(Find<Controls.FrameButtonControl>(f => true));
            UntilShown<MainBikePage>();
            Click("Map");
            UntilShown<MapPage>();
            Click("Bike");
            UntilShown<MainBikePage>();
            Click(EBike.Resources.Menu_title);
            Click(EBike.Resources.Menu_About);
            UntilShown<AboutPage>();
        }
    }
}
