// Stand-in for Xamarin.Forms.GoogleMaps' value types: Position, Distance, MapSpan, CameraPosition, CameraUpdate(Factory),
// Pin, PinType, Polyline, MapType, AnimationStatus, MapClickedEventArgs.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;

namespace Xamarin.Forms.GoogleMaps
{
    // Immutable; the constructor's parameter names match the properties so Newtonsoft.Json can read it back.
    public struct Position : IEquatable<Position>
    {
        public Position(double latitude, double longitude)
        {
            // Only latitude is clamped here: a longitude of 190 stays 190, whereas the library's
            // Position also clamps longitude into -180..180.
            Latitude = Math.Min(Math.Max(latitude, -90.0), 90.0);
            Longitude = longitude;
        }

        public double Latitude { get; }
        public double Longitude { get; }

        public bool Equals(Position other) => Latitude.Equals(other.Latitude) && Longitude.Equals(other.Longitude);
        public override bool Equals(object obj) => obj is Position p && Equals(p);
        public override int GetHashCode() => HashCode.Combine(Latitude, Longitude);
        public static bool operator ==(Position a, Position b) => a.Equals(b);
        public static bool operator !=(Position a, Position b) => !a.Equals(b);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1}", Latitude, Longitude);
    }

    public struct Distance
    {
        public Distance(double meters) { Meters = meters; }
        public double Meters { get; }
        public double Kilometers => Meters / 1000.0;
        public static Distance FromMeters(double meters) => new Distance(meters);
        public static Distance FromKilometers(double kilometers) => new Distance(kilometers * 1000.0);
    }

    public sealed class MapSpan
    {
        /// <summary>
        /// Centre and radius are stored exactly as given; the library's MapSpan is built from a
        /// centre plus latitude and longitude degree spans and derives its Radius from them.
        /// </summary>
        public MapSpan(Position center, Distance radius) { Center = center; Radius = radius; }
        public Position Center { get; }
        public Distance Radius { get; }
        public static MapSpan FromCenterAndRadius(Position center, Distance radius) => new MapSpan(center, radius);
    }

    public sealed class CameraPosition
    {
        public CameraPosition(Position target, double zoom, double bearing = 0, double tilt = 0)
        {
            Target = target; Zoom = zoom; Bearing = bearing; Tilt = tilt;
        }

        public Position Target { get; }
        public double Zoom { get; }
        public double Bearing { get; }
        public double Tilt { get; }
    }

    public sealed class CameraUpdate
    {
        internal CameraUpdate(Position? position, CameraPosition cameraPosition) { Position = position; CameraPosition = cameraPosition; }
        public Position? Position { get; }
        public CameraPosition CameraPosition { get; }
    }

    public static class CameraUpdateFactory
    {
        public static CameraUpdate NewPosition(Position position) => new CameraUpdate(position, null);
        public static CameraUpdate NewCameraPosition(CameraPosition cameraPosition) => new CameraUpdate(cameraPosition.Target, cameraPosition);
    }

    public enum AnimationStatus { Canceled, Finished }

    public enum MapType { Street, Satellite, Hybrid, Terrain, None }

    public enum PinType { Generic, Place, SavedPin, SearchResult }

    public class Pin
    {
        public string Label { get; set; }
        public string Address { get; set; }
        public Position Position { get; set; }
        public PinType Type { get; set; }
        public object Tag { get; set; }
    }

    public class Polyline
    {
        public IList<Position> Positions { get; } = new ObservableCollection<Position>();
        public Color StrokeColor { get; set; } = Color.Blue;
        public float StrokeWidth { get; set; } = 1f;
        public object Tag { get; set; }
    }

    public sealed class MapClickedEventArgs : EventArgs
    {
        public MapClickedEventArgs(Position point) { Point = point; }
        public Position Point { get; }
    }
}
