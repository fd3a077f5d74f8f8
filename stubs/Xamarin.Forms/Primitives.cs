// Stand-in for Xamarin.Forms (part 8: value types and enums: Color, Brush, Thickness, GridLength, LayoutOptions, sizes).
// Written from the app's calls, not from Xamarin's code.
using System;
using System.Globalization;

namespace Xamarin.Forms
{
    public enum StackOrientation { Vertical, Horizontal }
    public enum TextAlignment { Start, Center, End }
    public enum LineBreakMode { NoWrap, WordWrap, CharacterWrap, HeadTruncation, TailTruncation, MiddleTruncation }
    [Flags] public enum FontAttributes { None = 0, Bold = 1, Italic = 2 }
    public enum TextTransform { None, Default, Lowercase, Uppercase }
    [Flags] public enum SwipeDirection { Right = 1, Left = 2, Up = 4, Down = 8 }
    public enum Aspect { AspectFit, AspectFill, Fill }
    [Flags] public enum MeasureFlags { None = 0, IncludeMargins = 1 }
    public enum LayoutAlignment { Start, Center, End, Fill }
    public enum GridUnitType { Absolute, Star, Auto }
    public enum Stretch { None, Fill, Uniform, UniformToFill }

    /// <summary>
    /// Keeps RGBA only: the library's Color also offers Hue, Saturation and Luminosity, FromHsla,
    /// and helpers such as WithAlpha, WithHue, AddLuminosity and MultiplyAlpha, none of which exist
    /// in this stub.
    /// </summary>
    public readonly struct Color : IEquatable<Color>
    {
        readonly bool _isDefault;

        public Color(double r, double g, double b, double a)
        {
            R = Clamp(r); G = Clamp(g); B = Clamp(b); A = Clamp(a);
            _isDefault = false;
        }

        public Color(double r, double g, double b) : this(r, g, b, 1) { }
        public Color(double value) : this(value, value, value, 1) { }

        Color(bool isDefault) { R = G = B = A = -1; _isDefault = isDefault; }

        static double Clamp(double v) => v < 0 ? 0 : v > 1 ? 1 : v;

        public double R { get; }
        public double G { get; }
        public double B { get; }
        public double A { get; }
        public bool IsDefault => _isDefault;

        public static Color FromRgb(int r, int g, int b) => FromRgba(r, g, b, 255);
        public static Color FromRgb(double r, double g, double b) => new Color(r, g, b, 1);
        public static Color FromRgba(int r, int g, int b, int a) => new Color(r / 255.0, g / 255.0, b / 255.0, a / 255.0);
        public static Color FromRgba(double r, double g, double b, double a) => new Color(r, g, b, a);

        public static Color FromHex(string hex)
        {
            if (hex == null) return Default;
            var h = hex.Trim().TrimStart('#');
            int N(int i) => int.Parse(h.Substring(i, 1), NumberStyles.HexNumber) * 17;
            int NN(int i) => int.Parse(h.Substring(i, 2), NumberStyles.HexNumber);
            try
            {
                switch (h.Length)
                {
                    case 3: return FromRgba(N(0), N(1), N(2), 255);
                    case 4: return FromRgba(N(1), N(2), N(3), N(0));
                    case 6: return FromRgba(NN(0), NN(2), NN(4), 255);
                    case 8: return FromRgba(NN(2), NN(4), NN(6), NN(0));
                }
            }
            catch (FormatException) { }
            return Default;
        }

        public string ToHex()
        {
            int C(double v) => (int)Math.Round(v * 255);
            return IsDefault ? "Default" : $"#{C(A):X2}{C(R):X2}{C(G):X2}{C(B):X2}";
        }

        public bool Equals(Color other) => _isDefault == other._isDefault && R == other.R && G == other.G && B == other.B && A == other.A;
        public override bool Equals(object obj) => obj is Color c && Equals(c);
        public override int GetHashCode() => HashCode.Combine(_isDefault, R, G, B, A);
        public static bool operator ==(Color a, Color b) => a.Equals(b);
        public static bool operator !=(Color a, Color b) => !a.Equals(b);
        /// <summary>
        /// Gives only A, R, G and B; the library's string also lists Hue, Saturation and
        /// Luminosity.
        /// </summary>
        public override string ToString() => IsDefault ? "[Color: Default]" : FormattableString.Invariant($"[Color: A={A}, R={R}, G={G}, B={B}]");

        public static readonly Color Default = new Color(true);
        public static readonly Color Transparent = FromRgba(255, 255, 255, 0);
        public static readonly Color Accent = FromRgb(0x33, 0xB5, 0xE5);
        public static readonly Color Aqua = FromRgb(0, 255, 255);
        public static readonly Color Beige = FromRgb(245, 245, 220);
        public static readonly Color Black = FromRgb(0, 0, 0);
        public static readonly Color Blue = FromRgb(0, 0, 255);
        public static readonly Color Brown = FromRgb(165, 42, 42);
        public static readonly Color Cyan = FromRgb(0, 255, 255);
        public static readonly Color DarkBlue = FromRgb(0, 0, 139);
        public static readonly Color DarkGray = FromRgb(169, 169, 169);
        public static readonly Color DarkGreen = FromRgb(0, 100, 0);
        public static readonly Color DarkRed = FromRgb(139, 0, 0);
        public static readonly Color Fuchsia = FromRgb(255, 0, 255);
        public static readonly Color Gold = FromRgb(255, 215, 0);
        public static readonly Color Gray = FromRgb(128, 128, 128);
        public static readonly Color Green = FromRgb(0, 128, 0);
        public static readonly Color LightBlue = FromRgb(173, 216, 230);
        public static readonly Color LightGray = FromRgb(211, 211, 211);
        public static readonly Color LightGreen = FromRgb(144, 238, 144);
        public static readonly Color Lime = FromRgb(0, 255, 0);
        public static readonly Color Magenta = FromRgb(255, 0, 255);
        public static readonly Color Maroon = FromRgb(128, 0, 0);
        public static readonly Color Navy = FromRgb(0, 0, 128);
        public static readonly Color Olive = FromRgb(128, 128, 0);
        public static readonly Color Orange = FromRgb(255, 165, 0);
        public static readonly Color Pink = FromRgb(255, 102, 255);
        public static readonly Color Purple = FromRgb(128, 0, 128);
        public static readonly Color Red = FromRgb(255, 0, 0);
        public static readonly Color Silver = FromRgb(192, 192, 192);
        public static readonly Color Teal = FromRgb(0, 128, 128);
        public static readonly Color Violet = FromRgb(238, 130, 238);
        public static readonly Color White = FromRgb(255, 255, 255);
        public static readonly Color Yellow = FromRgb(255, 255, 0);
    }

