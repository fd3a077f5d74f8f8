// Stand-in for Xamarin.Forms (part 14: string converters used by XAML, OnPlatform, and the conversion of bound values).
// Written from the app's calls and XAML, not from Xamarin's code.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Xamarin.Forms.Shapes;

namespace Xamarin.Forms
{
    public abstract class TypeConverter
    {
        public virtual bool CanConvertFrom(Type sourceType) => sourceType == typeof(string);
        public abstract object ConvertFromInvariantString(string value);

        internal static double Number(string s, Type target)
        {
            if (double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) return d;
            throw new InvalidOperationException($"Cannot convert \"{s}\" into {target}");
        }

        internal static string[] Parts(string value)
        {
            var parts = value.Split(',').Select(p => p.Trim()).ToArray();
            if (parts.Length == 1) parts = value.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            return parts;
        }

        // A public static field or property of 'type' with that name (case-insensitive), after an optional "Type." prefix.
        internal static bool TryNamed<T>(Type type, string value, out T result)
        {
            var name = value.Trim();
            if (name.StartsWith(type.Name + ".", StringComparison.Ordinal)) name = name.Substring(type.Name.Length + 1);
            const BindingFlags flags = BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase;
            var f = type.GetField(name, flags);
            if (f != null && f.FieldType == type) { result = (T)f.GetValue(null); return true; }
            var p = type.GetProperty(name, flags);
            if (p != null && p.PropertyType == type) { result = (T)p.GetValue(null); return true; }
            result = default;
            return false;
        }
    }

    public class ColorTypeConverter : TypeConverter
    {
        /// <summary>
        /// Only the hex forms and the names of public static Color members are read here, whereas
        /// the Xamarin.Forms converter also accepts the rgb(), rgba(), hsl() and hsla() notations.
        /// </summary>
        public override object ConvertFromInvariantString(string value)
        {
            var v = value?.Trim() ?? "";
            if (v.StartsWith("#"))
            {
                var len = v.Length - 1;
                if ((len == 3 || len == 4 || len == 6 || len == 8) && v.Skip(1).All(Uri.IsHexDigit)) return Color.FromHex(v);
            }
            else if (TryNamed<Color>(typeof(Color), v, out var named)) return named;
            throw new InvalidOperationException($"Cannot convert \"{value}\" into {typeof(Color)}");
        }
    }

    public class BrushTypeConverter : TypeConverter
    {
        /// <summary>
        /// This stub reads every string as a solid colour, unlike Xamarin.Forms, whose brush
        /// converter also parses linear-gradient(...) and radial-gradient(...) strings into
        /// gradient brushes.
        /// </summary>
        public override object ConvertFromInvariantString(string value) => new SolidColorBrush((Color)new ColorTypeConverter().ConvertFromInvariantString(value));
    }

    public class ThicknessTypeConverter : TypeConverter
    {
        public override object ConvertFromInvariantString(string value)
        {
            var p = Parts(value ?? "").Select(s => Number(s, typeof(Thickness))).ToArray();
            switch (p.Length)
            {
                case 1: return new Thickness(p[0]);
                case 2: return new Thickness(p[0], p[1]);
                case 4: return new Thickness(p[0], p[1], p[2], p[3]);
            }
            throw new InvalidOperationException($"Cannot convert \"{value}\" into {typeof(Thickness)}");
        }
    }

    public class CornerRadiusTypeConverter : TypeConverter
    {
        public override object ConvertFromInvariantString(string value)
        {
            var p = Parts(value ?? "").Select(s => Number(s, typeof(CornerRadius))).ToArray();
            if (p.Length == 1) return new CornerRadius(p[0]);
            if (p.Length == 4) return new CornerRadius(p[0], p[1], p[2], p[3]);
            throw new InvalidOperationException($"Cannot convert \"{value}\" into {typeof(CornerRadius)}");
        }
    }

    public class GridLengthTypeConverter : TypeConverter
    {
        public override object ConvertFromInvariantString(string value)
        {
            var v = value?.Trim() ?? "";
            if (v.Equals("auto", StringComparison.OrdinalIgnoreCase)) return GridLength.Auto;
            if (v == "*") return GridLength.Star;
            if (v.EndsWith("*")) return new GridLength(Number(v.Substring(0, v.Length - 1), typeof(GridLength)), GridUnitType.Star);
            return new GridLength(Number(v, typeof(GridLength)));
        }
    }

    public class LayoutOptionsConverter : TypeConverter
    {
        public override object ConvertFromInvariantString(string value)
        {
            if (value != null && TryNamed<LayoutOptions>(typeof(LayoutOptions), value, out var o)) return o;
            throw new InvalidOperationException($"Cannot convert \"{value}\" into {typeof(LayoutOptions)}");
        }
    }

    public class ImageSourceConverter : TypeConverter
    {
        /// <summary>
        /// Every non-blank string becomes a file image source here, whereas Xamarin.Forms turns an
        /// absolute non-file URI such as an http address into a URI image source.
        /// </summary>
        public override object ConvertFromInvariantString(string value) => string.IsNullOrWhiteSpace(value) ? null : ImageSource.FromFile(value.Trim());
    }

