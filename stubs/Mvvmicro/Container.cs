// Stand-in for Mvvmicro (Container, IContainer): a small service container written from the EBike app's calls.
// Register<T>(factory, true) keeps one instance made lazily on the first Get; false calls the factory on each Get.
using System;
using System.Collections.Generic;

namespace Mvvmicro
{
    public interface IContainer
    {
        void Register<T>(Func<IContainer, T> factory, bool isInstance = false);
        T Get<T>();
    }

    public class Container : IContainer
    {
        public static IContainer Default { get; } = new Container();

        readonly Dictionary<Type, Func<object>> factories = new Dictionary<Type, Func<object>>();

        public void Register<T>(Func<IContainer, T> factory, bool isInstance = false)
        {
            Func<object> make;
            if (isInstance)
            {
                var lazy = new Lazy<object>(() => factory(this));
                make = () => lazy.Value;
            }
            else
                make = () => factory(this);
            lock (factories)
                factories[typeof(T)] = make;
        }

        public T Get<T>()
        {
            Func<object> make;
            lock (factories)
                if (!factories.TryGetValue(typeof(T), out make))
                    throw new KeyNotFoundException("Mvvmicro: no registration for " + typeof(T).FullName);
            return (T)make();
        }
    }
}
