/*
 * Builds evenly spaced ticks around a full circle and hands itself to a view element as its data
 * context. Setting the Attach attached property on a FrameworkElement makes the model that
 * element's DataContext. Setting TicksCount calls RaisePropertyChanged for Ticks, and Ticks is
 * recomputed on every read, so a bound view gets a fresh set of ticks.
 */
using System.Collections.Generic;
using System.Windows;

namespace Galbemex.UI.WPF
{
    public class SpinIndicatorModel : NotificationObject
    {
        int _ticksCount;

        static void OnAttachChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var frameElement = d as FrameworkElement;
            if (frameElement != null)
            {
                // The property is typed object, so any value that is not a SpinIndicatorModel,
                // including null when the property is cleared, sets DataContext to null.
                var model = e.NewValue as SpinIndicatorModel;
                frameElement.DataContext = model;
            }
        }


        public static readonly DependencyProperty AttachProperty =
            DependencyProperty.RegisterAttached("Attach", typeof(object), typeof(SpinIndicatorModel), new PropertyMetadata(null, OnAttachChanged));

        public static SpinIndicatorModel GetAttach(DependencyObject d)
        {
            return (SpinIndicatorModel)d.GetValue(AttachProperty);
        }

        public static void SetAttach(DependencyObject d, SpinIndicatorModel value)
        {
            d.SetValue(AttachProperty, value);
        }

        public IEnumerable<Tick> Ticks
        {
            get
            {
                // Each enumeration yields new Tick objects built from the current count. A zero or
                // negative count yields none.
                for (int i = 0; i < TicksCount; i++)
                {
                    yield return new Tick
                    {
                        Angle = ValueToAngle(i),
                        Index = i
                    };
                }
            }
        }

        double ValueToAngle(int i)
        {
            if (TicksCount == 0)
                return 0;
            // With 12 ticks, index 3 gives 360 * 3 / 12 = 90 degrees.
            return 360.0 * i / TicksCount;
        }


        public int TicksCount { get { return _ticksCount; } set
            {
                _ticksCount = value;
                // Ticks derives its items from this count, so this call lets bindings on Ticks
                // rebuild the list.
                RaisePropertyChanged("Ticks");
            } }
    }
}
