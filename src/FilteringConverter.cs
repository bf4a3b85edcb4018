using System;
using System.Linq;
using System.Text;
using System.Windows.Data;

namespace Galbemex.UI.WPF
{
    /// <summary>
    /// A converter that contains a converter to convert values
    /// fetched from the view model model to a filterable value
    /// that is then converted like the display value.
    /// </summary>
    public class FilteringConverter
    {
        public FilteringConverter(IValueConverter converter, Type targetType, object converterParameter, System.Globalization.CultureInfo converterCulture)
        {
            _converter = converter;
            _targetType = targetType;
            _converterParameter = converterParameter;
            _converterCulture = converterCulture;
        }

        public object Convert(object value)
        {
            return _converter.Convert(value, _targetType, _converterParameter, _converterCulture);
        }

        private IValueConverter _converter;
        private object _converterParameter;
        private System.Globalization.CultureInfo _converterCulture;
        private Type _targetType;
    }
}
