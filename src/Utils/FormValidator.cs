/*
 * Attached properties that gather the validation errors raised inside an element into a collection
 * of its own and keep a matching flag. Setting CollectErrors to any value but Disabled subscribes
 * the element to the routed Validation.Error event, gives it a fresh empty Errors collection and
 * clears HasError. Setting it to Disabled unsubscribes, sets the collection to null and clears
 * HasError.
 * Validation.Error is raised only for bindings that have NotifyOnValidationError set. Because
 * Errors inherits, descendants read the same collection instance. RefreshErrors arranges that, on
 * an element's first visibility change, every control named in its Errors gets its adorner site
 * reset on a background dispatcher pass.
 */
using System.Linq;
using System.Windows;
using System.Collections.ObjectModel;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;

namespace Galbemex.UI.WPF.Utils
{
    public class FormValidator
    {
        #region CollectErrorsProperty

        /// <summary>
        /// Defaults to ErrorCollection.Disabled, so an element collects nothing until a different
        /// value is set.
        /// </summary>
        public static readonly DependencyProperty CollectErrorsProperty = DependencyProperty.RegisterAttached(
            "CollectErrors", typeof(ErrorCollection), typeof(FormValidator),
            new FrameworkPropertyMetadata(ErrorCollection.Disabled, OnCollectErrorsChanged));

        public static ErrorCollection GetCollectErrors(DependencyObject obj)
        {
            return (ErrorCollection)obj.GetValue(CollectErrorsProperty);
        }

        public static void SetCollectErrors(DependencyObject obj, ErrorCollection value)
        {
            obj.SetValue(CollectErrorsProperty, value);
        }

        private static void OnCollectErrorsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var collect = (ErrorCollection)e.NewValue;
            var prev = (ErrorCollection)e.OldValue;

            // Only UIElements carry the routed Validation.Error event, so any other object is
            // ignored and gets no Errors collection.
            if (!(d is UIElement))
                return;

            // Any non-Disabled value replaces the collection with an empty one, so errors gathered
            // before the change are dropped.
            if (collect != ErrorCollection.Disabled)
            {
                Validation.AddErrorHandler(d, HandleValidationErrors);
                SetErrors(d, new ObservableCollection<ValidationError>());
                SetHasError(d, false);
            }
            else
            {
                Validation.RemoveErrorHandler(d, HandleValidationErrors);
                SetErrors(d, null);
                SetHasError(d, false);
            }
        }

        /// <summary>
        /// Runs for each error added to or removed from a binding below the element; sender is the
        /// element the handler was attached to.
        /// </summary>
        private static void HandleValidationErrors(object sender, ValidationErrorEventArgs e)
        {
            var obj = sender as DependencyObject;
            var col = GetErrors(obj);

            // With ErrorCollection.Handle the event is marked handled, so ancestors that also
            // collect never see it; any other enabled value lets it keep bubbling.
            e.Handled = GetCollectErrors(obj) == ErrorCollection.Handle;

            if (e.Action == ValidationErrorEventAction.Added)
            {
                // An error counts as a duplicate when both its rule and its binding match one
                // already held, so the same rule failing twice on one binding is stored once.
                if (col.All(v => v.RuleInError != e.Error.RuleInError || v.BindingInError != e.Error.BindingInError))
                    col.Add(e.Error);
            }
            else
            {
                // Removal matches by rule and binding rather than by instance, so the removed
                // error need not be the object that was stored.
                var extant = col.FirstOrDefault(v => v.RuleInError == e.Error.RuleInError && v.BindingInError == e.Error.BindingInError);
                if (extant != null)
                    col.Remove(extant);
            }
            // Recomputed after every add or remove, so HasError stays true exactly while the
            // collection is non-empty.
            SetHasError(obj, col.Count > 0);
        }
        #endregion

        #region ErrorsProperty
        /// <summary>
        /// Same as the standard (Validation.Errors), except that this
        /// property automatically inherits to descendents
        /// </summary>
        public static readonly DependencyProperty ErrorsProperty =
            DependencyProperty.RegisterAttached("Errors", typeof(ObservableCollection<ValidationError>), typeof(FormValidator),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits));

        public static ObservableCollection<ValidationError> GetErrors(DependencyObject obj)
        {
            return (ObservableCollection<ValidationError>)obj.GetValue(ErrorsProperty);
        }

        public static void SetErrors(DependencyObject obj, ObservableCollection<ValidationError> value)
        {
            obj.SetValue(ErrorsProperty, value);
        }
        #endregion

        #region HasErrorProperty
        /// <summary>
        /// A convenience property - true iff Errors is not null and not empty
        /// </summary>
        public static readonly DependencyProperty HasErrorProperty = DependencyProperty.RegisterAttached("HasError", typeof(bool), typeof(FormValidator));

        public static bool GetHasError(DependencyObject obj)
        {
            return (bool)obj.GetValue(HasErrorProperty);
        }
        public static void SetHasError(DependencyObject obj, bool value)
        {
            obj.SetValue(HasErrorProperty, value);
        }
        #endregion

        #region RefreshErrorsProperty
        /// <summary>
        /// Use this property to get validation highlighting to refresh for
        /// tabs that are not visible
        /// </summary>
        public static readonly DependencyProperty RefreshErrorsProperty =
            DependencyProperty.RegisterAttached("RefreshErrors", typeof(bool), typeof(FormValidator),
                new PropertyMetadata(OnRefreshErrorsChanged));

        public static bool GetRefreshErrors(DependencyObject obj)
        {
            return (bool)obj.GetValue(RefreshErrorsProperty);
        }

        public static void SetRefreshErrors(DependencyObject obj, bool value)
        {
            obj.SetValue(RefreshErrorsProperty, value);
        }

        private static void OnRefreshErrorsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var val = (bool)e.NewValue;

            // Only setting true subscribes; setting false does not unsubscribe a handler added
            // earlier.
            if (val && d is FrameworkElement fe)
            {
                fe.IsVisibleChanged += TabVisibleChanged;
            }
        }

        private static void TabVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (sender is FrameworkElement d)
            {
                // The refresh runs only when the element becomes visible, and it is queued at
                // Background priority so that it runs after pending layout and rendering work.
                if ((bool)e.NewValue)
                {
                    var errors = GetErrors(d);
                    if (errors != null)
                    {
                        d.Dispatcher.BeginInvoke(DispatcherPriority.Background, new System.Action(() =>
                        {
                            // Each binding in error, single, multi or priority, is taken as a
                            // BindingExpressionBase, and its target element is collected once
                            // even when several of its bindings fail; each target is then set as
                            // its own adorner site.
                            foreach (var target in errors.Select(er => er.BindingInError)
                                .OfType<BindingExpressionBase>().Select(be => be.Target).OfType<FrameworkElement>().Distinct().ToList())
                            {
                                Validation.SetValidationAdornerSite(target, target);
                            }
                        }));
                    }
                }
                // The handler detaches after the first visibility change, whether to visible or
                // hidden, so the refresh runs at most once each time RefreshErrors is set true.
                d.IsVisibleChanged -= TabVisibleChanged;
            }

        }
        #endregion
    }
}