    public abstract class Brush : Element
    {
        public abstract bool IsEmpty { get; }
        public static implicit operator Brush(Color color) => new SolidColorBrush(color);
    }

    public class SolidColorBrush : Brush
    {
        public static readonly BindableProperty ColorProperty = BindableProperty.Create(nameof(Color), typeof(Color), typeof(SolidColorBrush), Color.Default);

        public SolidColorBrush() { }
        public SolidColorBrush(Color color) { Color = color; }

        public Color Color { get => (Color)GetValue(ColorProperty); set => SetValue(ColorProperty, value); }
        public override bool IsEmpty => Color.IsDefault;
        public override bool Equals(object obj) => obj is SolidColorBrush b && b.Color == Color;
        public override int GetHashCode() => Color.GetHashCode();
        public override string ToString() => Color.ToHex();
    }

    public readonly struct Thickness : IEquatable<Thickness>
    {
        public Thickness(double uniformSize) : this(uniformSize, uniformSize, uniformSize, uniformSize) { }
        public Thickness(double horizontalSize, double verticalSize) : this(horizontalSize, verticalSize, horizontalSize, verticalSize) { }
        public Thickness(double left, double top, double right, double bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }

        public double Left { get; }
        public double Top { get; }
        public double Right { get; }
        public double Bottom { get; }
        public double HorizontalThickness => Left + Right;
        public double VerticalThickness => Top + Bottom;

        public static implicit operator Thickness(double uniformSize) => new Thickness(uniformSize);

        public bool Equals(Thickness o) => Left == o.Left && Top == o.Top && Right == o.Right && Bottom == o.Bottom;
        public override bool Equals(object obj) => obj is Thickness t && Equals(t);
        public override int GetHashCode() => HashCode.Combine(Left, Top, Right, Bottom);
        public static bool operator ==(Thickness a, Thickness b) => a.Equals(b);
        public static bool operator !=(Thickness a, Thickness b) => !a.Equals(b);
        public override string ToString() => FormattableString.Invariant($"{Left},{Top},{Right},{Bottom}");
    }

    public readonly struct GridLength : IEquatable<GridLength>
    {
        public GridLength(double value) : this(value, GridUnitType.Absolute) { }

        public GridLength(double value, GridUnitType type)
        {
            if (value < 0 || double.IsNaN(value)) throw new ArgumentException("value is less than 0 or is not a number", nameof(value));
            Value = value;
            GridUnitType = type;
        }

        public double Value { get; }
        public GridUnitType GridUnitType { get; }
        public bool IsAbsolute => GridUnitType == GridUnitType.Absolute;
        public bool IsAuto => GridUnitType == GridUnitType.Auto;
        public bool IsStar => GridUnitType == GridUnitType.Star;

        public static GridLength Auto => new GridLength(1, GridUnitType.Auto);
        public static GridLength Star => new GridLength(1, GridUnitType.Star);
        public static implicit operator GridLength(double absoluteValue) => new GridLength(absoluteValue);

        public bool Equals(GridLength o) => Value == o.Value && GridUnitType == o.GridUnitType;
        public override bool Equals(object obj) => obj is GridLength g && Equals(g);
        public override int GetHashCode() => HashCode.Combine(Value, GridUnitType);
        public override string ToString() => IsAuto ? "Auto" : IsStar ? FormattableString.Invariant($"{Value}*") : Value.ToString(CultureInfo.InvariantCulture);
    }

