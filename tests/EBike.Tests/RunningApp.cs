using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using EBike.Droid;
using EBike.Model;
using EBike.Pages;
using Plugin.Settings;
using Xamarin.Forms;
using Xunit;

namespace EBike.Tests
{
    // The app started as Android starts it, with a settings folder and a bikes file of the test's own
    public sealed class RunningApp
    {
        public const string BikeName = "CYBENIA E-Bike";
        public static readonly Guid BikeId = Guid.Parse("6f1c2a3e-5b4d-4c8a-9e21-3d7f0a1b2c01");

        /// <summary>
        /// One writer serves all starts and is cleared at each one. The app writes from other
        /// threads, so reads lock it and writes go through a synchronized wrapper.
        /// </summary>
        static readonly StringWriter output = new StringWriter();

        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "ebike-test-" + Guid.NewGuid().ToString("N"));

        public RunningApp(bool bikeOn = true, bool saved = true, string answers = "", Action<DeviceSettings> prepare = null)
        {
            // the app a test before left running goes away: the user leaves the dashboard, then Android destroys the activity
            var dashboard = Application.Current?.MainPage?.Navigation.NavigationStack.OfType<MainBikePage>().FirstOrDefault();
            if (dashboard != null)
            {
                // Back is pressed only once that dashboard has loaded.
                Loaded(dashboard);
                Device.InvokeOnMainThreadAsync(() => dashboard.CustomBackButtonAction()).Wait();
                UntilShown<ListOfDevicesPage>();
            }
            var previous = Screen.Current;
            // The page left on screen gets its disappearing event, as it does when the activity
            // goes.
            if (previous != null)
                Device.InvokeOnMainThreadAsync(() => previous.SendDisappearing()).Wait();
            Directory.CreateDirectory(Folder);
            // Settings and the saved log go under Folder/data, e.g. Folder/data/EBike/log.txt.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Folder, "data"));
            var bikes = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "bikes.json"));
            // Only the exact text "on": true is replaced, so the bikes file must spell it that
            // way.
            File.WriteAllText(Path.Combine(Folder, "bikes.json"), bikeOn ? bikes : bikes.Replace("\"on\": true", "\"on\": false"));
            Environment.SetEnvironmentVariable("EBIKE_BIKES", Path.Combine(Folder, "bikes.json"));
            // Environment variables are process-wide, so a test that turned the location off must
            // not leave it off for the next one.
            Environment.SetEnvironmentVariable("EBIKE_GPS", null);
            // Each line answers one question the app asks; when no lines are left, the input has
            // ended.
            Console.SetIn(new StringReader(answers));
            lock (output)
                output.GetStringBuilder().Clear();
            Console.SetOut(TextWriter.Synchronized(output));
            // The saved bike and prepare both come before the activity is created, so the start
            // screen finds them.
            if (saved)
                Store.AddRecord(new DeviceRecord(BikeName, BikeId, "AA:BB:CC:DD:EE:01"));
            prepare?.Invoke(Store);
            var activity = new MainActivity();
            Device.InvokeOnMainThreadAsync(() => activity.PerformCreate(null)).Wait();
        }

        public static Page Shown => Screen.Current;

        // All that the app printed since it started: screens, dialogs, what the phone did
        public static string Output
        {
            get
            {
                lock (output)
                    return output.ToString();
            }
        }

        public static string Text => Screen.Render();

        /// <summary>
        /// A new DeviceSettings at each use, reading what is stored at that moment.
        /// </summary>
        public static DeviceSettings Store => new DeviceSettings(CrossSettings.Current);

        /// <summary>
        /// Polls every 50 ms; on timeout it fails and reports the screen's text.
        /// </summary>
        public static void Until(Func<bool> condition, string what, int milliseconds = 15000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > milliseconds)
                    Assert.Fail($"timed out waiting for {what}; the screen shows:\n{Text}");
                Thread.Sleep(50);
            }
        }

        // The dashboard's loading dialog is closed and the bike's data is shown
        public static void Loaded(Page dashboard) =>
            Until(() => !((ViewModels.MainBikeViewModel)dashboard.BindingContext).RunMainThreadisFinished && !Screen.Render(dashboard).Contains("FW N/A"), "the bike's data loaded");

        public static void UntilShown<TPage>() where TPage : Page => Until(() => Shown is TPage, typeof(TPage).Name);

        public static IEnumerable<Element> All(Element root) => new[] { root }.Concat(root.LogicalChildren.SelectMany(All));

        /// <summary>
        /// Searches only the page shown; First throws when nothing matches.
        /// </summary>
        public static T Find<T>(Func<T, bool> match) where T : Element => All(Shown).OfType<T>().First(match);

        // The user waits until the button is on the screen, then clicks it
        public static void Click(string text)
        {
            // Buttons render as their text in square brackets.
            Until(() => Text.Contains("[" + text + "]"), text);
            Find<Button>(b => b.Text == text && b.IsVisible).SendClicked();
        }

        // A touch on a label lands on the nearest view around it that listens for taps
        public static void TapText(string text)
        {
            Element element = Find<Label>(l => l.Text == text && l.IsVisible);
            // The label must lie inside some view that has a tap recognizer.
            while (!(element is View view && view.GestureRecognizers.OfType<TapGestureRecognizer>().Any()))
                element = element.Parent;
            Tap((View)element);
        }

        public static void Tap(View view, int taps = 1)
        {
            // Only recognizers that want exactly this many taps fire. The list is copied first, so
            // a handler that changes the recognizers does not upset the loop.
            foreach (var tap in view.GestureRecognizers.OfType<TapGestureRecognizer>().Where(t => t.NumberOfTapsRequired == taps).ToList())
                tap.SendTapped(view);
        }
    }
}
