// Stand-in for Xamarin.Forms.GoogleMaps.Map. No map is drawn: the control keeps the camera of its last move
// (CameraPosition, VisibleRegion) so a test can see where it is centred, its pins and polylines, and shows on the
// text screen one line "map centre <lat>,<lon>" plus one line per pin label. SendMapClicked is the renderer's input.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Threading.Tasks;

namespace Xamarin.Forms.GoogleMaps
{
    public class Map : View
    {
        public static readonly BindableProperty MyLocationEnabledProperty =
            BindableProperty.Create(nameof(MyLocationEnabled), typeof(bool), typeof(Map), false);
        public static readonly BindableProperty MapTypeProperty =
            BindableProperty.Create(nameof(MapType), typeof(MapType), typeof(Map), MapType.Street);

        const double EarthCircumferenceMeters = 40075016.686;

        public Map() : this(MapSpan.FromCenterAndRadius(new Position(0, 0), Distance.FromKilometers(1000))) { }

        public Map(MapSpan region) { Move(region.Center, ZoomFor(region.Radius), 0, 0, region.Radius); }

        public bool MyLocationEnabled { get => (bool)GetValue(MyLocationEnabledProperty); set => SetValue(MyLocationEnabledProperty, value); }
        public MapType MapType { get => (MapType)GetValue(MapTypeProperty); set => SetValue(MapTypeProperty, value); }

        public IList<Pin> Pins { get; } = new ObservableCollection<Pin>();
        public IList<Polyline> Polylines { get; } = new ObservableCollection<Polyline>();

        // Where the last move (MoveToRegion / AnimateCamera) left the camera.
        public CameraPosition CameraPosition { get; private set; }
        public MapSpan VisibleRegion { get; private set; }

        public event EventHandler<MapClickedEventArgs> MapClicked;

        // Input: the user tapped the map at this point.
        public void SendMapClicked(Position point) => MapClicked?.Invoke(this, new MapClickedEventArgs(point));

        public void MoveToRegion(MapSpan mapSpan, bool animate = true)
        {
            if (mapSpan == null) throw new ArgumentNullException(nameof(mapSpan));
            Move(mapSpan.Center, ZoomFor(mapSpan.Radius), CameraPosition?.Bearing ?? 0, CameraPosition?.Tilt ?? 0, mapSpan.Radius);
        }

        public Task<AnimationStatus> AnimateCamera(CameraUpdate cameraUpdate, TimeSpan? duration = null)
        {
            if (cameraUpdate == null) throw new ArgumentNullException(nameof(cameraUpdate));
            var cam = cameraUpdate.CameraPosition;
            if (cam != null) Move(cam.Target, cam.Zoom, cam.Bearing, cam.Tilt, RadiusFor(cam.Zoom));
            else if (cameraUpdate.Position.HasValue)
                Move(cameraUpdate.Position.Value, CameraPosition.Zoom, CameraPosition.Bearing, CameraPosition.Tilt, VisibleRegion.Radius);
            return Task.FromResult(AnimationStatus.Finished);
        }

        void Move(Position target, double zoom, double bearing, double tilt, Distance radius)
        {
            CameraPosition = new CameraPosition(target, zoom, bearing, tilt);
            VisibleRegion = MapSpan.FromCenterAndRadius(target, radius);
            OnPropertyChanged(nameof(CameraPosition));
            OnPropertyChanged(nameof(VisibleRegion));
        }

        static double ZoomFor(Distance radius) =>
            radius.Meters <= 0 ? 21 : Math.Max(0, Math.Min(21, Math.Log(EarthCircumferenceMeters / (2 * radius.Meters), 2)));

        static Distance RadiusFor(double zoom) => Distance.FromMeters(EarthCircumferenceMeters / Math.Pow(2, zoom) / 2);

        // What the map shows on the text screen.
        protected override IEnumerable<Element> GetLogicalChildren()
        {
            var c = CameraPosition.Target;
            yield return new Label
            {
                Text = string.Format(CultureInfo.InvariantCulture, "map centre {0:0.######},{1:0.######}", c.Latitude, c.Longitude)
            };
            foreach (var pin in Pins)
                if (!string.IsNullOrEmpty(pin?.Label)) yield return new Label { Text = pin.Label };
        }
    }
}
