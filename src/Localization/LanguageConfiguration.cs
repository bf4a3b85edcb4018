/*
 * Holds the shared ';'-separated root list that both the file and embedded-resource text stores
 * search.
 */
namespace Galbemex.UI.WPF.Localization
{
    public class LanguageConfiguration
    {
        public static string ResourceRootString { get; set; }
    }
}
