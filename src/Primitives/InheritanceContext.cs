/*
 * A Freezable that exposes DataContext by adding itself as an owner of the framework DataContext
 * property. When placed in an element's resources or properties, the path-less binding set in the
 * constructor picks up the host's DataContext through the Freezable inheritance context.
 */
using System.Windows;
using System.Windows.Data;

namespace Galbemex.UI.WPF.Primitives
{
    public class InheritanceContext : Freezable
    {
        public InheritanceContext()
        {
            BindingOperations.SetBinding(this, DataContextProperty, new Binding());
        }

        public static readonly DependencyProperty DataContextProperty =
            FrameworkElement.DataContextProperty.AddOwner(typeof (InheritanceContext));

        public object DataContext
        {
            get { return GetValue(DataContextProperty); }
            set { SetValue(DataContextProperty, value); }
        }

        protected override Freezable CreateInstanceCore()
        {
            return new InheritanceContext();
        }
    }
}
