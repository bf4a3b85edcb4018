/*
 * Merges a resource dictionary, named by a relative URI, into an element's resources, but only
 * inside a visual designer; at run time setting the property does nothing. Loaded dictionaries are
 * cached per URI through weak references, so elements naming the same source share one instance
 * while it is still alive.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;

namespace Galbemex.UI.WPF.Utils
{
    public static class SharedResources
    {
        #region DesignTimeSharedDictionary

        public static readonly DependencyProperty DesignTimeSharedDictionaryProperty =
            DependencyProperty.RegisterAttached("DesignTimeSharedDictionary", typeof(string), typeof(SharedResources),
                new FrameworkPropertyMetadata(null, OnDesignTimeSharedDictionaryChanged));

        public static string GetDesignTimeSharedDictionary(DependencyObject obj)
        {
            return (string)obj.GetValue(DesignTimeSharedDictionaryProperty);
        }

        public static void SetDesignTimeSharedDictionary(DependencyObject obj, string value)
        {
            obj.SetValue(DesignTimeSharedDictionaryProperty, value);
        }

        private static void OnDesignTimeSharedDictionaryChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!IsInDesignMode)
                return;

            var source = (string)e.NewValue;

            // A null source, which includes clearing the property, merges nothing and removes
            // nothing merged earlier.
            if (source != null)
            {
                var rd = GetResourceDictionary(source);

                if (rd != null)
                {
                    // Only FrameworkElement and FrameworkContentElement own a Resources
                    // collection; other objects are skipped.
                    if (d is FrameworkElement)
                        ((FrameworkElement)d).Resources.MergedDictionaries.Add(rd);
                    else if (d is FrameworkContentElement)
                        ((FrameworkContentElement)d).Resources.MergedDictionaries.Add(rd);
                }
            }
        }
        #endregion

        #region Implementation
        private static ResourceDictionary GetResourceDictionary(string source)
        {
            ResourceDictionary result = null;

            // A cached entry whose dictionary has been collected yields null and falls through to
            // a reload.
            if (_sharedDictionaries.ContainsKey(source))
                result = (ResourceDictionary)_sharedDictionaries[source].Target;

            if (result == null)
            {
                // A component that is not a ResourceDictionary gives null; that null is cached too
                // and is reloaded on the next request.
                result = Application.LoadComponent(new System.Uri(source, System.UriKind.Relative)) as ResourceDictionary;
                _sharedDictionaries[source] = new System.WeakReference(result);
            }

            return result;
        }
        #endregion

        #region Properties
        private static bool IsInDesignMode
        {
            get
            {
                // Reads the default that DependencyObject's metadata reports for IsInDesignMode
                // rather than the value on any one element, so no instance is needed.
                return (bool)DependencyPropertyDescriptor.FromProperty(DesignerProperties.IsInDesignModeProperty, typeof(DependencyObject)).Metadata.DefaultValue;
            }
        }
        #endregion

        #region Variables
        /// <summary>
        /// Keyed by the source string exactly as given, so two spellings of the same path load
        /// separate copies.
        /// </summary>
        private static readonly Dictionary<string, System.WeakReference> _sharedDictionaries = new Dictionary<string, System.WeakReference>();
        #endregion
    }

}
