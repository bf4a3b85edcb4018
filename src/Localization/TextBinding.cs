/*
 * XAML markup extension that binds a dependency property to localized text. ProvideValue picks the
 * domain, either from DomainName or from the nearest DefaultDomainName found up the element tree.
 * It then creates a TextWrapper for the target and stores it in the TextService attached property.
 * FrameworkElements get Loaded and Unloaded hooks; other targets are registered for refresh at
 * once. The returned value is a one-way binding to the wrapper's TextValue. Changes to
 * DynamicTextId and calls to the static Refresh ask wrappers to raise change notification.
 * CreateText and CreateHeader build the same binding from code, without a target element.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;

namespace Galbemex.UI.WPF.Localization
{
    public class TextBinding : MarkupExtension
    {
        public TextBinding()
        {
        }

        public TextBinding(string textId)
            : this()
        {
            TextId = textId;
        }

        public string TextId { get; set; }

        public string DomainName { get; set; }

        public string Format { get; set; }

        public static readonly DependencyProperty DefaultDomainNameProperty = DependencyProperty.RegisterAttached("DefaultDomainName", typeof(string), typeof(TextBinding));
        /// <summary>
        /// Walks up from the target through Parent, or through TemplatedParent when Parent is null,
        /// and returns the first value that is set. The last line is reached only when the walk
        /// runs off the tree or when the target is not a FrameworkElement. In that last case only
        /// the target's own value counts.
        /// </summary>
        public static string GetDefaultDomainName(DependencyObject target)
        {
            var fe = target as FrameworkElement;
            if (fe != null)
            {
                object value = null;
                while (fe != null)
                {
                    value = fe.GetValue(DefaultDomainNameProperty);
                    if (value != null)
                    {
                        return value as string;
                    }
                    if (fe.Parent != null)
                    {
                        fe = fe.Parent as FrameworkElement;
                    }
                    else
                    {
                        fe = fe.TemplatedParent as FrameworkElement;
                    }
                }

            }
            return target.GetValue(DefaultDomainNameProperty) as string;
        }

        public static void SetDefaultDomainName(DependencyObject target, string value)
        {
            target.SetValue(DefaultDomainNameProperty, value);
        }

        /// <summary>
        /// Changing this attached property fires OnDynamicTextIdChanged. That is how setting a text
        /// id at runtime reaches the wrapper stored on the same element.
        /// </summary>
        public static readonly DependencyProperty DynamicTextIdProperty = DependencyProperty.RegisterAttached("DynamicTextId", typeof(string), typeof(TextBinding), new PropertyMetadata(OnDynamicTextIdChanged));
        public static string GetDynamicTextId(DependencyObject target)
        {
            return target.GetValue(DynamicTextIdProperty) as string;
        }

        public static void SetDynamicTextId(DependencyObject target, string value)
        {
            target.SetValue(DynamicTextIdProperty, value);
        }

        /// <summary>
        /// Does nothing when no TextBinding has stored a wrapper on the element yet. Otherwise it
        /// only asks that wrapper to raise its change notification.
        /// </summary>
        private static void OnDynamicTextIdChanged(DependencyObject target, DependencyPropertyChangedEventArgs args)
        {
            var textWrapper = GetTextService(target);
            if (textWrapper != null)
            {
                textWrapper.RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Holds one wrapper per element. A second TextBinding on another property of the same
        /// element replaces the first wrapper, so DynamicTextId changes then reach only the last
        /// one.
        /// </summary>
        public static readonly DependencyProperty TextServiceProperty =
            DependencyProperty.RegisterAttached("TextService", typeof(TextWrapper), typeof(TextBinding), new UIPropertyMetadata(null));

        public static TextWrapper GetTextService(DependencyObject obj)
        {
            return (TextWrapper)obj.GetValue(TextServiceProperty);
        }

        public static void SetTextService(DependencyObject obj, TextWrapper value)
        {
            obj.SetValue(TextServiceProperty, value);
        }

        /// <summary>
        /// Call this after LocalizedText.SetCurrentLanguage so that every refresh subscriber is
        /// notified of the new language.
        /// </summary>
        public static void Refresh()
        {
            TextService.Instance.Refresh();
        }

        #region ProvideValue
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            // e.g. <Window Title="{vl:Text MyTexts.General.Title} .. 
            var valueTarget = serviceProvider.GetService(typeof(IProvideValueTarget)) as IProvideValueTarget;
            var targetObject = valueTarget.TargetObject as DependencyObject;
            // Returning the extension itself defers evaluation when there is no real element yet:
            // no dependency object, a shared template or style definition (SharedDp), or a Setter.
            // WPF then applies it again for each element that is created.
            if (targetObject == null || valueTarget.TargetObject.GetType().FullName == "System.Windows.SharedDp" || valueTarget.TargetObject is Setter)
            {
                return this;
            }
            // The domain found here is written onto this extension instance, so if the instance is
            // reused, the first domain found is kept.
            if (string.IsNullOrEmpty(DomainName))
            {
                DomainName = GetDefaultDomainName(targetObject);
            }
            var textWrapper = new TextWrapper(this, targetObject);
            SetTextService(targetObject, textWrapper);
            // FrameworkElements hook Loaded and Unloaded on the wrapper. Any other dependency
            // object is registered for refresh at once, and nothing here removes that
            // registration.
            if (targetObject is FrameworkElement)
            {
                (targetObject as FrameworkElement).Loaded += textWrapper.HandleElementLoaded;
                (targetObject as FrameworkElement).Unloaded += textWrapper.HandleElementUnloaded;
            }
            else
            {
                textWrapper.AssignRefreshEventHandler();
            }

            // Binding.ProvideValue turns the binding into the expression that WPF assigns to the
            // target property.
            var binding = new Binding("TextValue") { Source = textWrapper, Mode = BindingMode.OneWay };
            return binding.ProvideValue(serviceProvider);
        }
        #endregion

        /// <summary>
        /// The title serves as both the text id and the domain name, so the lookup uses a domain
        /// dictionary named after the title.
        /// </summary>
        public static Binding CreateHeader(string title)
        {
            return CreateText(title, title);
        }

        public static Binding CreateText(string textId, string domainName = null)
        {
            // A code-created binding has no target element, so there are no Loaded hooks and no
            // DynamicTextId link to it.
            var textWrapper = new TextWrapper(textId, domainName);
            return new Binding("TextValue") { Source = textWrapper, Mode = BindingMode.OneWay };
        }
    }
}
