// Stand-in for Xamarin.Essentials (Location, Geolocation): the phone's position is the one in EBIKE_POSITION
// ("latitude,longitude", invariant culture); none when it is not set. With EBIKE_GPS=off the phone's location is
// switched off, and asking for the current position fails as it does on the phone.
using System;
using System.Globalization;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    /// <summary>
    /// Only latitude and longitude here; the Xamarin.Essentials class also carries accuracy,
    /// altitude and a timestamp.
    /// </summary>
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

    public class FeatureNotEnabledException : InvalidOperationException
    {
        public FeatureNotEnabledException(string message) : base(message) { }
    }

    public static class Geolocation
    {
        public static Task<Location> GetLocationAsync() => Environment.GetEnvironmentVariable("EBIKE_GPS") == "off"
            ? Task.FromException<Location>(new FeatureNotEnabledException("Location services are not enabled on the device."))
            : Task.FromResult(Configured());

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
