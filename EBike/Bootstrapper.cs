/*
 * Registers the platform services (dialogs, settings, Bluetooth LE, its adapter, permissions) and
 * a factory for each view model in the default Mvvmicro container. Each view-model factory gets
 * its constructor arguments from the container through c.Get, so Initialize must run before any of
 * these types is resolved. Each view model asks only for the services its constructor takes.
 */
using Acr.UserDialogs;
using EBike.ViewModels;
using Mvvmicro;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.Permissions.Abstractions;
using Plugin.Settings.Abstractions;

namespace EBike
{
    public static class Bootstrapper
    {
        public static void Initialize()
        {
            Mvvmicro.Container.Default.Register<IUserDialogs>(c => UserDialogs.Instance, true);
            Mvvmicro.Container.Default.Register<ISettings>(c => Plugin.Settings.CrossSettings.Current, true);
            Mvvmicro.Container.Default.Register<IBluetoothLE>(c => Plugin.BLE.CrossBluetoothLE.Current, true);
            // The adapter is taken from the same CrossBluetoothLE.Current instance that is
            // registered as IBluetoothLE above.
            Mvvmicro.Container.Default.Register<IAdapter>(c => Plugin.BLE.CrossBluetoothLE.Current.Adapter, true);
            Mvvmicro.Container.Default.Register<IPermissions>(c => Plugin.Permissions.CrossPermissions.Current, true);
            Mvvmicro.Container.Default.Register(c => new ListOfDevicesViewModel(c.Get<IBluetoothLE>(), c.Get<IAdapter>(), c.Get<ISettings>(), c.Get<IUserDialogs>()), false);
            Mvvmicro.Container.Default.Register(c => new MainBikeViewModel(c.Get<IAdapter>(), c.Get<ISettings>(), c.Get<IUserDialogs>()), false);
            Mvvmicro.Container.Default.Register(c => new ScanViewModel(c.Get<IBluetoothLE>(), c.Get<IAdapter>(), c.Get<ISettings>(), c.Get<IUserDialogs>()), false);
            Mvvmicro.Container.Default.Register(c => new AddDeviceViewModel(c.Get<IAdapter>(), c.Get<ISettings>(), c.Get<IUserDialogs>()), false);
            Mvvmicro.Container.Default.Register(c => new MapViewModel(c.Get<IAdapter>(), c.Get<IUserDialogs>()), false);
            Mvvmicro.Container.Default.Register(c => new LicenseViewModel(c.Get<IAdapter>(), c.Get<IUserDialogs>()), false);
            Mvvmicro.Container.Default.Register(c => new AboutViewModel(c.Get<IAdapter>(), c.Get<IUserDialogs>()), false);
            Mvvmicro.Container.Default.Register(c => new SettingsViewModel(c.Get<IAdapter>(), c.Get<IUserDialogs>(),c.Get<ISettings>()), false);
            // HistoryViewModel is the only view model here that is built without the Bluetooth
            // adapter; it takes only the settings store.
            Mvvmicro.Container.Default.Register(c => new HistoryViewModel(c.Get<ISettings>()), false);
        
        }
    }
}
