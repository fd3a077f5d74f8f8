/*
 * Covers the start screen, the list of saved bikes: scanning and adding a bike, deleting one after
 * a yes/no question, opening the location settings when a new bike is requested with location off,
 * pairing, opening a bike's dashboard or the connection error, and the history page. Each test
 * starts a fresh RunningApp, choosing whether a bike is saved, whether the simulated bike is on,
 * and the console answers for prompts. UI state is then observed through the shown page, the page
 * text and the console output.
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
    public class StartScreenTests
    {
        /// <summary>
        /// Flattens every view in each row of the list named "List" and returns the first button
        /// with the given text. Throws if no row has one.
        /// </summary>
        static Button ItemButton(string text) =>
            Find<ListView>(l => l.StyleId == "List").TemplatedItems.SelectMany(All).OfType<Button>().First(b => b.Text == text);

        [Fact]
        public void ScanAndAddABike()
        {
            // saved: false starts with no stored bike, so the scan must find the simulated one.
            new RunningApp(saved: false);
            UntilShown<ListOfDevicesPage>();
            Click("New Bike");
            UntilShown<ScanPage>();
            var list = Find<ListView>(l => l.StyleId == "List");
            Until(() => list.TemplatedItems.Count == 1, "the bike found by the scan");
            list.NotifyRowTapped(0);
            UntilShown<AddDevicePage>();
            var name = Find<Entry>(e => true);
            // The name is set on the main thread and the call waits, so "Add" saves the typed
            // name.
            Device.InvokeOnMainThreadAsync(() => name.Text = "My bike").Wait();
            TapText("Add");
            UntilShown<ListOfDevicesPage>();
            Until(() => Text.Contains("My bike"), "the added bike");
            Assert.Equal("My bike", Store.GetRecord(Store.GetListOfDevices().Single()).Name);
        }

        [Theory]
        [InlineData("y", 0)]
        [InlineData("n", 1)]
        public void DeleteABikeAsksFirst(string answer, int left)
        {
            new RunningApp(answers: answer + "\n");
            UntilShown<ListOfDevicesPage>();
            Until(() => Text.Contains(BikeName), "the saved bike");
            ItemButton("Delete").SendClicked();
            // The question must name the bike and its id, formatted from Message_delete.
            Until(() => Output.Contains(string.Format(EBike.Resources.Message_delete, BikeName, BikeId)), "the question");
            Until(() => Find<ListView>(l => true).TemplatedItems.Count == left && Store.GetListOfDevices().Count == left, "the answer");
        }

        [Fact]
        public void NewBikeWithTheLocationOffOffersItsSettings()
        {
            new RunningApp(saved: false, answers: "y\n");
            // GPS is switched off through the environment after the app has started, before "New
            // Bike" is clicked.
            Environment.SetEnvironmentVariable("EBIKE_GPS", "off");
            UntilShown<ListOfDevicesPage>();
            Click("New Bike");
            Until(() => Output.Contains("[android] start activity android.settings.LOCATION_SOURCE_SETTINGS"), "the location settings opened");
            // Opening the location settings must not leave the start screen.
            Assert.IsType<ListOfDevicesPage>(Shown);
        }

        [Fact]
        public void PairMarksTheBikePaired()
        {
            new RunningApp();
            UntilShown<ListOfDevicesPage>();
            // Buttons appear in the page text wrapped in brackets, so "[Pair]" disappearing means
            // the button is gone.
            Until(() => Text.Contains("[Pair]"), "the pair button");
            ItemButton("Pair").SendClicked();
            Until(() => !Text.Contains("[Pair]"), "the bike paired");
        }

        [Fact]
        public void TappingABikeThatIsOnOpensTheDashboard()
        {
            new RunningApp();
            UntilShown<ListOfDevicesPage>();
            Until(() => Text.Contains(BikeName), "the saved bike");
            Find<ListView>(l => true).NotifyRowTapped(0);
            UntilShown<MainBikePage>();
        }

        [Fact]
        public void TappingABikeThatIsOffShowsTheConnectionError()
        {
            // bikeOn: false leaves the simulated bike off, so connecting fails.
            new RunningApp(bikeOn: false);
            UntilShown<ListOfDevicesPage>();
            Until(() => Text.Contains(BikeName), "the saved bike");
            Find<ListView>(l => true).NotifyRowTapped(0);
            Until(() => Output.Contains(EBike.Resources.Message_Connectionerror2), "the connection error");
            Assert.IsType<ListOfDevicesPage>(Shown);
        }

        [Fact]
        public void HistoryListsTheRecordedErrors()
        {
            new RunningApp(prepare: store =>
            {
                store.GetHistory();
                store.AddRecordToHistory(new HistoryRecord(3, BikeName));
            });
            Until(() => Text.Contains("[History]"), "the history button");
            Click("History");
            UntilShown<HistoryPage>();
            Until(() => Text.Contains(BikeName + " Error 0x03"), "the recorded error");
        }
    }
}
