using System.Windows;

namespace Galbemex.UI.WPF.Example
{
    public partial class App : Application
    {
    }
}
