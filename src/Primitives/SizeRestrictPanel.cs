using System;
using System.Windows;
using System.Windows.Controls;

namespace Galbemex.UI.WPF.Primitives
{
    /// <summary>
    /// Jednoducha nahrada za panel ktory znemoznuje zvacsit size na viac ako mu da zadanie z parent controlu
    /// Uzitocne napr v tabcontrolu kde sa fixuje size kontrolu aby ked tabitem nie je selected tak nechcem aby sa prenesla velkost
    /// lebo by to parent chcel dalej renderovat
    /// </summary>
    public class SizeRestrictPanel : Grid
    {
        private Size _lastSize;
        private bool _lastSizeInitialized;

        protected override Size MeasureOverride(Size availableSize)
        {
            var gridMeasurement = base.MeasureOverride(availableSize);

            if (!_lastSizeInitialized)
            {
                _lastSizeInitialized = true;
                _lastSize = gridMeasurement;
            }

            //size measure is calling very often since if this control invalidates its measure it invalidates parent measurement and so on..

            if (!Double.IsInfinity(availableSize.Width) && !Double.IsInfinity(availableSize.Height))
            {
                _lastSize = availableSize;
            }
            // in other cases measure with Infinity.
            // since if control is expanded and i change parent stuff which require re measure control expands to size of its content
            // in cases tabContent get i.e. small and its expanded by control content

            return _lastSize;
        }
    }
}
