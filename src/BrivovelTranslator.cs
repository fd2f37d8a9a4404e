/*
 * Holds language tables keyed by language name, each mapping keys to strings. Returns the table
 * for a language, or null when the name is empty or no table is loaded for it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BraleNo
{
    public class BrivovelTranslator
    {
        public static Dictionary<string, Dictionary<string, string>> translations = new Dictionary<string, Dictionary<string, string>>();
        public static Dictionary<string, string> getLanguage(string language)
        {
            if (string.IsNullOrEmpty(language))
                return null;
            Dictionary<string, string> dictionary;
            if (translations.TryGetValue(language, out dictionary))
            {
                return dictionary;
            }
            return null;
        }
    }
}
