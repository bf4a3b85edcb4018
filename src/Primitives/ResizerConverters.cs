/*
 * One-way converters that turn a ResizeDirection into the resize grip's alignment and mouse
 * cursor, so a template can place and style the grip for the chosen corner. Both converters return
 * UnsetValue from ConvertBack, and also for any direction or orientation their switch does not
 * match.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Galbemex.UI.WPF.Primitives
{
    public sealed class GripAlignmentConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The parameter must be an actual Orientation value, since it is cast rather than
            // parsed, and it chooses the axis. Horizontally, east directions align Right and the
            // others Left; vertically, north directions align Top and the others Bottom. For
            // example, NorthWest gives Left for Horizontal and Top for Vertical.
            var orientation = (Orientation)parameter;
            ResizeDirection resizeDirection = (ResizeDirection)value;

            switch (orientation)
            {
                case Orientation.Horizontal:
                    {
                        return resizeDirection == ResizeDirection.NorthEast || resizeDirection == ResizeDirection.SouthEast
                                       ? HorizontalAlignment.Right
                                       : HorizontalAlignment.Left;
                    }
                case Orientation.Vertical:
                    {
                        return resizeDirection == ResizeDirection.NorthEast || resizeDirection == ResizeDirection.NorthWest
                                       ? VerticalAlignment.Top
                                       : VerticalAlignment.Bottom;
                    }
            }

            return DependencyProperty.UnsetValue;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return DependencyProperty.UnsetValue;
        }

        #endregion
    }

    public sealed class GripCursorConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Directions on the same diagonal share a cursor: NorthEast and SouthWest get the
            // NE-SW double arrow, and NorthWest and SouthEast get the NW-SE one.
            switch ((ResizeDirection)value)
            {
                case ResizeDirection.NorthEast:
                case ResizeDirection.SouthWest:
                    return System.Windows.Input.Cursors.SizeNESW;
                case ResizeDirection.NorthWest:
                case ResizeDirection.SouthEast:
                    return System.Windows.Input.Cursors.SizeNWSE;

            }

            return DependencyProperty.UnsetValue;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return DependencyProperty.UnsetValue;
        }

        #endregion
    }
}
