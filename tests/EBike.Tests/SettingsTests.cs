/*
 * Drives the settings screens of the running app through its three tabs (application, bike and
 * service) and checks each control's effect in two places: the on-screen text or console output,
 * and the stored device record or the simulated bike's channels. Each test starts a fresh
 * RunningApp, sometimes seeding the store or bike channels in the prepare callback before start,
 * then calls OpenSettings, which goes through the dashboard. Steps wait with Until for each change
 * rather than asserting at once.
 */
using System;
using System.IO;
using System.Linq;
using CarouselView.FormsPlugin.Abstractions;
using EBike.Model;
using EBike.Pages;
using Plugin.BLE.Simulation;
using Xamarin.Forms;
using Xunit;
using static EBike.Tests.RunningApp;

namespace EBike.Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// Single() throws unless the simulation holds exactly one bike, so every test here assumes
        /// a single simulated bike.
        /// </summary>
        static SimulatedBike Bike => SimulatedBikes.All.Single();

        /// <summary>
        /// Re-read on each access, so Until conditions see values saved after the call; throws
        /// unless exactly one device is stored.
        /// </summary>
        static DeviceRecord Record => Store.GetRecord(Store.GetListOfDevices().Single());

        /// <summary>
        /// tab is 0 for application, 1 for bike, 2 for service; any other value throws when
        /// indexing the array.
        /// </summary>
        static void OpenSettings(int tab)
        {
            DashboardTests.OpenDashboard();
            Click("Settings");
            UntilShown<SettingsPage>();
            TapText(new[] { EBike.Resources.Settings_tab_application, EBike.Resources.Settings_tab_bike, EBike.Resources.Settings_tab_service }[tab]);
            // Waits for the carousel to reach the tab, so later Find calls see that tab's controls
            // rather than the first tab's.
            Until(() => Find<CarouselViewControl>(c => true).Position == tab, "the tab");
        }

        static void Back()
        {
            // Taps the first FrameButtonControl found, which these tests use as the way back.
            Tap(Find<Controls.FrameButtonControl>(f => true));
        }

        [Fact]
        public void TheBrightnessSliderSetsTheScreenAndTheRecord()
        {
            new RunningApp();
            OpenSettings(0);
            // Sets the value the way the renderer would on a user drag, so the page's change
            // handling runs.
            Find<Slider>(s => true).SetValueFromRenderer(Slider.ValueProperty, 100.0);
            Until(() => Output.Contains("screen_brightness = 100"), "the screen brightness");
            Until(() => Record.SystemBrightness == 100, "the brightness saved");
        }

        [Fact]
        public void ImperialUnitsShowOnTheDashboard()
        {
            new RunningApp();
            OpenSettings(0);
            TapText(EBike.Resources.Unit_Imperial);
            Until(() => Record.Units, "the units saved");
            Back();
            UntilShown<MainBikePage>();
            Until(() => Text.Contains("mph"), "miles per hour");
        }

        [Fact]
        public void EachResetZeroesItsCounter()
        {
            new RunningApp(prepare: store =>
            {
                var record = store.GetRecord(store.GetListOfDevices().Single());
                // The counters are seeded non-zero so that each reset has a visible effect.
                record.Distance = record.TripDistance = 5000;
                record.TripTime = 3600;
                record.AverageSpeed = 15;
                record.ResetTime = 240;
                store.AddRecord(record);
                // LastID points at the seeded record so the app opens this bike.
                store.LastID = record.ID;
            });
            OpenSettings(0);
            Bike.SetBtoM(3, new byte[] { 0, 0 });
            TapText(EBike.Resources.App_bt_Resetdistance);
            TapText(EBike.Resources.App_bt_Resettripdistance);
            TapText(EBike.Resources.App_bt_Resettriptime);
            // Trip time is checked below 5 rather than equal to 0, leaving room for it to grow
            // after the reset.
            Until(() => Record.Distance == 0 && Record.TripDistance == 0 && Record.TripTime < 5, "distance, trip and trip time reset");
            // The average and maximum speed resets are on the bike tab.
            TapText(EBike.Resources.Settings_tab_bike);
            Click(EBike.Resources.Bike_bt_resetAveragespeed);
            Click(EBike.Resources.Bike_bt_resetMaxspeed);
            Until(() => Record.AverageSpeed == 0 && Record.MaxSpeed == 0, "average and maximum speed reset");
        }

        [Fact]
        public void TheMaximumSpeedIsTheFastest()
        {
            new RunningApp();
            OpenSettings(1);
            // Waits for the seeded maximum to appear before the bike sends a new value.
            Until(() => Text.Contains("Max Speed\n20.0"), "the maximum speed");
            Bike.SetBtoM(3, new byte[] { 0xA8, 0x1E });
            // A fixed wait rather than Until, because the check is that the shown maximum does not
            // change; Until would succeed at once.
            System.Threading.Thread.Sleep(1500);
            Assert.Contains("Max Speed\n20.0", Text);
        }

        [Fact]
        public void WheelSizePlusAndTheSliderAreWrittenToTheBike()
        {
            new RunningApp();
            OpenSettings(1);
            var plus = Find<Button>(b => b.Text == "+");
            plus.SendPressed();
            plus.SendReleased();
            // Checks both the last write on channel 7 and the channel's current value. One press
            // from the starting size gives 219.
            Until(() => Bike.LastWrite(7)?[0] == 219 && Bike.GetBtoM(7)[0] == 219, "the wheel size written");
            Until(() => Text.Contains("219"), "the new size shown");
            // The wheel-size slider is the one whose maximum is 250.
            var slider = Find<Slider>(s => s.Maximum == 250);
            slider.SetValueFromRenderer(Slider.ValueProperty, 200.0);
            // SendDragCompleted ends the drag so the value is written to channel 7.
            slider.SendDragCompleted();
            Until(() => Bike.LastWrite(7)?[0] == 200 && Bike.GetBtoM(7)[0] == 200, "the dragged size written");
            // minus let go and plus held before minus's step is over: one step down, then up
            var minus = Find<Button>(b => b.Text == "-");
            // The label showing the size is the second child of the layout that holds the minus
            // button.
            var size = (Label)((StackLayout)minus.Parent).Children[1];
            minus.SendPressed();
            minus.SendReleased();
            Until(() => size.Text == "199", "one step down");
            plus.SendPressed();
            Until(() => size.Text == "200", "one step up");
            plus.SendReleased();
        }

        [Fact]
        public void TheParameterListReadsTwoByteValuesLowByteFirst()
        {
            new RunningApp(prepare: store =>
            {
                // Low byte first, 208 + 7 × 256 = 2000 and 160 + 15 × 256 = 4000. The expected
                // text shows 200 ms and 4 Ah.
                Bike.SetBtoM(3, new byte[] { 208, 7 });
                Bike.SetBtoM(8, new byte[] { 160, 15 });
            });
            OpenSettings(1);
            Until(() => Text.Contains("- Speed | 200 | ms") && Text.Contains("- RemainingBatteryCapacity | 4 | Ah"), "the two-byte values");
        }

        [Fact]
        public void ARenamedBikeIsListedOnceUnderItsNewName()
        {
            new RunningApp();
            OpenSettings(1);
            var name = Find<Entry>(e => true);
            // The Entry text is set on the main thread, and Wait makes sure it is in place before
            // SendCompleted.
            Device.InvokeOnMainThreadAsync(() => name.Text = "Trail bike").Wait();
            name.SendCompleted();
            Back();
            UntilShown<MainBikePage>();
            // Waits for the dashboard to finish loading before leaving it.
            Loaded(Shown);
            Back();
            UntilShown<ListOfDevicesPage>();
            Until(() => Text.Contains("Trail bike"), "the new name");
            // The rename must update the existing entry in place, leaving one row, and LastID must
            // still point at that record.
            Assert.Single(Find<ListView>(l => true).TemplatedItems);
            Assert.Equal(Record.ID, Store.LastID);
        }

        [Fact]
        public void TheTripResetTimeIsStored()
        {
            // The answer line picks ResetTrip_item4 at the choice prompt that tapping
            // ResetTrip_item1 opens; the test expects a stored value of 60.
            new RunningApp(answers: EBike.Resources.ResetTrip_item4 + "\n");
            OpenSettings(1);
            TapText(EBike.Resources.ResetTrip_item1);
            Until(() => Record.ResetTime == 60, "one hour stored");
            Until(() => Text.Contains(EBike.Resources.ResetTrip_item4), "one hour shown");
        }

        [Fact]
        public void TheServiceTabShowsTheFirmwareAndTheStatus()
        {
            // Firmware 13 is placed on channel 14 before the app starts, so the service tab reads
            // it when it opens.
            new RunningApp(prepare: store => Bike.SetBtoM(14, new byte[] { 13 }));
            OpenSettings(2);
            Bike.SetBtoM(0, new byte[] { 0x20 });
            Until(() => Text.Contains(EBike.Resources.Service_string10 + "\n13"), "the firmware");
            Until(() => Text.Contains(EBike.Resources.Error2), "the controller's error");
        }

        [Fact]
        public void TheBikesHistoryIsShownAndCleared()
        {
            new RunningApp(prepare: store =>
            {
                store.GetHistory();
                // Error code 7 is expected to be listed as "Error 0x07".
                store.AddRecordToHistory(new HistoryRecord(7, BikeName));
            });
            OpenSettings(2);
            TapText(EBike.Resources.Service_bt_log);
            UntilShown<HistoryPage>();
            Until(() => Text.Contains(BikeName + " Error 0x07"), "the bike's error");
            Click(EBike.Resources.History_button_clear);
            Until(() => !Text.Contains("Error 0x07") && Store.GetHistory().Count == 0, "the history cleared");
        }

        [Fact]
        public void SavingTheLogWritesAFile()
        {
            var app = new RunningApp();
            OpenSettings(2);
            // Tapping the service tab label twice makes the Debug button available.
            Tap(Find<Label>(l => l.Text == EBike.Resources.Settings_tab_service), 2);
            Click("Debug");
            Click("Save");
            // The log is written under the app's folder in data/EBike/log.txt.
            Until(() => File.Exists(Path.Combine(app.Folder, "data", "EBike", "log.txt")), "the log file");
        }
    }
}
