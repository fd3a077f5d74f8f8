using System;
using System.Globalization;
using Xamarin.Forms;

namespace EBike.Converter
{
    // bool to a colour, or to a brush of that colour when the target is a Brush
    public class BoolToColorConverter : IValueConverter
    {
        public Color TrueColor { get; set; }
        public Color FalseColor { get; set; }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Anything but a boxed true, including null, gives FalseColor.
            var color = value is bool b && b ? TrueColor : FalseColor;
            // Brush targets such as Background get a new SolidColorBrush of the chosen colour.
            if (typeof(Brush).IsAssignableFrom(targetType))
                return new SolidColorBrush(color);
            return color;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
