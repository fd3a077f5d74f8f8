// Stand-in for Xamarin.Essentials (Permissions, PermissionStatus, PermissionException): the phone here grants every permission.
using System;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public enum PermissionStatus { Unknown, Denied, Disabled, Granted, Restricted }

    public class PermissionException : Exception
    {
        public PermissionException(string message) : base(message) { }
    }

    public static class Permissions
    {
        public abstract class BasePermission
        {
        }

        public class LocationWhenInUse : BasePermission
        {
        }

        public static Task<PermissionStatus> CheckStatusAsync<TPermission>() where TPermission : BasePermission, new()
            => Task.FromResult(PermissionStatus.Granted);

        /// <summary>
        /// No prompt is shown and the result never varies; Xamarin.Essentials asks the user on the
        /// device and can return Denied or another status.
        /// </summary>
        public static Task<PermissionStatus> RequestAsync<TPermission>() where TPermission : BasePermission, new()
        {
            Console.WriteLine($"[permissions] {typeof(TPermission).Name}: granted");
            return Task.FromResult(PermissionStatus.Granted);
        }
    }
}
