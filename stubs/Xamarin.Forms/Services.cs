// Stand-in for Xamarin.Forms (part 6: DependencyService, MessagingCenter, Command).
// Written from the app's calls and the behaviour it relies on, not from Xamarin's code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Input;

namespace Xamarin.Forms
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public class DependencyAttribute : Attribute
    {
        public DependencyAttribute(Type implementorType) { Implementor = implementorType; }
        internal Type Implementor { get; }
    }

    public enum DependencyFetchTarget { GlobalInstance, NewInstance }

    public static class DependencyService
    {
        static readonly object Gate = new object();
        static readonly HashSet<Assembly> Scanned = new HashSet<Assembly>();
        static readonly List<Type> Implementors = new List<Type>();                 // from [assembly: Dependency]
        static readonly Dictionary<Type, Type> Registered = new Dictionary<Type, Type>(); // from Register
        static readonly Dictionary<Type, object> Instances = new Dictionary<Type, object>(); // one per implementor, or registered singletons

        public static T Get<T>(DependencyFetchTarget fetchTarget = DependencyFetchTarget.GlobalInstance) where T : class
        {
            Type impl;
            lock (Gate)
            {
                if (!Registered.ContainsKey(typeof(T)) && Instances.TryGetValue(typeof(T), out var single)) return (T)single;
                impl = FindImplementor(typeof(T));
                if (impl == null) { ScanAssemblies(); impl = FindImplementor(typeof(T)); }
                if (impl == null) return null;
                if (fetchTarget == DependencyFetchTarget.GlobalInstance && Instances.TryGetValue(impl, out var existing)) return (T)existing;
            }
            var created = Activator.CreateInstance(impl, nonPublic: true);
            if (fetchTarget == DependencyFetchTarget.NewInstance) return (T)created;
            lock (Gate)
            {
                if (Instances.TryGetValue(impl, out var raced)) return (T)raced;
                Instances[impl] = created;
                return (T)created;
            }
        }

        public static void Register<T>() where T : class => Register<T, T>();

        public static void Register<T, TImpl>() where T : class where TImpl : class, T
        {
            lock (Gate) Registered[typeof(T)] = typeof(TImpl);
        }

        public static void RegisterSingleton<T>(T instance) where T : class
        {
            lock (Gate) { Registered.Remove(typeof(T)); Instances[typeof(T)] = instance; }
        }

        static Type FindImplementor(Type contract)
        {
            if (Registered.TryGetValue(contract, out var r)) return r;
            return Implementors.FirstOrDefault(contract.IsAssignableFrom);
        }

        // Assemblies load lazily, so this runs again whenever something is not found.
        static void ScanAssemblies()
        {
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (!Scanned.Add(asm)) continue;
                try
                {
                    foreach (var a in asm.GetCustomAttributes<DependencyAttribute>())
                        if (a.Implementor != null && !Implementors.Contains(a.Implementor)) Implementors.Add(a.Implementor);
                }
                catch (Exception) { }
            }
        }
    }

    public static class MessagingCenter
    {
        sealed class Subscription
        {
            public WeakReference<object> Subscriber;
            public string Message;
            public Type SenderType, ArgsType;
            public object Source;
            public Action<object, object> Callback;
        }

        static readonly List<Subscription> Subscriptions = new List<Subscription>();

        public static void Subscribe<TSender, TArgs>(object subscriber, string message, Action<TSender, TArgs> callback, TSender source = null) where TSender : class
            => Add(subscriber, message, typeof(TSender), typeof(TArgs), source, (s, a) => callback((TSender)s, (TArgs)a));

        public static void Subscribe<TSender>(object subscriber, string message, Action<TSender> callback, TSender source = null) where TSender : class
            => Add(subscriber, message, typeof(TSender), null, source, (s, a) => callback((TSender)s));

        public static void Send<TSender, TArgs>(TSender sender, string message, TArgs args) where TSender : class
            => Deliver(sender, message, typeof(TSender), typeof(TArgs), args);

        public static void Send<TSender>(TSender sender, string message) where TSender : class
            => Deliver(sender, message, typeof(TSender), null, null);

        public static void Unsubscribe<TSender, TArgs>(object subscriber, string message) where TSender : class
            => Remove(subscriber, message, typeof(TSender), typeof(TArgs));

        public static void Unsubscribe<TSender>(object subscriber, string message) where TSender : class
            => Remove(subscriber, message, typeof(TSender), null);

        static void Add(object subscriber, string message, Type senderType, Type argsType, object source, Action<object, object> callback)
        {
            if (subscriber == null) throw new ArgumentNullException(nameof(subscriber));
            if (callback == null) throw new ArgumentNullException(nameof(callback));
            // A null message is stored and matched as an empty string here. Xamarin.Forms throws
            // ArgumentNullException for a null message.
            lock (Subscriptions)
                Subscriptions.Add(new Subscription
                {
                    Subscriber = new WeakReference<object>(subscriber), Message = message ?? "", SenderType = senderType,
                    ArgsType = argsType, Source = source, Callback = callback
                });
        }

        /// <summary>
        /// This stub delivers a null sender as is. Xamarin.Forms throws ArgumentNullException for a
        /// null sender.
        /// </summary>
        static void Deliver(object sender, string message, Type senderType, Type argsType, object args)
        {
            List<Subscription> targets;
            lock (Subscriptions)
            {
                Subscriptions.RemoveAll(s => !s.Subscriber.TryGetTarget(out _));
                targets = Subscriptions.Where(s => s.Message == (message ?? "") && s.ArgsType == argsType
                                                   && s.SenderType.IsAssignableFrom(senderType)
                                                   && (s.Source == null || ReferenceEquals(s.Source, sender))).ToList();
            }
            foreach (var s in targets)
                if (s.Subscriber.TryGetTarget(out _)) s.Callback(sender, args);
        }

        static void Remove(object subscriber, string message, Type senderType, Type argsType)
        {
            lock (Subscriptions)
                Subscriptions.RemoveAll(s => s.Message == (message ?? "") && s.SenderType == senderType && s.ArgsType == argsType
                                             && s.Subscriber.TryGetTarget(out var t) && ReferenceEquals(t, subscriber));
        }
    }

    public class Command : ICommand
    {
        readonly Action<object> _execute;
        readonly Func<object, bool> _canExecute;

        public Command(Action<object> execute) { _execute = execute ?? throw new ArgumentNullException(nameof(execute)); }
        public Command(Action execute) : this(execute == null ? null : new Action<object>(_ => execute())) { }
        public Command(Action<object> execute, Func<object, bool> canExecute) : this(execute) { _canExecute = canExecute ?? throw new ArgumentNullException(nameof(canExecute)); }
        public Command(Action execute, Func<bool> canExecute)
            : this(execute == null ? null : new Action<object>(_ => execute()), canExecute == null ? null : new Func<object, bool>(_ => canExecute())) { }

        public event EventHandler CanExecuteChanged;
        public bool CanExecute(object parameter) => _canExecute == null || _canExecute(parameter);
        public void Execute(object parameter) => _execute(parameter);
        public void ChangeCanExecute() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }

    public sealed class Command<T> : Command
    {
        /// <summary>
        /// This stub casts the parameter directly in Execute, so a parameter of another type throws
        /// InvalidCastException. Xamarin.Forms Command&lt;T&gt; skips execute when the parameter is
        /// not a valid T.
        /// </summary>
        public Command(Action<T> execute) : base(o => execute(Cast(o))) { if (execute == null) throw new ArgumentNullException(nameof(execute)); }
        public Command(Action<T> execute, Func<T, bool> canExecute)
            : base(o => execute(Cast(o)), o => IsValid(o) && canExecute(Cast(o))) { }

        static bool IsValid(object o) => o == null ? !typeof(T).IsValueType || Nullable.GetUnderlyingType(typeof(T)) != null : o is T;
        static T Cast(object o) => o == null ? default(T) : (T)o;
    }
}
