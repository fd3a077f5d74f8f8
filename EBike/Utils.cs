/*
 * Checks runtime permissions through the Plugin.Permissions cross-platform API and requests them
 * when they are not granted. If a permission is still refused, it shows an alert on the current
 * main page offering to open the app's settings page. Both overloads follow the same path: read
 * the status, request when it is not Granted, then prompt if the result is still not Granted. Each
 * returns the last known status without waiting for the user to change settings, so a caller must
 * check the permission again later.
 */
using System;
using System.Threading.Tasks;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using Xamarin.Forms;

namespace EBike
{
    public static class Utils
    {
        /*
        check the given permissions are also granted on the current device, when not they will be requested
        */
        public static async Task<PermissionStatus> CheckPermissions(Plugin.Permissions.Abstractions.Permission permission)
        {
            // This pre-prompt status is returned when no request is made or when the request
            // result lacks this permission.
            var permissionStatus = await CrossPermissions.Current.CheckPermissionStatusAsync(permission);
            var requestPermission = false;
            if (permissionStatus == PermissionStatus.Denied)
            {
                // On iOS a denied permission is not requested again; the user is only pointed to
                // Settings, and Denied is returned.
                if (Device.RuntimePlatform == Device.iOS)
                {
                    var title = $"{permission} Permission";
                    var question = $"To use this plugin the {permission} permission is required. Please go into Settings and turn on {permission} for the app.";
                    var positive = "Settings";
                    var negative = "Maybe Later";
                    // With no Application or MainPage the null-conditional gives null, and the
                    // method returns without prompting.
                    var task = Application.Current?.MainPage?.DisplayAlert(title, question, positive, negative);
                    if (task == null)
                        return permissionStatus;

                    var result = await task;
                    if (result)
                        CrossPermissions.Current.OpenAppSettings();

                    return permissionStatus;
                }
                requestPermission = true;

            }

            // Any status other than Granted, such as Unknown or a non-iOS Denied, leads to a
            // request.
            if (requestPermission || permissionStatus != PermissionStatus.Granted)
            {
                var permissionResult = await CrossPermissions.Current.RequestPermissionsAsync(permission);
                // If the result dictionary lacks the permission, the status from before the
                // request is returned.
                if (!permissionResult.ContainsKey(permission))
                    return permissionStatus;

                permissionStatus = permissionResult[permission];
                // The request result is returned even when the user taps Settings, because the
                // alert does not wait for the settings change.
                if (permissionResult[permission] != PermissionStatus.Granted)
                {
                    permissionStatus = permissionResult[permission];
                    var title = $"{permission} Permission";
                    var question = $"To use the plugin the {permission} permission is required.";
                    var positive = "Settings";
                    var negative = "Cancel";
                    var task = Application.Current?.MainPage?.DisplayAlert(title, question, positive, negative);
                    if (task == null)
                        return permissionStatus;

                    var result = await task;
                    if (result)
                        CrossPermissions.Current.OpenAppSettings();

                    return permissionStatus;
                }
            }

            return permissionStatus;
        }
        /*
        check the given permissions are also granted on the current device, when not they will be requested
        */
        public static async Task<PermissionStatus> CheckPermissions(Plugin.Permissions.Abstractions.Permission[] permissions)
        {
            // The array must hold at least two entries, and only the first two are checked here
            // and looked up in the result.
            var permissionStatus = await CrossPermissions.Current.CheckPermissionStatusAsync(permissions[0]);
            var permissionStatus2 = await CrossPermissions.Current.CheckPermissionStatusAsync(permissions[1]);


            var requestPermission = false;
            // Unlike the single-permission overload, Denied leads to a request on every platform,
            // with no iOS-only branch.
            if (permissionStatus == PermissionStatus.Denied || permissionStatus2 ==PermissionStatus.Denied)
            {
                
                requestPermission = true;
            }

            if (requestPermission || permissionStatus != PermissionStatus.Granted || permissionStatus2 != PermissionStatus.Granted)
            {
                var permissionResult = await CrossPermissions.Current.RequestPermissionsAsync(permissions);
                // Falls back to the first pre-request status unless it was Granted, in which case
                // the second's is used.
                if (!permissionResult.ContainsKey(permissions[0]) || !permissionResult.ContainsKey(permissions[1]))
                    return permissionStatus != PermissionStatus.Granted ? permissionStatus : permissionStatus2;

                // One status stands for both: the first result if it is not Granted, otherwise the
                // second's. For example, first Granted and second Denied yields Denied, and both
                // Granted yields Granted.
                permissionStatus = permissionResult[permissions[0]] != PermissionStatus.Granted ? permissionResult[permissions[0]] : permissionResult[permissions[1]];

                if (permissionResult[permissions[0]] != PermissionStatus.Granted || permissionResult[permissions[1]] != PermissionStatus.Granted)
                {
                    string deniedFirst = (permissionResult[permissions[0]] != PermissionStatus.Granted) ? permissions[0].ToString() : "";
                    string deniedSecond = (permissionResult[permissions[1]] != PermissionStatus.Granted) ? permissions[1].ToString() : "";
                    // Joins the refused names for the alert text: two refusals give "A and B", and
                    // a single refusal gives just its name.
                    string deniedNames = deniedFirst+((deniedFirst.Length > 0 && deniedSecond.Length > 0) ? " and " : "")+deniedSecond;

                    var title = $"{deniedNames} Permission";
                    var question = $"To use the plugin the {deniedNames} permission is required.";
                    var positive = "Settings";
                    var negative = "Cancel";
                    var task = Application.Current?.MainPage?.DisplayAlert(title, question, positive, negative);
                    if (task == null)
                        return permissionStatus;

                    var result = await task;
                    if (result)
                        CrossPermissions.Current.OpenAppSettings();

                    return permissionStatus;
                }
            }

            return permissionStatus;
        }
    }

}
