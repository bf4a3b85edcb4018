/*
 * Loads translation XML from disk for the same language, culture and domain naming scheme as the
 * embedded-resource store. GetFileName builds the name, and GetFilePath looks for it in each
 * ';'-separated folder of LanguageConfiguration.ResourceRootString. The first existing file is
 * parsed, and null is returned when no folder has it.
 */
using System.IO;
using System.Xml.Linq;

namespace Galbemex.UI.WPF.Localization
{
    public class FileTextStore : TextStore
    {
        protected override XDocument GetTranslations(string languageCode, string cultureCode, string domainName)
        {
            var fileName = GetFileName(languageCode, cultureCode, domainName);
            // GetFilePath returns an empty string, not null, when no file is found. This check
            // turns that into a null result.
            if (!string.IsNullOrEmpty(fileName))
            {
                return XDocument.Load(fileName);
            }

            return null;
        }

        private string GetFileName(string languageCode, string cultureCode, string domainName)
        {
            // For example, "da", no culture and domain "Grid" give "da_Grid.language.xml". Empty
            // inputs give just ".language.xml".
            var fileName = ".language.xml";
            if (!string.IsNullOrEmpty(domainName))
            {
                fileName = domainName + fileName;
            }
            if (!string.IsNullOrEmpty(languageCode))
            {
                if(!string.IsNullOrEmpty(domainName))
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
           return GetFilePath(fileName);
        }

        private string GetFilePath(string fileName)
        {
            var rootPath = LanguageConfiguration.ResourceRootString;
            // A null or empty root makes the method report "not found" instead of throwing.
            // Path.Combine inserts the directory separator, so the folder entries need no trailing
            // slash.
            if (!string.IsNullOrEmpty(rootPath))
            {
                var paths = rootPath.Split(';');    
                foreach(var path in paths)
                {
                    var fullPath = Path.Combine(path, fileName);
                    if (File.Exists(fullPath))
                    {
                        return fullPath;
                    }
                }

            }
            return string.Empty;
        }
    }
}
