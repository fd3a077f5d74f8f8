using System;
using System.Threading;
using Xamarin.Forms;

namespace EBike.Droid
{
    // What Android does at launch: create the launcher activity, run its lifecycle on the main thread,
    // and keep the process (timers, dispatcher) alive; here until standard input ends
    public static class Program
    {
        public static void Main(string[] args)
        {
            var activity = new MainActivity();
            Device.InvokeOnMainThreadAsync(() => activity.PerformCreate(null)).Wait();
            while (Console.In.Peek() != -1)
                Thread.Sleep(200);
        }
    }
}
