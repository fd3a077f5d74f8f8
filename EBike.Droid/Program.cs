using System;
using System.IO;
using System.IO.Pipes;
using Xamarin.Forms;

namespace EBike.Droid
{
    // What Android does at launch: create the launcher activity, run its lifecycle on the main thread,
    // and keep the process (timers, dispatcher) alive; here until standard input ends, each line read
    // handed on to the questions, which read it when they are asked
    public static class Program
    {
        public static void Main(string[] args)
        {
            var input = Console.In;
            // Standard input is replaced by this pipe before the activity starts, so any reader of
            // Console.In only gets the lines forwarded below.
            var answers = new AnonymousPipeServerStream(PipeDirection.Out);
            Console.SetIn(new StreamReader(new AnonymousPipeClientStream(PipeDirection.In, answers.ClientSafePipeHandle)));
            var activity = new MainActivity();
            // Blocks until OnCreate has finished on the main thread, before any input is
            // forwarded.
            Device.InvokeOnMainThreadAsync(() => activity.PerformCreate(null)).Wait();
            // AutoFlush hands each line to the reader as soon as it is written.
            var writer = new StreamWriter(answers) { AutoFlush = true };
            for (var line = input.ReadLine(); line != null; line = input.ReadLine())
                writer.WriteLine(line);
        }
    }
}
