/*
 * Deep-copies an object by saving it to XAML text with XamlWriter and loading that text back with
 * XamlReader; only state that XamlWriter can write survives in the copy.
 */
using System.IO;
using System.Windows.Markup;
using System.Xml;

namespace Galbemex.UI.WPF.Utils
{
    public static class WpfCloner
    {
        /// <summary>
        /// Clones a WPF element by using the standard System.Windows.Markup.XamlWriter method, and restoring it as a deep clone.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="source"></param>
        /// <returns></returns>
        public static T Clone<T>(T source)
        {
            string xaml = XamlWriter.Save(source);
            StringReader stringReader = new StringReader(xaml);
            XmlReader xmlReader = XmlReader.Create(stringReader);
            // The cast throws InvalidCastException if the loaded root is not a T.
            return (T)XamlReader.Load(xmlReader);
        }
    }
}