    public class FontSizeConverter : TypeConverter
    {
        /// <summary>
        /// These are fixed sizes that ignore the platform and the target element, unlike
        /// Xamarin.Forms, which asks the platform for each named size through Device.GetNamedSize.
        /// </summary>
        static readonly Dictionary<string, double> Named = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
        {
            ["Default"] = 14, ["Micro"] = 10, ["Small"] = 14, ["Medium"] = 17, ["Large"] = 22,
            ["Body"] = 16, ["Header"] = 96, ["Title"] = 24, ["Subtitle"] = 16, ["Caption"] = 12,
        };

        public override object ConvertFromInvariantString(string value)
        {
            var v = value?.Trim() ?? "";
            if (v.StartsWith("NamedSize.")) v = v.Substring("NamedSize.".Length);
            if (Named.TryGetValue(v, out var size)) return size;
            return Number(v, typeof(double));
        }
    }

    public class KeyboardTypeConverter : TypeConverter
    {
        public override object ConvertFromInvariantString(string value)
        {
            if (value != null && TryNamed<Keyboard>(typeof(Keyboard), value, out var k)) return k;
            throw new InvalidOperationException($"Cannot convert \"{value}\" into {typeof(Keyboard)}");
        }
    }

    [ContentProperty(nameof(Platforms))]
    public class OnPlatform<T>
    {
        public T Default { get; set; }
        public IList<On> Platforms { get; } = new List<On>();

        public static implicit operator T(OnPlatform<T> onPlatform)
        {
            var platform = Device.RuntimePlatform;
            if (platform != null)
                foreach (var on in onPlatform.Platforms)
                    if (on.Platform != null && on.Platform.Any(p => string.Equals(p?.Trim(), platform, StringComparison.Ordinal)))
                        return ValueConversion.TryConvert(on.Value, typeof(T), out var v) ? (T)v : onPlatform.Default;
            return onPlatform.Default;
        }
    }

    public class On
    {
        public IList<string> Platform { get; set; }
        public object Value { get; set; }
    }

    // Converting a value to the type a property wants: what bindings, OnPlatform and dynamic resources need.
    static class ValueConversion
    {
        static readonly ConcurrentDictionary<(Type, string), PropertyInfo> Properties = new ConcurrentDictionary<(Type, string), PropertyInfo>();

        static readonly Dictionary<Type, TypeConverter> StringConverters = new Dictionary<Type, TypeConverter>
        {
            [typeof(Color)] = new ColorTypeConverter(),
            [typeof(Brush)] = new BrushTypeConverter(),
            [typeof(Thickness)] = new ThicknessTypeConverter(),
            [typeof(CornerRadius)] = new CornerRadiusTypeConverter(),
            [typeof(GridLength)] = new GridLengthTypeConverter(),
            [typeof(LayoutOptions)] = new LayoutOptionsConverter(),
            [typeof(ImageSource)] = new ImageSourceConverter(),
            [typeof(Keyboard)] = new KeyboardTypeConverter(),
            [typeof(Geometry)] = new PathGeometryConverter(),
        };

        public static PropertyInfo FindProperty(Type type, string name) => Properties.GetOrAdd((type, name), key =>
        {
            for (var t = key.Item1; t != null; t = t.BaseType)
            {
                var p = t.GetProperty(key.Item2, BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (p != null && p.GetIndexParameters().Length == 0) return p;
            }
            return null;
        });

        public static bool TryConvert(object value, Type target, out object result)
        {
            result = value;
            if (target == typeof(object)) return true;
            var type = Nullable.GetUnderlyingType(target) ?? target;
            if (value == null) return !target.IsValueType || type != target;
            if (type.IsInstanceOfType(value)) return true;
            try
            {
                if (type == typeof(string))
                {
                    result = value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : value.ToString();
                    return true;
                }
                if (type.IsEnum)
                {
                    if (value is string s) { if (Enum.TryParse(type, s.Trim(), true, out var e)) { result = e; return true; } return false; }
                    if (value is IConvertible) { result = Enum.ToObject(type, value); return true; }
                    return false;
                }
                if (value is string str)
                {
                    if (StringConverters.TryGetValue(type, out var conv)) { result = conv.ConvertFromInvariantString(str); return true; }
                    if (type == typeof(bool)) { result = bool.Parse(str.Trim()); return true; }
                }
                var op = FindImplicit(type, value.GetType());
                if (op != null) { result = op.Invoke(null, new[] { value }); return true; }
                if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(type))
                {
                    result = System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
                    return true;
                }
            }
            catch (Exception) { }
            result = null;
            return false;
        }

        static MethodInfo FindImplicit(Type target, Type source)
        {
            foreach (var t in new[] { target, source })
                foreach (var m in t.GetMethods(BindingFlags.Public | BindingFlags.Static))
                    if (m.Name == "op_Implicit" && target.IsAssignableFrom(m.ReturnType)
                        && m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType.IsAssignableFrom(source))
                        return m;
            return null;
        }
    }
}
