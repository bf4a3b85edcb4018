/*
 * Loads translation XML from resources embedded in the executing assembly. The protected override
 * builds a resource file name from language, culture and domain, then tries that name under each
 * prefix in LanguageConfiguration.ResourceRootString. It parses the first resource that exists.
 * The public overload skips the name building and takes a complete manifest resource name. Both
 * return null when nothing matches, and they dispose the stream once the document has been parsed.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace Galbemex.UI.WPF.Localization
{
    public class AssemblyEmbeddedTextStore: TextStore
    {
        private const string ResourceNameFormat = "resources/{0}language.xml";

        protected override XDocument GetTranslations(string languageCode, string cultureCode, string domainName)
        {
            var resourceStream = GetEmbeddedFile(languageCode, cultureCode, domainName);
            if (resourceStream != null)
            {
                // XDocument.Load reads the whole stream before returning, so the stream can be
                // disposed here and the returned document stays usable.
                using (resourceStream)
                {
                    return XDocument.Load(resourceStream);
                }
            }
            return null;
        }

        public XDocument GetTranslations(string resourceName)
        {
            var resourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName);
            if (resourceStream != null)
            {
                using (resourceStream)
                {
                    return XDocument.Load(resourceStream);
                }
            }
            return null;
        }

        /// <summary>
        /// Hitta de embeddade resurserna i assemblyn.
        /// </summary>
        private Stream GetEmbeddedFile(string languageCode, string cultureCode, string domainName)
        {
            // The name is built from the right. Language "sv", culture "SE" and domain "Grid" give
            // "sv-SE_Grid.language.xml". With no domain the result is "sv-SE.language.xml". With
            // no language code it is "Grid.language.xml", with no underscore, because the
            // underscore is only added inside the language branch.
            var assembly = Assembly.GetExecutingAssembly();
            var manifestResourceNames = assembly.GetManifestResourceNames();
            var fileName = ".language.xml";
            if (!string.IsNullOrEmpty(domainName))
            {
                fileName = domainName + fileName;
            }
            if (!string.IsNullOrEmpty(languageCode))
            {
                if (!string.IsNullOrEmpty(domainName))
                {
                    fileName = "_" + fileName;
                }
                if (string.IsNullOrEmpty(cultureCode))
                {
                    fileName = languageCode + fileName;
                }
                else
                {
                    fileName = languageCode + "-" + cultureCode + fileName;
                }
            }
            var rootPath = LanguageConfiguration.ResourceRootString;
            // ResourceRootString must be set before this runs, because Split is called on it
            // without a null check. Each part is joined to the file name with no separator, so a
            // prefix must carry its own trailing dot, as in "App.Resources.".
            var paths = rootPath.Split(';');
            foreach (var path in paths)
            {
                var fullPath = path + fileName;

                // This is an exact, case-sensitive match against the manifest names. The first
                // prefix in the list that matches wins, even if a later prefix also has the file.
                if (manifestResourceNames.Contains(fullPath))
                {
                    return assembly.GetManifestResourceStream(fullPath);
                }
            }

            return null;
        }
    }
}
