/*
 * Picks a brush for each tick from two numbers, so colours rotate through a twelve-step cycle as
 * the second number changes. The first value is the tick's index and the second is a running
 * counter. The resulting index selects from Brushes, which must be filled before binding.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace Galbemex.UI.WPF
{
    public class TickColorConverter : IMultiValueConverter
    {
        List<Brush> _brushes = new List<Brush>();

        public List<Brush> Brushes { get { return _brushes; } }
        public object Convert(object[] values, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // If values are missing or not convertible, the first brush is used.
            int currentIndex = 0;
            if (values != null && 
                values.Length > 1 &&
                values[0] is System.IConvertible &&
                values[1] is System.IConvertible)
            {
                var current = System.Convert.ToInt32(values[0]);
                var total = System.Convert.ToInt32(values[1]);
                // Kept within 0..11 also when total runs ahead of current by more than 18.
                currentIndex = ((18 + current - total) % 12 + 12) % 12;
            }

            // With fewer than twelve brushes, higher indices fall back to the last brush. An empty
            // list leaves -1, and the indexer throws.
            if (currentIndex >= Brushes.Count)
                currentIndex = Brushes.Count - 1;

            return Brushes[currentIndex];
        }

        public object[] ConvertBack(object value, System.Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            // Only one-way bindings work, because any call here throws.
            throw new System.NotImplementedException();
        }
    }
}
