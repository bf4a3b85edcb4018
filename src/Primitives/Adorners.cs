/*
 * Attached properties that put a templated ControlAdorner over any UIElement and clip an adorner
 * layer to a named region. Changing Template or IsVisible runs UpdateAdorner. It creates an
 * adorner when a template is set and IsVisible is true, retemplates an existing adorner, or
 * removes it otherwise. The adorner it creates is stored in InternalAdorner on the element, and
 * the presence of that value decides between creating and updating. ClippingRegionName on an
 * AdornerDecorator binds the decorator's layer Clip, through RectConverter, to the named child's
 * actual size.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Threading;
using Galbemex.UI.WPF.Converters;
using Galbemex.UI.WPF.Primitives;
using Galbemex.UI.WPF.Utils;
using RectConverter = Galbemex.UI.WPF.Converters.RectConverter;

namespace Galbemex.UI.WPF.Primitives
{
  public class Adorners
  {
    public static readonly DependencyProperty TemplateProperty = DependencyProperty.RegisterAttached("Template",
        typeof(ControlTemplate), typeof(Adorners), new PropertyMetadata(TemplateChanged));

    public static ControlTemplate GetTemplate(UIElement target)
    {
      return (ControlTemplate)target.GetValue(TemplateProperty);
    }

    public static void SetTemplate(UIElement target, ControlTemplate value)
    {
      target.SetValue(TemplateProperty, value);
    }

    private static void TemplateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      UpdateAdorner((UIElement)d, GetIsVisible((UIElement)d), (ControlTemplate)e.NewValue);
    }

    // ----------------
    // IsVisible

    public static readonly DependencyProperty IsVisibleProperty = DependencyProperty.RegisterAttached("IsVisible",
        typeof(bool), typeof(Adorners), new PropertyMetadata(IsVisibleChanged));

    public static bool GetIsVisible(UIElement target)
    {
      return (bool)target.GetValue(IsVisibleProperty);
    }

    public static void SetIsVisible(UIElement target, bool value)
    {
      target.SetValue(IsVisibleProperty, value);
    }

    private static void IsVisibleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      // IsVisible defaults to false, so a Template alone shows nothing until IsVisible is set to
      // true.
      UpdateAdorner((UIElement)d, (bool)e.NewValue, GetTemplate((UIElement)d));
    }

    // ----------------
    // InternalAdorner

    public static readonly DependencyProperty InternalAdornerProperty = DependencyProperty.RegisterAttached("InternalAdorner",
      typeof(ControlAdorner), typeof(Adorners));

    public static ControlAdorner GetInternalAdorner(DependencyObject target)
    {
      return (ControlAdorner)target.GetValue(InternalAdornerProperty);
    }

    public static void SetInternalAdorner(DependencyObject target, ControlAdorner value)
    {
      target.SetValue(InternalAdornerProperty, value);
    }

    public static readonly DependencyProperty ClippingRegionNameProperty = DependencyProperty.RegisterAttached("ClippingRegionName",
      typeof(string), typeof(Adorners), new PropertyMetadata("", ClippingRegionNameChanged));

    private static void ClippingRegionNameChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      // On any element other than an AdornerDecorator, the value is stored with no effect.
      if (d is AdornerDecorator)
      {
        AdornerLayer layer = ((AdornerDecorator)d).AdornerLayer;
        // The lookup is deferred to Loaded priority, after pending layout work, so the named child
        // can be found in the built tree.
        d.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new System.Action(() =>
        {
          FrameworkElement clippingRegion = TreeHelper.FindChild<FrameworkElement>(d, (string)e.NewValue);
          Binding actualWidthBinding = new Binding("ActualWidth") { Source = clippingRegion };
          Binding actualHeightBinding = new Binding("ActualHeight") { Source = clippingRegion };
          // Width and height feed one multi-binding, so the clip is recomputed when either
          // changes. The converter is given both the decorator and the region.
          MultiBinding multiBinding = new MultiBinding();
          multiBinding.Bindings.Add(actualWidthBinding);
          multiBinding.Bindings.Add(actualHeightBinding);
          multiBinding.Converter = new RectConverter((AdornerDecorator)d, clippingRegion);
          // Setting the binding again replaces the earlier one, so a new name rebinds the clip.
          BindingOperations.SetBinding(layer, AdornerLayer.ClipProperty, multiBinding);
        }));

      }
    }

    public static void SetClippingRegionName(DependencyObject target, string value)
    {
      target.SetValue(ClippingRegionNameProperty, value);
    }

    public static string GetClippingRegionName(DependencyObject target)
    {
      return (string)target.GetValue(ClippingRegionNameProperty);
    }




    /// <summary>
    /// The deferred retry calls this overload, so it reads Template and IsVisible as they are at
    /// retry time.
    /// </summary>
    private static void UpdateAdorner(UIElement adorned)
    {
      UpdateAdorner(adorned, GetIsVisible(adorned), GetTemplate(adorned));
    }

    private static void UpdateAdorner(UIElement adorned, bool isVisible, ControlTemplate controlTemplate)
    {
      ControlAdorner adorner = GetInternalAdorner(adorned);
      if (adorner == null)
      {
        if (controlTemplate != null && isVisible)
        {
          AdornerLayer adornerLayer = null;

          // The nearest AdornerDecorator's layer is preferred, and AdornerLayer.GetAdornerLayer is
          // the fallback.
          AdornerDecorator adornerDecorator = TreeHelper.FindVisualParent<AdornerDecorator>(adorned, true);
          if (adornerDecorator != null)
          {
            adornerLayer = adornerDecorator.AdornerLayer;
          }

          if (adornerLayer == null)
          {
            adornerLayer = AdornerLayer.GetAdornerLayer(adorned);
          }

          if (adornerLayer == null)
          {
            // When no layer exists yet, for example before the element joins a window's tree, this
            // retries at Background priority on the current thread's dispatcher. It re-queues
            // itself for as long as no layer is found.
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background,
              new System.Action<UIElement>((UIElement o) => { UpdateAdorner(o); }), adorned);
          }
          else
          {
            // Forces a layout pass so the adorned element's ActualWidth and ActualHeight are
            // current for anything in the template that reads them.
            adorned.UpdateLayout();
            ControlAdorner newAdorner = new ControlAdorner(adorned);
            newAdorner.Child = new Control() { Template = controlTemplate, Focusable = false };
            adornerLayer.Add(newAdorner);
            // Storing the adorner makes later changes take the update branch.
            SetInternalAdorner(adorned, newAdorner);
          }
        }
      }
      else
      {
        if (controlTemplate != null && isVisible)
        {
          // Swapping the template replaces the visuals without recreating the adorner.
          adorner.Child.Template = controlTemplate;
        }
        else
        {
          // The layer, the adorner's visual parent, is read before cleanup, and DoCleanup runs
          // before removal. The stored reference is then cleared, so the next visible template
          // creates a new adorner.
          AdornerLayer adornerLayer = System.Windows.Media.VisualTreeHelper.GetParent(adorner) as AdornerLayer;
          adorner.DoCleanup();
          adornerLayer.Remove(adorner);
          SetInternalAdorner(adorned, null);
        }
      }
    }
  }
}
