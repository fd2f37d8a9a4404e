/*
 * Writes JSON word files into a RalmeRa-translation folder under the config folder before the
 * plugin loads, then checks how BrivovelTranslator feeds them to Localization. The selected
 * language's words are added when the start screen sets up its GUI, and switching language uses
 * the matching file. English fills in for an unknown language and survives the game's own setup. A
 * malformed file is skipped with a logged message.
 */
using System;
using System.IO;
using BraleNo;
using Xunit;

namespace RalmeRa.Tests
{
    public class TranslationTests
    {
        private const string Header = "$tag_brs_popup_header_bal";

        private static void WriteWords(string configFolder, string file, string json)
        {
            string folder = Path.Combine(configFolder, "RalmeRa-translation");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, file), json);
        }

        private static Host LoadWithWords(string extraFile = null)
        {
            // beforeLoad runs with the config folder before the plugin starts, so the files exist
            // when it reads them.
            return new Host(beforeLoad: folder =>
            {
                if (extraFile != null) WriteWords(folder, extraFile, "{\"tag_brs_popup_header_bal\": \"Shouted\"}");
                // The null value checks that a key mapped to null is left out of the language.
                WriteWords(folder, "English.json", "{\"tag_brs_popup_header_bal\": \"Downed\", \"tag_brs_release_in_bal\": null}");
                WriteWords(folder, "German.json", "{\"tag_brs_popup_header_bal\": \"Niedergestreckt\"}");
                WriteWords(folder, "Broken.json", "{ not json");
            });
        }

        [Fact]
        public void TheStartScreenAddsTheSelectedLanguagesWordsAndABrokenFileIsSkipped()
        {
            // Console output is captured to find the failure message, and restored in finally even
            // if an assert fails.
            TextWriter console = Console.Out;
            StringWriter log = new StringWriter();
            Console.SetOut(log);
            try
            {
                using Host host = LoadWithWords();
                new UnityEngine.GameObject("FejdStartup").AddComponent<FejdStartup>().SetupGui();
                Assert.Equal("Downed", Localization.instance.Localize(Header));
                Localization.instance.SetupLanguage("German");
                Assert.Equal("Niedergestreckt", Localization.instance.Localize(Header));
                Assert.Null(BrivovelTranslator.getLanguage("Broken"));
                Assert.Contains("Translation load failed", log.ToString());
            }
            finally
            {
                Console.SetOut(console);
            }
        }

        [Fact]
        public void EnglishIsTheFallbackAndTheWordsComeBeforeTheGamesOwnSetup()
        {
            // An extra ENGLISH.json with a different header is written first, yet every lookup
            // below still gives Downed.
            using (Host host = LoadWithWords("ENGLISH.json"))
            {
                Localization.instance.SetupLanguage("Klingon");
                Assert.Equal("Downed", Localization.instance.Localize(Header));

                // Re-initializing and loading the game's own CSV afterwards keeps the plugin's
                // words, while the null-valued key stays untranslated.
                Localization.Initialize();
                Localization.instance.LoadCSV("ENGLISH");
                Assert.Equal("Downed", Localization.instance.Localize(Header));
                Assert.Equal("$tag_brs_release_in_bal", Localization.instance.Localize("$tag_brs_release_in_bal"));
                Assert.False(BrivovelTranslator.getLanguage("English").ContainsKey("tag_brs_release_in_bal"));
            }

            // A plain load with no files written still creates the translation folder.
            using (Host host = new Host())
            {
                Assert.True(Directory.Exists(Path.Combine(host.ConfigFolder, "RalmeRa-translation")));
            }
        }
    }
}
