using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Data;

namespace Galbemex.UI.WPF
{
    /// <summary>
    /// Shows a column's values through its FilterCell.TranslationDictionary (value to display
    /// text) and turns a typed display text back into its value. Entries not in the dictionary
    /// pass unchanged.
    /// </summary>
    internal class InternalTranslationConverter : IValueConverter
    {
        private readonly Dictionary<string, string> _translations;

        public InternalTranslationConverter(Dictionary<string, string> translations)
        {
            _translations = translations;
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string translation;
            if (value != null && _translations.TryGetValue(value.ToString(), out translation))
            {
                return translation;
            }

            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var text = value as string;
            var entry = _translations.FirstOrDefault(t => string.Equals(t.Value, text, StringComparison.CurrentCultureIgnoreCase));
            return entry.Key ?? value;
        }
    }
}
