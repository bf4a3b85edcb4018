/*
 * Exposes the rendering tier as an attached property, computed once as RenderCapability.Tier
 * shifted right by 16; a raw value of 0x00020000 gives 2.
 */
using System.Windows;
using System.Windows.Media;

namespace Galbemex.UI.WPF.Utils
{
    public static class RenderCapabilityWrapper
    {
        /// <summary>
        /// Tier property.
        /// </summary>
        public static readonly DependencyProperty TierProperty = DependencyProperty.RegisterAttached("Tier", typeof(int),
            typeof(RenderCapabilityWrapper), new PropertyMetadata(RenderCapability.Tier >> 16));

        /// <summary>
        /// Ignores depObj and returns the registered default, so every element reports the same
        /// tier.
        /// </summary>
        public static int GetTier(DependencyObject depObj)
        {
            return (int)TierProperty.DefaultMetadata.DefaultValue;
        }
    }
}
