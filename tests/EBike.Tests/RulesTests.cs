/*
 * Pins down how ServiceBtoMModel decodes the bike's bytes and how DeviceSettings keeps the error
 * history. Two further tests use the running app to check the assist-level bands and the trip
 * distance added while riding. The decoding tests build a model directly through Read. The others
 * start a RunningApp and drive the simulated bike's reported values.
 */
using System;
using System.Linq;
using EBike.Model;
using Plugin.BLE.Simulation;
using Xunit;
using static EBike.Tests.RunningApp;

namespace EBike.Tests
{
    // The rules the jobs rest on: how the controller's bytes read, the error history, the assist levels, the trip
    public class RulesTests
    {
        /// <summary>
        /// Starts from a new model and fills only the given entry, marking it with Result true. All
        /// other entries keep the defaults of a new model.
        /// </summary>
        static ServiceBtoMModel Read(int index, params byte[] value)
        {
            var model = new ServiceBtoMModel();
            model.listBtoM[index].Value = value;
            model.listBtoM[index].Result = true;
            return model;
        }

        /// <summary>
        /// The bytes 0x54,0x0F read as 0x0F54 = 3924. Both 0xFFFF and 0xEA60 read as 0.
        /// </summary>
        [Theory]
        [InlineData(0x54, 0x0F, 3924u)]
        [InlineData(0xFF, 0xFF, 0u)]
        [InlineData(0x60, 0xEA, 0u)]
        public void TheSpeedIsTheWheelPeriodLittleEndianAndUnknownIsZero(byte low, byte high, uint speed)
        {
            Assert.Equal(speed, Read(3, low, high).Speed);
        }

        /// <summary>
        /// Raw values 0 and 255 both fall back to 218, while any other value, such as 200, is taken
        /// as it is.
        /// </summary>
        [Theory]
        [InlineData(0, 218)]
        [InlineData(255, 218)]
        [InlineData(200, 200)]
        public void AnUnsetWheelSizeReadsAsTheDefault(byte raw, int centimetres)
        {
            Assert.Equal(centimetres, Read(7, raw).WheelSizeCm);
        }

        [Fact]
        public void StatusBytesCarryTheErrorCodeInTheHighNibbleAndFlagsBelow()
        {
            // For 0x51, the high nibble gives ErrorCode 5, the low nibble gives MotorEnabled 1,
            // and ControllerStatus keeps the whole byte.
            var model = Read(0, 0x51);
            Assert.Equal(0x51, model.ControllerStatus);
            Assert.Equal(5, model.ErrorCode);
            Assert.Equal(1, model.MotorEnabled);
            // 0xFFFF stays 65535, while 0x04,0x29 reads as 0x2904 = 10500 and comes out as 10.5.
            Assert.Equal(65535, Read(8, 0xFF, 0xFF).RemainingBatteryCapacity);
            Assert.Equal(10.5f, Read(8, 0x04, 0x29).RemainingBatteryCapacity);
            // A new model reports "N/A", the same text RunningApp.Loaded waits to see disappear.
            Assert.Equal("N/A", new ServiceBtoMModel().FWversion);
        }

        [Fact]
        public void TheHistoryKeepsNewErrorsOnlyAndAtMost21()
        {
            // a settings folder of its own, and no bike of an earlier test still reporting its status
            new RunningApp(saved: false);
            var store = Store;
            store.ClearHistory();
            store.AddRecordToHistory(new HistoryRecord(0, "A"));
            store.AddRecordToHistory(new HistoryRecord(2, "A"));
            store.AddRecordToHistory(new HistoryRecord(2, "A"));
            store.AddRecordToHistory(new HistoryRecord(2, "B"));
            // Four adds leave exactly A then B, so the repeated (2, "A") adds no second entry.
            Assert.Equal(new[] { "A", "B" }, store.GetHistory().Select(h => h.DeviceName));
            for (int i = 0; i < 30; i++)
                store.AddRecordToHistory(new HistoryRecord(1 + i % 2, "A"));
            Assert.Equal(21, store.GetHistory().Count);
            store.ClearHistory();
            // Store builds a new DeviceSettings on each use, so this reads the cleared history
            // back from storage.
            Assert.Empty(Store.GetHistory());
        }

        [Fact]
        public void TheLevelShownFollowsTheBikesPercentageInEachMode()
        {
            new RunningApp();
            DashboardTests.OpenDashboard();
            var bike = SimulatedBikes.All.Single();
            // Eco percentages are reported at index 13. The band edges are 15/16 for levels 1 and
            // 2 and 63/64 for levels 4 and 5, and 0 shows level 0.
            foreach (var (percent, level) in new[] { (15, "1"), (16, "2"), (40, "3"), (63, "4"), (64, "5"), (0, "0") })
            {
                bike.SetBtoM(13, new[] { (byte)percent });
                Until(() => Text.Split('\n').Contains(level), $"eco level {level} for {percent} %");
            }
            // Index 4 set to 1 switches to speed mode, whose percentages come from index 12 with
            // edges at 60/61 and 90/91.
            bike.SetBtoM(4, new byte[] { 1 });
            foreach (var (percent, level) in new[] { (60, "1"), (61, "2"), (90, "4"), (91, "5") })
            {
                bike.SetBtoM(12, new[] { (byte)percent });
                Until(() => Text.Split('\n').Contains(level), $"speed level {level} for {percent} %");
            }
        }

        [Fact]
        public void RidingAddsTheDistanceTheWheelCovers()
        {
            new RunningApp(prepare: store =>
            {
                var record = store.GetRecord(store.GetListOfDevices().Single());
                record.ResetTime = 240;
                store.AddRecord(record);
                store.LastID = record.ID;
            });
            DashboardTests.OpenDashboard();
            var bike = SimulatedBikes.All.Single();
            // The wheel stands still before the baseline is read, so only the four seconds at
            // 0x0884 (2180) should add distance. The 25–60 range allows for timing slack.
            bike.SetBtoM(3, new byte[] { 0, 0 });
            System.Threading.Thread.Sleep(1000);
            var before = Store.GetRecord(Store.GetListOfDevices().Single()).TripDistance;
            bike.SetBtoM(3, new byte[] { 0x84, 0x08 });
            System.Threading.Thread.Sleep(4000);
            bike.SetBtoM(3, new byte[] { 0, 0 });
            System.Threading.Thread.Sleep(1000);
            var ridden = Store.GetRecord(Store.GetListOfDevices().Single()).TripDistance - before;
            Assert.InRange(ridden, 25, 60);
        }
    }
}
