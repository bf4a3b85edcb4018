/*
 * A registry of per-culture date-format providers, keyed by culture name. The static constructor
 * registers two separate English instances for en-GB and en-US and another provider for sv-SE;
 * RegisterProvider adds or replaces entries after that. A provider appends extra date patterns to
 * a caller's list and can supply keyword patterns through a callback; the base versions add
 * nothing.
 */
using System;
using System.Collections.Generic;

namespace Galbemex.UI.WPF.Scripting
{
    public class CustomDateFormatProvider
    {
        private static Dictionary<string, CustomDateFormatProvider> _customProviders; 
        static CustomDateFormatProvider()
        {
            _customProviders = new Dictionary<string, CustomDateFormatProvider>();
            RegisterProvider("en-GB", new CustomDateFormatProviderEn());
            RegisterProvider("en-US", new CustomDateFormatProviderEn());
            RegisterProvider("sv-SE", new CustomDateFormatProviderSvse());
        }
        public static void RegisterProvider(string cultureName, CustomDateFormatProvider provider)
        {
            // Indexer assignment replaces any provider already registered under the name instead
            // of throwing.
            _customProviders[cultureName] = provider;
        }

        /// <summary>
        /// Returns null for an unregistered name; a null name throws ArgumentNullException from the
        /// dictionary lookup.
        /// </summary>
        public static CustomDateFormatProvider GetProvider(string cultureName)
        {
            CustomDateFormatProvider formatProvider = null;
            if (_customProviders.TryGetValue(cultureName, out formatProvider))
            {
                return formatProvider;
            }
            return null;
        }

        public virtual void AddCustomDateFormats(List<string> dateFormats)
        { 
        }

        /// <summary>
        /// Receives a setter to call once for each keyword pattern; the base provider never calls
        /// it.
        /// </summary>
        public virtual void AddKeywordPatterns(Action<DateKeywords, string> SetPattern)
        { 
        }
    }

    public class CustomDateFormatProviderEn : CustomDateFormatProvider
    {
        /// <summary>
        /// Appends ten patterns without clearing the list or checking for entries already there, so
        /// calling it twice adds them twice.
        /// </summary>
        public override void AddCustomDateFormats(List<string> dateFormats)
        {
            // From https://support.microsoft.com/sv-se/help/4026036/microsoft-office-date-formats-that-are-available-for-each-language
            dateFormats.Add("MM/DD");
            dateFormats.Add("MM/DD YY");
            dateFormats.Add("MM/DD YYYY");
            dateFormats.Add("MMM DD");
            dateFormats.Add("MMM DD YY");
            dateFormats.Add("MMM DD YYYY");
            dateFormats.Add("MMDDYY");
            dateFormats.Add("MMDDYYYY");
            dateFormats.Add("MM DD YY");
            dateFormats.Add("MM DD YYYY");
        }
    }
}
