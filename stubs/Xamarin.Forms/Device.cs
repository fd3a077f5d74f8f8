// Stand-in for Xamarin.Forms (part 5: Device and the main (UI) thread with its dispatcher and timers).
// Written from the app's calls and the behaviour it relies on, not from Xamarin's code.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace Xamarin.Forms
{
    public static class Device
    {
        public const string Android = "Android";
        public const string iOS = "iOS";

        static string s_platform;

        // Set by the platform's Forms.Init; null before (reading it never throws).
        public static string RuntimePlatform { get => Volatile.Read(ref s_platform); internal set => Volatile.Write(ref s_platform, value); }

        public static bool IsInvokeRequired => !UiThread.IsCurrent;

        public static void BeginInvokeOnMainThread(Action action)
        {
            if (action == null) throw new ArgumentNullException(nameof(action));
            // Exceptions from the action are printed and swallowed, whereas in Xamarin.Forms an
            // exception thrown on the UI thread goes unhandled and ends the app.
            UiThread.Post(action);
        }

        /// <summary>
        /// When the caller is already on the main thread, the work runs at once, before these
        /// methods return, whereas Xamarin.Forms always queues it through BeginInvokeOnMainThread.
        /// </summary>
        public static Task InvokeOnMainThreadAsync(Action action) => UiThread.InvokeAsync(action);
        public static Task<T> InvokeOnMainThreadAsync<T>(Func<T> func) => UiThread.InvokeAsync(func);
        public static Task InvokeOnMainThreadAsync(Func<Task> funcTask) => UiThread.InvokeAsync(funcTask).Unwrap();
        public static Task<T> InvokeOnMainThreadAsync<T>(Func<Task<T>> funcTask) => UiThread.InvokeAsync(funcTask).Unwrap();

        // Calls the callback on the main thread every interval while it returns true.
        public static void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            if (callback == null) throw new ArgumentNullException(nameof(callback));
            UiThread.AddTimer(interval, callback);
        }

        /// <summary>
        /// Nothing is opened: the URI is only written to standard output, whereas Xamarin.Forms
        /// hands it to the platform to open.
        /// </summary>
        public static void OpenUri(Uri uri) => Console.Out.WriteLine($"[open] {uri}");
    }

    // The one main thread: a dedicated background thread, started on first use, running posted work and timers
    // in order, with a SynchronizationContext so that 'await' in handlers comes back to it.
    static class UiThread
    {
        sealed class TimerEntry { public long Due; public TimeSpan Interval; public Func<bool> Callback; }

        sealed class Context : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => Enqueue(() => d(state));
            public override void Send(SendOrPostCallback d, object state)
            {
                if (IsCurrent) d(state);
                else InvokeAsync(() => d(state)).GetAwaiter().GetResult();
            }
            public override SynchronizationContext CreateCopy() => this;
        }

        static readonly object Gate = new object();
        static readonly Queue<Action> Work = new Queue<Action>();
        static readonly List<TimerEntry> Timers = new List<TimerEntry>();
        static readonly Stopwatch Clock = Stopwatch.StartNew();
        static Thread s_thread;

        public static SynchronizationContext SyncContext { get; } = new Context();

        static Thread EnsureStarted()
        {
            var t = Volatile.Read(ref s_thread);
            if (t != null) return t;
            lock (Gate)
            {
                if (s_thread == null)
                {
                    var thread = new Thread(Loop) { IsBackground = true, Name = "Xamarin.Forms main thread" };
                    thread.Start();
                    Volatile.Write(ref s_thread, thread);
                }
                return s_thread;
            }
        }

        public static bool IsCurrent => ReferenceEquals(Thread.CurrentThread, EnsureStarted());

        static void Enqueue(Action a)
        {
            EnsureStarted();
            lock (Gate) { Work.Enqueue(a); Monitor.PulseAll(Gate); }
        }

        // Fire and forget: exceptions are printed to stderr and swallowed.
        public static void Post(Action a) => Enqueue(() => Guard(a, "posted action"));

        public static void AddTimer(TimeSpan interval, Func<bool> callback)
        {
            EnsureStarted();
            lock (Gate)
            {
                Timers.Add(new TimerEntry { Due = Clock.ElapsedMilliseconds + Math.Max(0, (long)interval.TotalMilliseconds), Interval = interval, Callback = callback });
                Monitor.PulseAll(Gate);
            }
        }

        public static Task InvokeAsync(Action a)
        {
            if (IsCurrent)
            {
                try { a(); return Task.CompletedTask; }
                catch (Exception ex) { return Task.FromException(ex); }
            }
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            Enqueue(() => { try { a(); tcs.SetResult(true); } catch (Exception ex) { tcs.SetException(ex); } });
            return tcs.Task;
        }

        public static Task<T> InvokeAsync<T>(Func<T> f)
        {
            if (IsCurrent)
            {
                try { return Task.FromResult(f()); }
                catch (Exception ex) { return Task.FromException<T>(ex); }
            }
            var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            Enqueue(() => { try { tcs.SetResult(f()); } catch (Exception ex) { tcs.SetException(ex); } });
            return tcs.Task;
        }

        // Runs on the main thread and waits; exceptions reach the caller.
        public static void Run(Action a)
        {
            if (IsCurrent) a();
            else InvokeAsync(a).GetAwaiter().GetResult();
        }

        public static T Run<T>(Func<T> f) => IsCurrent ? f() : InvokeAsync(f).GetAwaiter().GetResult();

        static void Guard(Action a, string what)
        {
            try { a(); }
            catch (Exception ex) { Console.Error.WriteLine($"[main thread] unhandled exception in {what}: {ex}"); }
        }

        static void Loop()
        {
            SynchronizationContext.SetSynchronizationContext(SyncContext);
            while (true)
            {
                Action work = null;
                TimerEntry timer = null;
                lock (Gate)
                {
                    while (true)
                    {
                        if (Work.Count > 0) { work = Work.Dequeue(); break; }
                        long now = Clock.ElapsedMilliseconds;
                        TimerEntry next = null;
                        foreach (var t in Timers) if (next == null || t.Due < next.Due) next = t;
                        if (next != null && next.Due <= now) { timer = next; Timers.Remove(next); break; }
                        Monitor.Wait(Gate, next == null ? Timeout.Infinite : (int)Math.Min(int.MaxValue, next.Due - now));
                    }
                }
                if (work != null) { Guard(work, "main thread work"); continue; }
                bool again = false;
                try { again = timer.Callback(); }
                catch (Exception ex) { Console.Error.WriteLine($"[main thread] unhandled exception in timer callback (timer stopped): {ex}"); }
                if (again)
                    lock (Gate)
                    {
                        timer.Due = Clock.ElapsedMilliseconds + Math.Max(0, (long)timer.Interval.TotalMilliseconds);
                        Timers.Add(timer);
                    }
            }
        }
    }
}
