// Stand-in for Plugin.Permissions: the phone here grants every permission; opening the app settings prints a line.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Plugin.Permissions.Abstractions;

namespace Plugin.Permissions.Abstractions
{
    public enum Permission { Unknown, Location, LocationWhenInUse, LocationAlways }

    public enum PermissionStatus { Denied, Disabled, Granted, Restricted, Unknown }

    public interface IPermissions
    {
        Task<PermissionStatus> CheckPermissionStatusAsync(Permission permission);
        Task<Dictionary<Permission, PermissionStatus>> RequestPermissionsAsync(params Permission[] permissions);
        bool OpenAppSettings();
    }
}

namespace Plugin.Permissions
{
    public static class CrossPermissions
    {
        public static IPermissions Current { get; } = new GrantingPermissions();
    }

    class GrantingPermissions : IPermissions
    {
        public Task<PermissionStatus> CheckPermissionStatusAsync(Permission permission) => Task.FromResult(PermissionStatus.Granted);

        /// <summary>
        /// No system prompt appears here. Plugin.Permissions shows the platform's request dialog
        /// and returns the user's choice.
        /// </summary>
        public Task<Dictionary<Permission, PermissionStatus>> RequestPermissionsAsync(params Permission[] permissions)
        {
            Console.WriteLine($"[permissions] {string.Join(", ", permissions)}: granted");
            return Task.FromResult(permissions.Distinct().ToDictionary(p => p, p => PermissionStatus.Granted));
        }

        public bool OpenAppSettings()
        {
            Console.WriteLine("[app-settings] open the app's settings");
            return true;
        }
    }
}
