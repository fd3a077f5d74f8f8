// Stand-in for Xamarin.Forms.Shapes (part 15: Shape, Path, Ellipse, Rectangle and path geometry with its mini-language).
// Nothing is drawn; the figures are kept. Written from the app's calls and XAML, not from Xamarin's code.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Xamarin.Forms.Shapes
{
    public abstract class Shape : View
    {
        public static readonly BindableProperty FillProperty = BindableProperty.Create(nameof(Fill), typeof(Brush), typeof(Shape), null);
        public static readonly BindableProperty StrokeProperty = BindableProperty.Create(nameof(Stroke), typeof(Brush), typeof(Shape), null);
        public static readonly BindableProperty StrokeThicknessProperty = BindableProperty.Create(nameof(StrokeThickness), typeof(double), typeof(Shape), 1d);
        public static readonly BindableProperty AspectProperty = BindableProperty.Create(nameof(Aspect), typeof(Stretch), typeof(Shape), Stretch.None);

        public Brush Fill { get => (Brush)GetValue(FillProperty); set => SetValue(FillProperty, value); }
        public Brush Stroke { get => (Brush)GetValue(StrokeProperty); set => SetValue(StrokeProperty, value); }
        public double StrokeThickness { get => (double)GetValue(StrokeThicknessProperty); set => SetValue(StrokeThicknessProperty, value); }
        public Stretch Aspect { get => (Stretch)GetValue(AspectProperty); set => SetValue(AspectProperty, value); }
    }

    public sealed class Path : Shape
    {
        public static readonly BindableProperty DataProperty = BindableProperty.Create(nameof(Data), typeof(Geometry), typeof(Path), null);
        public Geometry Data { get => (Geometry)GetValue(DataProperty); set => SetValue(DataProperty, value); }
    }

    public sealed class Ellipse : Shape { }

    public sealed class Rectangle : Shape
    {
        public static readonly BindableProperty RadiusXProperty = BindableProperty.Create(nameof(RadiusX), typeof(double), typeof(Rectangle), 0d);
        public static readonly BindableProperty RadiusYProperty = BindableProperty.Create(nameof(RadiusY), typeof(double), typeof(Rectangle), 0d);
        public double RadiusX { get => (double)GetValue(RadiusXProperty); set => SetValue(RadiusXProperty, value); }
        public double RadiusY { get => (double)GetValue(RadiusYProperty); set => SetValue(RadiusYProperty, value); }
    }

    public enum FillRule { EvenOdd, Nonzero }
    public enum SweepDirection { CounterClockwise, Clockwise }

    public abstract class Geometry : BindableObject { }

    public sealed class PathGeometry : Geometry
    {
        /// <summary>
        /// Figures here is a get-only List and FillRule is a plain auto-property. In Xamarin.Forms,
        /// Figures is a settable bindable PathFigureCollection and FillRule is also a bindable
        /// property. Here figures can only be added to the existing list, and neither member can be
        /// bound.
        /// </summary>
        public IList<PathFigure> Figures { get; } = new List<PathFigure>();
        public FillRule FillRule { get; set; } = FillRule.EvenOdd;
    }

    /// <summary>
    /// PathFigure is a plain class here with ordinary properties. In Xamarin.Forms it is a
    /// BindableObject whose StartPoint, Segments, IsClosed and IsFilled are bindable properties. In
    /// this stub a figure therefore cannot be the target of a binding and raises no
    /// property-changed notifications.
    /// </summary>
    public sealed class PathFigure
    {
        public Point StartPoint { get; set; }
        public IList<PathSegment> Segments { get; } = new List<PathSegment>();
        public bool IsClosed { get; set; }
        public bool IsFilled { get; set; } = true;
    }

    /// <summary>
    /// Segments here derive from a plain abstract class. In Xamarin.Forms, PathSegment derives from
    /// BindableObject, and the point, size and flag members of its subclasses are bindable
    /// properties. In this stub, setting them notifies nothing.
    /// </summary>
    public abstract class PathSegment { }

    public sealed class LineSegment : PathSegment
    {
        public LineSegment() { }
        public LineSegment(Point point) { Point = point; }
        public Point Point { get; set; }
    }

    public sealed class BezierSegment : PathSegment
    {
        public BezierSegment() { }
        public BezierSegment(Point point1, Point point2, Point point3) { Point1 = point1; Point2 = point2; Point3 = point3; }
        public Point Point1 { get; set; }
        public Point Point2 { get; set; }
        public Point Point3 { get; set; }
    }

    public sealed class QuadraticBezierSegment : PathSegment
    {
        public QuadraticBezierSegment() { }
        public QuadraticBezierSegment(Point point1, Point point2) { Point1 = point1; Point2 = point2; }
        public Point Point1 { get; set; }
        public Point Point2 { get; set; }
    }

    public sealed class ArcSegment : PathSegment
    {
        public Point Point { get; set; }
        public Size Size { get; set; }
        public double RotationAngle { get; set; }
        public SweepDirection SweepDirection { get; set; }
        public bool IsLargeArc { get; set; }
    }

    // The path mini-language: M L H V C S Q T A Z, absolute (upper case) and relative (lower case), F0/F1 fill rule.
    public class PathGeometryConverter : TypeConverter
    {
        public override object ConvertFromInvariantString(string value) => Parse(value ?? "");

        sealed class Scanner
        {
            readonly string _s;
            int _i;
            public Scanner(string s) { _s = s; }

            void SkipSeparators() { while (_i < _s.Length && (char.IsWhiteSpace(_s[_i]) || _s[_i] == ',')) _i++; }
            public bool AtEnd { get { SkipSeparators(); return _i >= _s.Length; } }
            public bool AtNumber { get { SkipSeparators(); return _i < _s.Length && (char.IsDigit(_s[_i]) || _s[_i] == '-' || _s[_i] == '+' || _s[_i] == '.'); } }
            public char ReadCommand() { SkipSeparators(); return _s[_i++]; }

            public double ReadNumber()
            {
                SkipSeparators();
                int start = _i;
                if (_i < _s.Length && (_s[_i] == '-' || _s[_i] == '+')) _i++;
                bool dot = false;
                while (_i < _s.Length && (char.IsDigit(_s[_i]) || (_s[_i] == '.' && !dot)))
                {
                    if (_s[_i] == '.') dot = true;
                    _i++;
                }
                if (_i < _s.Length && (_s[_i] == 'e' || _s[_i] == 'E'))
                {
                    _i++;
                    if (_i < _s.Length && (_s[_i] == '-' || _s[_i] == '+')) _i++;
                    while (_i < _s.Length && char.IsDigit(_s[_i])) _i++;
                }
                if (start == _i) throw new FormatException($"Path data: number expected at {start} in \"{_s}\"");
                return double.Parse(_s.Substring(start, _i - start), NumberStyles.Float, CultureInfo.InvariantCulture);
            }

            public bool ReadFlag()
            {
                SkipSeparators();
                if (_i < _s.Length && (_s[_i] == '0' || _s[_i] == '1')) return _s[_i++] == '1';
                throw new FormatException($"Path data: flag expected at {_i} in \"{_s}\"");
            }
        }

        static PathGeometry Parse(string data)
        {
            var geometry = new PathGeometry();
            var sc = new Scanner(data);
            PathFigure figure = null;
            Point current = Point.Zero, start = Point.Zero, lastControl = Point.Zero;
            char previous = ' ';

            while (!sc.AtEnd)
            {
                char cmd = sc.ReadCommand();
                if (cmd == 'F' || cmd == 'f') { geometry.FillRule = sc.ReadNumber() == 1 ? FillRule.Nonzero : FillRule.EvenOdd; continue; }
                bool rel = char.IsLower(cmd);
                char up = char.ToUpperInvariant(cmd);
                if (up == 'Z')
                {
                    if (figure != null) { figure.IsClosed = true; current = start; }
                    figure = null;
                    previous = 'Z';
                    continue;
                }
                bool first = true;
                do
                {
                    Point P(double x, double y) => rel ? new Point(current.X + x, current.Y + y) : new Point(x, y);
                    if (figure == null && up != 'M')
                    {
                        figure = new PathFigure { StartPoint = current };
                        geometry.Figures.Add(figure);
                        start = current;
                    }
                    switch (up)
                    {
                        case 'M':
                            if (first)
                            {
                                current = P(sc.ReadNumber(), sc.ReadNumber());
                                figure = new PathFigure { StartPoint = current };
                                geometry.Figures.Add(figure);
                                start = current;
                            }
                            else { current = P(sc.ReadNumber(), sc.ReadNumber()); figure.Segments.Add(new LineSegment(current)); }
                            break;
                        case 'L':
                            current = P(sc.ReadNumber(), sc.ReadNumber());
                            figure.Segments.Add(new LineSegment(current));
                            break;
                        case 'H':
                            var x = sc.ReadNumber();
                            current = new Point(rel ? current.X + x : x, current.Y);
                            figure.Segments.Add(new LineSegment(current));
                            break;
                        case 'V':
                            var y = sc.ReadNumber();
                            current = new Point(current.X, rel ? current.Y + y : y);
                            figure.Segments.Add(new LineSegment(current));
                            break;
                        case 'C':
                        {
                            var c1 = P(sc.ReadNumber(), sc.ReadNumber());
                            var c2 = P(sc.ReadNumber(), sc.ReadNumber());
                            var end = P(sc.ReadNumber(), sc.ReadNumber());
                            figure.Segments.Add(new BezierSegment(c1, c2, end));
                            lastControl = c2; current = end;
                            break;
                        }
                        case 'S':
                        {
                            var c1 = previous == 'C' || previous == 'S' ? Reflect(lastControl, current) : current;
                            var c2 = P(sc.ReadNumber(), sc.ReadNumber());
                            var end = P(sc.ReadNumber(), sc.ReadNumber());
                            figure.Segments.Add(new BezierSegment(c1, c2, end));
                            lastControl = c2; current = end;
                            break;
                        }
                        case 'Q':
                        {
                            var c = P(sc.ReadNumber(), sc.ReadNumber());
                            var end = P(sc.ReadNumber(), sc.ReadNumber());
                            figure.Segments.Add(new QuadraticBezierSegment(c, end));
                            lastControl = c; current = end;
                            break;
                        }
                        case 'T':
                        {
                            var c = previous == 'Q' || previous == 'T' ? Reflect(lastControl, current) : current;
                            var end = P(sc.ReadNumber(), sc.ReadNumber());
                            figure.Segments.Add(new QuadraticBezierSegment(c, end));
                            lastControl = c; current = end;
                            break;
                        }
                        case 'A':
                        {
                            var size = new Size(sc.ReadNumber(), sc.ReadNumber());
                            var angle = sc.ReadNumber();
                            var large = sc.ReadFlag();
                            var sweep = sc.ReadFlag();
                            var end = P(sc.ReadNumber(), sc.ReadNumber());
                            figure.Segments.Add(new ArcSegment
                            {
                                Point = end, Size = size, RotationAngle = angle, IsLargeArc = large,
                                SweepDirection = sweep ? SweepDirection.Clockwise : SweepDirection.CounterClockwise
                            });
                            current = end;
                            break;
                        }
                        default:
                            throw new FormatException($"Path data: unknown command '{cmd}' in \"{data}\"");
                    }
                    previous = up;
                    first = false;
                } while (sc.AtNumber);
            }
            return geometry;
        }

        static Point Reflect(Point control, Point around) => new Point(2 * around.X - control.X, 2 * around.Y - control.Y);
    }
}
