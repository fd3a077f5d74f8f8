// Stand-in for Plugin.Vibrate: the phone's vibration is a console line here.
using System;
using Plugin.Vibrate.Abstractions;

namespace Plugin.Vibrate.Abstractions
{
    public interface IVibrate
    {
        void Vibration(TimeSpan? duration = null);
    }
}

namespace Plugin.Vibrate
{
    public static class CrossVibrate
    {
        public static IVibrate Current { get; } = new ConsoleVibrate();
    }

    class ConsoleVibrate : IVibrate
    {
        /// <summary>
        /// Only prints the duration; a null one is shown as 500 ms.
        /// </summary>
        public void Vibration(TimeSpan? duration = null)
            => Console.WriteLine($"[vibrate] {(duration ?? TimeSpan.FromMilliseconds(500)).TotalMilliseconds} ms");
    }
}
