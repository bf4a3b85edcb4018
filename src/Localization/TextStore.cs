/*
 * Turns a language document into a sorted dictionary from id to text, using one shared store
 * instance. ReadLanguage creates that instance on its first call and asks it for the XDocument of
 * the given language, culture and domain codes. It then hands the document to ReadTranslations,
 * which collects the LanguageText entries.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace Galbemex.UI.WPF.Localization
{
    /// <summary>
    /// A base class for store of text and translations. New localized textstores can be created by inherit/overrideing this object and it's virtual members/methods.
    /// </summary>
    public abstract class TextStore
    {
        /// <summary>
        /// This field is set once, on first use, and the same instance is reused for every later
        /// call.
        /// </summary>
        private static TextStore _textStore;
        
        /// <summary>
        /// Implementations return the document for the given codes. Returning null makes
        /// ReadLanguage return null instead of an empty dictionary.
        /// </summary>
        protected abstract XDocument GetTranslations(string languageCode, string cultureCode, string domainName);
        public static SortedDictionary<string, string> ReadLanguage(string languageCode, string cultureCode, string domainName)
        {
            if (EnsureTextStoreInstance())
            {
                XDocument doc = _textStore.GetTranslations(languageCode, cultureCode, domainName);

                return ReadTranslations(doc);
            }
            return null;
        }

        private static SortedDictionary<string, string> ReadTranslations(XDocument languageDoc)
        {
            if (languageDoc == null)
                return null;

            SortedDictionary<string, string> translations = new SortedDictionary<string, string>();
            
            foreach (var node in languageDoc.Descendants("LanguageText"))
            {
                var idAttribute = node.Attribute("Id");
                var textElement = node.Element("Text");

                if (idAttribute != null && textElement != null)
                {
                    string id = idAttribute.Value;
                    string text = textElement.Value;

                    // Entries that lack an Id attribute or a Text child, or have either one empty,
                    // are skipped. Descendants finds LanguageText elements at any depth. A
                    // repeated Id overwrites the earlier text, so Id X with text A and then text B
                    // yields B.
                    if (!string.IsNullOrEmpty(id) && !string.IsNullOrEmpty(text))
                        translations[id] = text;
                }
            }

            return translations;
        }

        private static bool EnsureTextStoreInstance()
        {
            if (_textStore == null)
                _textStore = new FileTextStore();

            return true;
        }
    }
}
