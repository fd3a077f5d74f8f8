/*
 * A one-way converter that returns TrueObject when the bound value, read as an integer, is
 * non-zero and at least the integer parameter, and FalseObject otherwise.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace EBike.Converter
{
    public class LevelToObjectConverter<T> : IValueConverter
    {
        public T TrueObject { get; set; }
        public T FalseObject { get; set; }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {

            // Any parse failure, including a null value or parameter, falls through to
            // FalseObject. For example, value 3 with parameter "2" gives TrueObject, and value 1
            // with "2" gives FalseObject.
            try
            {
                int level = int.Parse(value.ToString());
                int param = int.Parse(parameter.ToString());

                // Level 0 always gives FalseObject, even when the parameter is 0 or negative.
                if (level == 0)
                {
                    return FalseObject;
                }
                else
                {
                    if (level >= param)
                    {
                        return TrueObject;
                    }
                }
            }
            catch (Exception)
            {
            }

            return FalseObject;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
