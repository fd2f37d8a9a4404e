/*
 * Reads translation JSON from a folder under the BepInEx config path and creates the folder first
 * if it is missing. loadJson loads the translations and then records the folder in defaultPath. A
 * file that cannot be read or parsed is logged and skipped while the rest still load, and a
 * failure to list the folder logs an error and loads nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using LitJson;
using UnityEngine;

namespace BraleNo
{
    /// <summary>
    /// Loads every *.json file in the RalmeRa-translation folder under the BepInEx config path
    /// into BrivovelTranslator.translations, one language per file.
    /// </summary>
    public class JsonLoader
    {
        public string defaultPath = string.Empty;

        public void loadJson()
        {
            LoadTranslations();
            justDefaultPath();
        }

        /// <summary>
        /// Only sets defaultPath; unlike createDefaultPath it never creates the folder.
        /// </summary>
        public void justDefaultPath()
        {
            string valheimConfigFolder = Paths.ConfigPath;
            string newFolderPath = Path.Combine(valheimConfigFolder, "RalmeRa-translation/");

            defaultPath = newFolderPath;
        }

        public void createDefaultPath()
        {
            string valheimConfigFolder = Paths.ConfigPath;
            string newFolderPath = Path.Combine(valheimConfigFolder, "RalmeRa-translation/");

            if (!Directory.Exists(newFolderPath))
            {
                CreateFolder(newFolderPath);
            }
            else
            {
                Debug.Log("RalmeRa: Folder already exists: " + newFolderPath);
            }

            defaultPath = newFolderPath;
        }

        /// <summary>
        /// folderName is used only in the log line; the search always runs in the same folder with
        /// extension as the search pattern, such as "*.json". If creating the folder fails,
        /// GetFiles can throw, and LoadTranslations catches that.
        /// </summary>
        private string[] jsonFilePath(string folderName, string extension)
        {
            string valheimConfigFolder = Paths.ConfigPath;

            string newFolderPath = Path.Combine(valheimConfigFolder, "RalmeRa-translation/");

            if (!Directory.Exists(newFolderPath))
            {
                CreateFolder(newFolderPath);
            }
            else
            {
                Debug.Log("RalmeRa: Folder already exists: " + newFolderPath);
            }

            string[] jsonFilePath = Directory.GetFiles(newFolderPath, extension);

            Debug.Log("RalmeRa:" + folderName + " Json Files Found: " + jsonFilePath.Length);

            return jsonFilePath;
        }

        /// <summary>
        /// Errors are logged and swallowed, so callers carry on whether or not the folder exists.
        /// </summary>
        private static void CreateFolder(string path)
        {
            try
            {
                Directory.CreateDirectory(path);
                Debug.Log("RalmeRa: Folder created successfully.");
            }
            catch (Exception e)
            {
                Debug.Log("RalmeRa: Error creating folder: " + e.Message);
            }
        }

        private void LoadTranslations()
        {
            int loadedTranslationFiles = 0;
            string[] translationFiles;

            try
            {
                translationFiles = jsonFilePath("Translation", "*.json");
            }
            catch (Exception error)
            {
                Debug.LogError("RalmeRa: Could not enumerate translation files: " + error);
                return;
            }

            foreach (string translationFile in translationFiles)
            {
                // Use the filename stem as the language key.
                string languageName = Path.GetFileNameWithoutExtension(translationFile);

                // For example "German.json" is stored under the key "German"; a later file with
                // the same key replaces the earlier entry.
                try
                {
                    string jsonContent = File.ReadAllText(translationFile);
                    JsonData translationData = JsonMapper.ToObject(jsonContent);
                    // A null parse result is turned into an exception so that the catch below logs
                    // it and skips the file.
                    if (translationData == null)
                    {
                        throw new FormatException("Expected a JSON object containing translation keys.");
                    }

                    Dictionary<string, string> translations = new Dictionary<string, string>();
                    // Keys whose value is JSON null are skipped; every other value is stored
                    // through ToString.
                    foreach (string key in translationData.Keys)
                    {
                        if (translationData[key] == null)
                        {
                            continue;
                        }

                        translations[key] = translationData[key].ToString();
                    }

                    // Assignment replaces any table already held for this language, so a reload
                    // overwrites it and does not merge.
                    BrivovelTranslator.translations[languageName] = translations;
                    Debug.Log("RalmeRa: Json Files Language: " + languageName);
                    loadedTranslationFiles++;
                }
                catch (Exception error)
                {
                    Debug.LogError(
                        "RalmeRa: Translation load failed for '" + translationFile + "': " + error);
                }
            }

            Debug.Log("RalmeRa: Translation JsonFiles Loaded: " + loadedTranslationFiles);
        }
    }
}
