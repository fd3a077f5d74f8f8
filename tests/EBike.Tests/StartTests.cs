/*
 * Checks the start screen directly in process, and checks the app started as a separate dotnet
 * process whose console input ends. The second test also asserts that process's output lists the
 * saved bike.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace EBike.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartScreenListsTheSavedBike()
        {
            new RunningApp();
            RunningApp.UntilShown<Pages.ListOfDevicesPage>();
            RunningApp.Until(() => RunningApp.Text.Contains(RunningApp.BikeName), "the saved bike");
        }

        // The README's start, given a line that no question takes: it still ends with its input
        [Fact]
        public void TheStartEndsWhenItsInputEnds()
        {
            new RunningApp();
            // Standard input and output are redirected so the test can feed the prompt and read
            // everything the process prints.
            var start = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "EBike.Droid.dll")}\"") { RedirectStandardInput = true, RedirectStandardOutput = true };
            using var process = Process.Start(start);
            // Reading starts before writing, so a full output pipe cannot stall the process.
            var output = process.StandardOutput.ReadToEndAsync();
            process.StandardInput.WriteLine("a line no question takes");
            // Closing input is the end the process must notice; the line before it answers no
            // question.
            process.StandardInput.Close();
            var ended = process.WaitForExit(20000);
            if (!ended)
                process.Kill();
            Assert.True(ended, "the start still runs after its input ended");
            Assert.Contains(RunningApp.BikeName, output.Result);
        }
    }
}