    public readonly struct LayoutOptions : IEquatable<LayoutOptions>
    {
        public LayoutOptions(LayoutAlignment alignment, bool expands) { Alignment = alignment; Expands = expands; }
        public LayoutAlignment Alignment { get; }
        public bool Expands { get; }

        public static readonly LayoutOptions Start = new LayoutOptions(LayoutAlignment.Start, false);
        public static readonly LayoutOptions Center = new LayoutOptions(LayoutAlignment.Center, false);
        public static readonly LayoutOptions End = new LayoutOptions(LayoutAlignment.End, false);
        public static readonly LayoutOptions Fill = new LayoutOptions(LayoutAlignment.Fill, false);
        public static readonly LayoutOptions StartAndExpand = new LayoutOptions(LayoutAlignment.Start, true);
        public static readonly LayoutOptions CenterAndExpand = new LayoutOptions(LayoutAlignment.Center, true);
        public static readonly LayoutOptions EndAndExpand = new LayoutOptions(LayoutAlignment.End, true);
        public static readonly LayoutOptions FillAndExpand = new LayoutOptions(LayoutAlignment.Fill, true);

        public bool Equals(LayoutOptions o) => Alignment == o.Alignment && Expands == o.Expands;
        public override bool Equals(object obj) => obj is LayoutOptions l && Equals(l);
        public override int GetHashCode() => HashCode.Combine(Alignment, Expands);
        public override string ToString() => Alignment + (Expands ? "AndExpand" : "");
    }

    public readonly struct CornerRadius : IEquatable<CornerRadius>
    {
        public CornerRadius(double uniformRadius) : this(uniformRadius, uniformRadius, uniformRadius, uniformRadius) { }
        public CornerRadius(double topLeft, double topRight, double bottomLeft, double bottomRight)
        {
            TopLeft = topLeft; TopRight = topRight; BottomLeft = bottomLeft; BottomRight = bottomRight;
        }

        public double TopLeft { get; }
        public double TopRight { get; }
        public double BottomLeft { get; }
        public double BottomRight { get; }

        public static implicit operator CornerRadius(double uniformRadius) => new CornerRadius(uniformRadius);

        public bool Equals(CornerRadius o) => TopLeft == o.TopLeft && TopRight == o.TopRight && BottomLeft == o.BottomLeft && BottomRight == o.BottomRight;
        public override bool Equals(object obj) => obj is CornerRadius c && Equals(c);
        public override int GetHashCode() => HashCode.Combine(TopLeft, TopRight, BottomLeft, BottomRight);
    }

    /// <summary>
    /// Only width and height: the library's Size also has arithmetic operators (adding and
    /// subtracting sizes, scaling by a number) and == / != operators, which this stub lacks.
    /// </summary>
    public readonly struct Size
    {
        public Size(double width, double height) { Width = width; Height = height; }
        public double Width { get; }
        public double Height { get; }
        public bool IsZero => Width == 0 && Height == 0;
        public static readonly Size Zero = new Size(0, 0);
        public override string ToString() => FormattableString.Invariant($"{{Width={Width} Height={Height}}}");
    }

    public readonly struct SizeRequest
    {
        public SizeRequest(Size request, Size minimum) { Request = request; Minimum = minimum; }
        public SizeRequest(Size request) : this(request, request) { }
        public Size Request { get; }
        public Size Minimum { get; }
    }

    /// <summary>
    /// Only the coordinates: the library's Point also has Offset, Round, Distance and arithmetic
    /// and equality operators, which this stub lacks.
    /// </summary>
    public readonly struct Point
    {
        public Point(double x, double y) { X = x; Y = y; }
        public double X { get; }
        public double Y { get; }
        public static readonly Point Zero = new Point(0, 0);
        public override string ToString() => FormattableString.Invariant($"{{X={X} Y={Y}}}");
    }

    /// <summary>
    /// Only position and size: the library's Rectangle also derives Left, Top, Right, Bottom and
    /// Center and offers Contains, Inflate, Offset and Intersect, none of which exist here.
    /// </summary>
    public readonly struct Rectangle
    {
        public Rectangle(double x, double y, double width, double height) { X = x; Y = y; Width = width; Height = height; }
        public double X { get; }
        public double Y { get; }
        public double Width { get; }
        public double Height { get; }
    }
}
