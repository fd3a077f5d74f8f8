using System;
using System.Linq;
using Acr.UserDialogs;
using EBike.Utilities;
using EBike.ViewModels;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using Plugin.Vibrate;
using TTGSnackBar;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.GoogleMaps;
using Xamarin.Forms.Xaml;
using Plugin.Settings;
using ProgressRingControl.Forms.Plugin;

namespace EBike.Pages
{
    public partial class MapPage : BasePage
    {
        async void CenterLocation(Position position)
        {
            try
            {
                if (AreWeMoved(PreviousPosition, position))
                {
                    PreviousPosition = new Position(position.Latitude, position.Longitude);
                    MyMap.MoveToRegion(MapSpan.FromCenterAndRadius(position, Distance.FromMeters(200.0)), true);
                }
            }
            catch (Exception)
            {
            }
        }

        async void BikeMoved(Position position)
        {
            try
            {
                if(MyMap.Pins.Count != 1 && MyMap.Polylines != null && MyMap.Polylines?.Count <=1)
                {
                    try
                    {
                        
                        MyMap.MoveToRegion(MapSpan.FromCenterAndRadius(position, Distance.FromMeters(200.0)), true);
                        var oldtime = MyMap.Polylines?.FirstOrDefault()?.Positions?.FirstOrDefault();
                        MyMap.Polylines?.FirstOrDefault()?.Positions?.Remove(oldtime.Value);
                        var first = MyMap.Polylines[0].Positions[0];
                        var last = MyMap.Polylines[0].Positions[1];
                        var bearing = CalcBearing(first, last);
                        Location point = new Location(MyMap.Polylines[0].Positions[1].Latitude, MyMap.Polylines[0].Positions[1].Longitude);
                        await MyMap.AnimateCamera(CameraUpdateFactory.NewCameraPosition(new CameraPosition(new Position(MyMap.Polylines[0].Positions[0].Latitude, MyMap.Polylines[0].Positions[0].Longitude), (double)ZoomLevel, bearing, 60.0)), TimeSpan.FromSeconds(1.0));
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
