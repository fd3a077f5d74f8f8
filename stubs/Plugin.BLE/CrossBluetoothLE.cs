// Stand-in for Plugin.BLE (Plugin.BLE.CrossBluetoothLE): gives the Bluetooth LE entry point over the simulated bikes of the
// bikes file (EBIKE_BIKES, or bikes.json beside this assembly). A different bikes file path gives a new simulated world.
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Simulation;

namespace Plugin.BLE
{
    public static class CrossBluetoothLE
    {
        static readonly object gate = new object();
        static SimulatedBluetoothLE current;

        public static IBluetoothLE Current => World;

        internal static SimulatedBluetoothLE World
        {
            get
            {
                var path = BikesFile.CurrentPath();
                lock (gate)
                {
                    if (current == null || current.BikesPath != path)
                    {
                        current?.Shutdown();
                        current = new SimulatedBluetoothLE(path);
                    }
                    return current;
                }
            }
        }
    }
}
