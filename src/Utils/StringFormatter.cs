/*
 * A multi-value converter in which the first bound value is a format string and the rest are its
 * arguments, so the values "{0} of {1}", 3, 10 yield "3 of 10".
 */
using System;
using System.Linq;
using System.Windows.Data;

namespace Galbemex.UI.WPF.Utils
{
    public class StringFormatter : IMultiValueConverter
    {
        // values[0] : StringFormat
        // values[1] : Value [optional]
        // values[2] : Value [optional]
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var result = string.Empty;

            // A null or empty array, or a first value that is not a string, yields an empty string
            // rather than null.
            if (values != null && values.Length >= 1)
            {
                var format = values[0] as string;
                if (format != null)
                {
                    if (values.Length > 1)
                    {
                        var paramValues = values.Skip(1).ToArray();
                        // string.Format uses the current culture, not the culture argument, and
                        // throws FormatException if the format refers to more arguments than were
                        // bound.
                        result = string.Format(format, paramValues);
                    }
                    else if (values.Length == 1)
                        result = format;
                }
            }
            return result;
        }

        /// <summary>
        /// Only one-way binding is possible; converting back throws NotSupportedException.
        /// </summary>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
