/*
 * Stands inside an adorner's template in place of the adorned element and always measures to that
 * element's actual size, so the template lays out around it. It finds its adorner by walking up
 * the visual tree and registers itself as the ControlAdorner's Placeholder during its first
 * measure. After Setup it re-measures whenever the adorned element resizes. CleanUp removes that
 * handler, so the two calls must be paired.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using Galbemex.UI.WPF.Primitives;

namespace Galbemex.UI.WPF.Primitives
{
  /// <summary>
  /// Represents a place where an adorned element will be inserted in an adorner.
  /// </summary>
  public class AdornedPlaceholder : FrameworkElement
  {
    /// <summary>
    /// An adorner containing the current instance.
    /// </summary>
    public Adorner Adorner
    {
      get
      {
        Visual parent = this;
        // The walk stops at the first Adorner ancestor, or at the root, in which case the result
        // is null.
        while (parent != null && !(parent is Adorner))
        {
          parent = (Visual)VisualTreeHelper.GetParent(parent);
        }
        return parent as Adorner;
      }
    }

    /// <summary>
    /// An adorned element parameters of which are used to calculate placeholder parameters.
    /// </summary>
    public FrameworkElement AdornedElement
    {
      get { return Adorner?.AdornedElement as FrameworkElement; }
    }

    /// <summary>
    /// Calculates the size of the element to be in its parent.
    /// </summary>
    /// <param name="availableSize">The size that is available for adjustment</param>
    /// <returns>Size the size of placeholder corresponding to the adorned element.</returns>
    protected override Size MeasureOverride(Size availableSize)
    {
      ControlAdorner adorner = Adorner as ControlAdorner;
      // The first placeholder measured inside an adorner is kept, and later ones don't replace it.
      if (adorner != null && adorner.Placeholder == null)
      {
        adorner.Placeholder = this;
      }

      FrameworkElement adornedElement = AdornedElement;
      // availableSize is ignored, so a 120x30 element yields a 120x30 placeholder. This needs an
      // adorned FrameworkElement, so the placeholder must only be measured inside an adorner.
      return new Size(adornedElement.ActualWidth, adornedElement.ActualHeight);
    }

    /// <summary>
    /// Prepares the AdornedPlaceholder after the instance has initialized.
    /// Must be called after the Template has been applied.
    /// </summary>
    public virtual void Setup()
    {
      if (AdornedElement != null)
      {
        AdornedElement.SizeChanged += AdornedElement_SizeChanged;
      }
    }

    /// <summary>
    /// Cleans up the AdornedPlaceholder before the instance is about to be released.
    /// Must be called before the Template gets cleared.
    /// </summary>
    public virtual void CleanUp()
    {
      if (AdornedElement != null)
      {
        AdornedElement.SizeChanged -= AdornedElement_SizeChanged;
      }
    }

    private void AdornedElement_SizeChanged(object sender, SizeChangedEventArgs e)
    {
      // Re-measuring makes MeasureOverride read the new ActualWidth and ActualHeight.
      InvalidateMeasure();
    }
  }
}
