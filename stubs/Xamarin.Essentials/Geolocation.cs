// Stand-in for Xamarin.Essentials (Location, Geolocation): the phone's position is the one in EBIKE_POSITION
// ("latitude,longitude", invariant culture); none when it is not set.
using System;
using System.Globalization;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public class Location
    {
        public Location(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public double Latitude { get; set; }
        public double Longitude { get; set; }
    }

    public static class Geolocation
    {
        public static Task<Location> GetLocationAsync() => Task.FromResult(Configured());

        public static Task<Location> GetLastKnownLocationAsync() => Task.FromResult(Configured());

        static Location Configured()
        {
            var text = Environment.GetEnvironmentVariable("EBIKE_POSITION");
            if (string.IsNullOrWhiteSpace(text))
                return null;
            var parts = text.Split(',');
            return new Location(double.Parse(parts[0], CultureInfo.InvariantCulture), double.Parse(parts[1], CultureInfo.InvariantCulture));
        }
    }
}
