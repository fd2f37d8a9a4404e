/*
 * Adds the loaded translation tables to Valheim's Localization at three points: after the start
 * menu GUI is set up, and before SetupLanguage and before LoadCSV run for a language. At each
 * point GetTranslations picks the table for that language, falling back to English, and
 * AddTranslations writes every key either into the Localization being set up or into the global
 * instance.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace BraleNo
{
    [HarmonyPatch]
    static class TranslationPatches
    {
        /// <summary>
        /// Starts from English and switches only when the language differs from English (ignoring
        /// case) and a table exists. For example, "german" with no table returns the English table,
        /// which may itself be null.
        /// </summary>
        private static Dictionary<string, string> GetTranslations(string language)
        {
            Dictionary<string, string> translations = BrivovelTranslator.getLanguage("English");
            if (!string.Equals(language, "English", System.StringComparison.OrdinalIgnoreCase))
            {
                Dictionary<string, string> selectedTranslation = BrivovelTranslator.getLanguage(language);
                if (selectedTranslation != null)
                {
                    translations = selectedTranslation;
                }
                else
                {
                    Debug.Log("RalmeRa: Did not find translation file for '" + language + "', loading English");
                }
            }
            return translations;
        }

        /// <summary>
        /// A null table logs a warning and adds nothing. When no instance is passed, words go to
        /// the global Localization.instance.
        /// </summary>
        private static void AddTranslations(Dictionary<string, string> translations, Localization localizationInstance = null)
        {
            if (translations == null)
            {
                Debug.LogWarning("RalmeRa: No translation file found!");
                return;
            }

            if (localizationInstance != null)
            {
                foreach (KeyValuePair<string, string> kvp in translations)
                {
                    localizationInstance.AddWord(kvp.Key, kvp.Value);
                }
                return;
            }

            foreach (KeyValuePair<string, string> kvp in translations)
            {
                Localization.instance.AddWord(kvp.Key, kvp.Value);
            }
        }

        [HarmonyPatch(typeof(FejdStartup), nameof(FejdStartup.SetupGui))]
        private class FejdStartup_SetupGUI
        {
            private static void Postfix()
            {
                // Uses the language already selected on the global instance.
                string selectedLanguage = Localization.instance.GetSelectedLanguage();
                Dictionary<string, string> translations = GetTranslations(selectedLanguage);
                AddTranslations(translations);
            }
        }

        /// <summary>
        /// Priority.First runs this prefix before default-priority prefixes on the same method.
        /// </summary>
        [HarmonyPatch(typeof(Localization), nameof(Localization.SetupLanguage))]
        [HarmonyPriority(Priority.First)]
        private class Translation_SetupLanguage
        {
            private static void Prefix(Localization __instance, string language)
            {
                Dictionary<string, string> translations = GetTranslations(language);
                AddTranslations(translations, __instance);
            }
        }

        [HarmonyPatch(typeof(Localization), nameof(Localization.LoadCSV))]
        [HarmonyPriority(Priority.First)]
        private class Translation_LoadCSV
        {
            /// <summary>
            /// Does the same as the SetupLanguage prefix, before LoadCSV runs for the given
            /// language.
            /// </summary>
            private static void Prefix(Localization __instance, string language)
            {
                Dictionary<string, string> translations = GetTranslations(language);
                AddTranslations(translations, __instance);
            }
        }
    }
}
