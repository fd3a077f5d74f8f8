// Stand-in for Plugin.BLE (Plugin.BLE.Abstractions.Extensions): the scan overload taking only a cancellation token.
using System.Threading;
using System.Threading.Tasks;
using Plugin.BLE.Abstractions.Contracts;

namespace Plugin.BLE.Abstractions.Extensions
{
    public static class AdapterExtensions
    {
        public static Task StartScanningForDevicesAsync(this IAdapter adapter, CancellationToken cancellationToken)
            => adapter.StartScanningForDevicesAsync(cancellationToken: cancellationToken);
    }
}
