// Stand-in for Plugin.BLE: the simulated world behind it (not part of Plugin.BLE's API). The bikes come from a JSON file:
// the path in EBIKE_BIKES, or bikes.json beside this assembly. Tests and runs switch bikes off/on and look at their
// characteristics through SimulatedBikes.All; editing "on" in the file (checked about once a second) does the same.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Plugin.BLE.Simulation
{
    public static class SimulatedBikes
    {
        public static IReadOnlyList<SimulatedBike> All => CrossBluetoothLE.World.Bikes;
    }

    public sealed class SimulatedBike
    {
        // MtoB position -> BtoM index it changes (0 mode, 6 light bit 0, 7 wheel size, 8 assist level speed, 9 assist level current).
        static readonly int[] mtobToBtoM = { 4, -1, -1, -1, -1, -1, 6, 7, 12, 13 };

        internal readonly object Gate = new object();
        internal SimulatedDevice Device;
        readonly byte[][] initial;
        byte[][] btom;
        readonly byte[][] lastWrites = new byte[SimulatedDevice.MtoBIds.Length][];
        bool isOn;

        internal SimulatedBike(BikeEntry entry)
        {
            Id = entry.Id;
            Name = entry.Name;
            Address = entry.Address;
            Rssi = entry.Rssi;
            isOn = entry.On;
            initial = entry.Btom.Select(v => v.Select(Convert.ToByte).ToArray()).ToArray();
            btom = initial.Select(v => (byte[])v.Clone()).ToArray();
        }

        public Guid Id { get; }
        public string Name { get; }
        internal string Address { get; }
        internal int Rssi { get; }

        public bool IsOn { get { lock (Gate) return isOn; } }

        public void SwitchOff()
        {
            bool lost;
            lock (Gate)
            {
                isOn = false;
                lost = Device.DropLink();
            }
            if (lost)
                Device.RaiseConnectionLost();
        }

        // A controller switched on starts again from its initial state
        public void SwitchOn()
        {
            lock (Gate)
            {
                isOn = true;
                btom = initial.Select(v => (byte[])v.Clone()).ToArray();
            }
        }

        public byte[] GetBtoM(int index)
        {
            lock (Gate)
                return (byte[])btom[index].Clone();
        }

        public void SetBtoM(int index, byte[] value)
        {
            lock (Gate)
                btom[index] = (byte[])value.Clone();
            Device.Notify(index);
        }

        public byte[] LastWrite(int mtobIndex)
        {
            lock (Gate)
                return (byte[])lastWrites[mtobIndex]?.Clone();
        }

        internal void Write(int mtobIndex, byte[] data)
        {
            int target = mtobToBtoM[mtobIndex];
            bool changed = false;
            lock (Gate)
            {
                lastWrites[mtobIndex] = (byte[])data.Clone();
                if (target >= 0 && data.Length > 0)
                {
                    var value = (byte[])btom[target].Clone();
                    value[0] = mtobIndex == 6 ? (byte)((value[0] & ~1) | (data[0] & 1)) : data[0];
                    changed = !value.SequenceEqual(btom[target]);
                    btom[target] = value;
                }
            }
            if (changed)
                Device.Notify(target);
        }
    }

    class BikeEntry
    {
        public string Name { get; set; }
        public Guid Id { get; set; }
        public string Address { get; set; }
        public bool On { get; set; }
        public int Rssi { get; set; }
        public int[][] Btom { get; set; }
    }

    static class BikesFile
    {
        static readonly JsonSerializerOptions options = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
        };

        public static string CurrentPath()
        {
            var configured = Environment.GetEnvironmentVariable("EBIKE_BIKES");
            if (!string.IsNullOrEmpty(configured))
                return Path.GetFullPath(configured);
            var beside = Path.Combine(AppContext.BaseDirectory, "bikes.json");
            return File.Exists(beside) ? beside : Path.Combine(Path.GetDirectoryName(typeof(BikesFile).Assembly.Location), "bikes.json");
        }

        public static List<BikeEntry> Read(string path)
        {
            var bikes = JsonSerializer.Deserialize<List<BikeEntry>>(File.ReadAllText(path), options);
            foreach (var bike in bikes)
                if (bike.Btom == null || bike.Btom.Length != SimulatedDevice.BtoMIds.Length)
                    throw new InvalidDataException($"{path}: bike '{bike.Name}' needs {SimulatedDevice.BtoMIds.Length} btom entries");
            return bikes;
        }
    }
}
