using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;

namespace Galbemex.UI.WPF.Converters
{
    /// <summary>
    /// A value converter whose conversion is a delegate. ConvertBack is not supported.
    /// </summary>
    public class DelegateValueConverter : IValueConverter
    {
        private readonly Func<object, Type, object, CultureInfo, object> _convert;

        public DelegateValueConverter(Func<object, Type, object, CultureInfo, object> convert)
        {
            _convert = convert;
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return _convert(value, targetType, parameter, culture);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Gives the clip geometry of an adorner layer: the bounds of the clipping region, in the
    /// coordinates of the adorner decorator. Takes the region's ActualWidth and ActualHeight.
    /// </summary>
    public class RectConverter : IMultiValueConverter
    {
        private readonly AdornerDecorator _decorator;
        private readonly FrameworkElement _clippingRegion;

        public RectConverter(AdornerDecorator decorator, FrameworkElement clippingRegion)
        {
            _decorator = decorator;
            _clippingRegion = clippingRegion;
        }

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (_clippingRegion == null || !(values[0] is double) || !(values[1] is double))
                return null;
            var origin = _clippingRegion.TranslatePoint(new Point(), _decorator);
            return new RectangleGeometry(new Rect(origin, new Size((double)values[0], (double)values[1])));
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Gives the horizontal translation that keeps an element in place inside a scroll viewer while
    /// the viewer scrolls. Takes the content's horizontal offset, the viewport width and the extent
    /// width.
    /// </summary>
    public class ScrollTransformConverter : IMultiValueConverter
    {
        private readonly FrameworkElement _element;

        public ScrollTransformConverter(ScrollViewer scrollViewer, FrameworkElement element)
        {
            _element = element;
        }

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(values[0] is double) || !(values[1] is double) || !(values[2] is double))
                return 0.0;
            var offset = (double)values[0];
            // An element that is right-aligned keeps to the right edge of the viewport.
            if (_element != null && _element.HorizontalAlignment == HorizontalAlignment.Right)
                return offset + (double)values[1] - (double)values[2];
            return offset;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Keeps an element with ScrollingGrid.FreezeAlignment in place while its scroll viewer scrolls.
    /// </summary>
    public class FreezeOffsetConverter : ScrollTransformConverter
    {
        public FreezeOffsetConverter(ScrollViewer scrollViewer, FrameworkElement element)
            : base(scrollViewer, element)
        {
        }
    }
}
