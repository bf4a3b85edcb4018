/*
 * Static lookup that turns a text id into display text for the current language.
 * SetCurrentLanguage splits a culture name and loads the root dictionary through TextStore, then
 * merges in the built-in table for that language. Get tries an optional resolver function first,
 * then a per-domain dictionary that is loaded lazily and cached, then the root dictionary. If all
 * of these miss, Get returns the id itself. The static constructor selects "en-US", so Get works
 * before any language is set explicitly.
 */
using System;
using System.Collections.Generic;
using Galbemex.UI.WPF.Extensions;

namespace Galbemex.UI.WPF.Localization
{
    public static class LocalizedText
    {
        private static readonly string DefaultLanguage;
        private static Func<string, string, string> _resolveTextIdFunc;

        /// <summary>
        /// Cache of per-domain dictionaries, keyed by domain name and replaced on each language
        /// change. A domain for which TextStore returns null is not cached, so it is read again on
        /// every Get.
        /// </summary>
        private static Dictionary<string, SortedDictionary<string, string>> _translations = null;
        private static string _currentLanguage = null;
        private static string _currentLanguageCode = null;
        private static string _currentCultureCode = null;
        private static SortedDictionary<string, string> _currentLanguageRoot = null;

        static LocalizedText()
        {
            DefaultLanguage = "en-US";
            SetCurrentLanguage(DefaultLanguage);
        }

        public static void SetCurrentLanguage(string cultureName)
        {
            // Passing the same name again does nothing, which keeps the cached domains. The
            // comparison is ordinal, so "sv-se" after "sv-SE" reloads everything.
            if (_currentLanguage != cultureName)
            {
                _translations = new Dictionary<string, SortedDictionary<string, string>>();
                _currentLanguage = cultureName;
                _currentLanguageCode = null;
                _currentCultureCode = null;
                // "sv-SE" gives language "sv" and culture "SE", while "fi" leaves the culture
                // null. For "zh-Hant-TW" the culture becomes "Hant" and the last part is ignored.
                // A null cultureName throws here.
                var languages = _currentLanguage.Split(new[] { '-' });
                _currentLanguageCode = languages[0];
                if (languages.Length > 1)
                {
                    _currentCultureCode = languages[1];
                }
                _currentLanguageRoot = TextStore.ReadLanguage(_currentLanguageCode, _currentCultureCode, null);
                // An empty dictionary replaces a null result so that Append and the TryGetValue
                // calls in Get always have a target.
                if (_currentLanguageRoot == null)
                {
                    _currentLanguageRoot = new SortedDictionary<string, string>();
                }
                AddLibraryTexts();
            }
        }

        private static void AddLibraryTexts()
        {
            SortedDictionary<string, string> translations;
            // Codes are lower-cased before matching, so "SV" selects Swedish. "nn", "no" and "nb"
            // share the Norwegian table. Every other code, including "en", gets the English table.
            switch (_currentLanguageCode.ToLower())
            {
                case "sv":
                    translations = SwedishText.GetTranslations();
                    break;
                case "nn":
                case "no":
                case "nb":
                    translations = NorwegianText.GetTranslations();
                    break;
                case "da":
                    translations = DanishText.GetTranslations();
                    break;
                case "fi":
                    translations = FinnishText.GetTranslations();
                    break;
                default:
                    translations = EnglishText.GetTranslations();
                    break;
            }
            // The built-in texts are merged into the dictionary loaded from the store. What
            // happens to keys that are already present is decided by the Append extension.
            _currentLanguageRoot.Append(translations);
        }

        /// <summary>
        /// Initierar LocalizationTexts med en funktion som kan användas istället för att gå mot resource-texter
        /// </summary>
        /// <param name="resolveTextIdFunc">First parameter is text id, second is domain. Returns text</param>
        public static void Initialize(Func<string, string, string> resolveTextIdFunc)
        {
            // Passing null removes the resolver. A resolver that returns null or an empty string
            // lets Get fall through to the dictionaries.
            _resolveTextIdFunc = resolveTextIdFunc;
        }

        public static string Get(string id)
        {
            return Get(id, null);
        }

        public static string Get(string id, string domainName)
        {
            string resolvedText = null;
            if (_resolveTextIdFunc != null)
            {
                resolvedText = _resolveTextIdFunc(id, domainName);
            }
            // For example, with no resolver and Swedish active, Get("Save", "Grid") first looks in
            // the Grid dictionary. If that misses, it uses the root value "Spara". If that also
            // misses, it returns "Save".
            if (string.IsNullOrEmpty(resolvedText))
            {
                if (!string.IsNullOrEmpty(domainName))
                {
                    SortedDictionary<string, string> domainDictionary = null;
                    if (!_translations.TryGetValue(domainName, out domainDictionary))
                    {
                        domainDictionary = TextStore.ReadLanguage(_currentLanguageCode, _currentCultureCode, domainName);
                        if (domainDictionary != null)
                        {
                            _translations.Add(domainName, domainDictionary);
                        }
                    }
                    // A domain dictionary that lacks the id does not end the lookup. Control falls
                    // through to the root dictionary below.
                    if (domainDictionary != null && domainDictionary.TryGetValue(id, out string text))
                    {
                        return text;
                    }
                }
                // TryGetValue sets resolvedText to null on a miss, which is why the id is assigned
                // afterwards. A null id throws ArgumentNullException from SortedDictionary at this
                // point, unless the resolver already returned text.
                if (!_currentLanguageRoot.TryGetValue(id, out resolvedText))
                {
                    resolvedText = id;
                }
            }
            return resolvedText;
        }
    }
}
