using BepInEx;
using HarmonyLib;
using LitJson;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace QuanoTia.LocalizationSystem
{
    /// <summary>
    ///   Boots the translation core, embeds English.json as a fallback, and exports the English template so
    ///   community members can copy/translate it without rebuilding the mod.
    /// </summary>
    public sealed class JsonLoader
    {
        public string DefaultPath { get; private set; }

        public void LoadJson()
        {
            // Created on every load so the template export and the file scan below have a folder
            // to work in, even on first run.
            DefaultPath = Path.Combine(Paths.ConfigPath, "Brivovel Runeforging-translation");
            Directory.CreateDirectory(DefaultPath);

            // Rebuild from embedded English first, then let each external file override only
            // the keys it actually contains. This allows partial translations and keeps the token
            // reference fallback bulletproof even if a community file is incomplete.
            BrivovelTranslator.Clear();
            // Embedded English must be stored first. English.json in the folder is then loaded as
            // an external file and merges onto it.
            ExportAndLoadEmbeddedEnglish();

            string[] files = Directory.GetFiles(DefaultPath, "*.json", SearchOption.TopDirectoryOnly);
            // Sorting gives a fixed load order, whatever order the file system enumerates in.
            Array.Sort(files, StringComparer.OrdinalIgnoreCase);

            for (int i = 0; i < files.Length; i++)
                LoadFile(files[i]);

            // The count includes the exported English.json and any file that failed to parse.
            Debug.Log("[Localization] Loaded " + files.Length + " external translation file(s) from " + DefaultPath + ". Add <Language>.json files here for community translations.");
        }

        private void ExportAndLoadEmbeddedEnglish()
        {
            // Merged assemblies can expose embedded resources under a different root namespace than the
            // source project. Resolve by suffix instead of hard-coding QuanoTia.Resources.*.
            Assembly assembly = Assembly.GetExecutingAssembly();

            string json = null;
            string[] resourceNames = assembly.GetManifestResourceNames();
            string resourceName = null;
            for (int i = 0; i < resourceNames.Length; i++)
            {
                // If several resources end with this suffix, the first one listed wins.
                if (!resourceNames[i].EndsWith("translations.English.json", StringComparison.OrdinalIgnoreCase))
                    continue;
                resourceName = resourceNames[i];
                break;
            }

            // With no resource, nothing is stored or exported after Clear. External files still
            // load, but English then holds only what they provide.
            if (resourceName == null)
            {
                Debug.LogError("[Localization] Embedded English.json was not found.");
                return;
            }

            using (Stream stream = assembly.GetManifestResourceStream(resourceName))
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8, true))
                json = reader.ReadToEnd();

            // Stored without merging, so this table replaces any English table already present.
            ParseAndStore("English", json, "embedded English", false);

            string englishPath = Path.Combine(DefaultPath, "English.json");
            // An existing English.json is never overwritten, so a user-edited copy survives and
            // its keys override the embedded text.
            if (!File.Exists(englishPath))
            {
                try
                {
                    // Written as UTF-8 without a byte order mark.
                    File.WriteAllText(englishPath, json, new UTF8Encoding(false));
                    Debug.Log("[Localization] Exported translation template: " + englishPath);
                }
                catch (Exception e) { Debug.LogError("[Localization] Failed exporting English.json: " + e.Message); }
            }
        }

        private static void LoadFile(string path)
        {
            try
            {
                // The file name is the language key; for example "German.json" is stored under
                // "German".
                string language = Path.GetFileNameWithoutExtension(path);
                ParseAndStore(language, File.ReadAllText(path), path, true);
            }
            catch (Exception e)
            {
                Debug.LogError("[Localization] Failed loading " + path + ": " + e);
            }
        }

        /// <summary>
        ///   Stores the effective language table. When <paramref name="mergeWithExisting"/> is set, the
        ///   entries of the parsed file override those already stored for the same language.
        /// </summary>
        private static void ParseAndStore(string language, string json, string source, bool mergeWithExisting)
        {
            try
            {
                // A parse error goes to the catch and leaves any table already stored for this
                // language unchanged.
                JsonData root = JsonMapper.ToObject(json);

                Dictionary<string, string> translations = new Dictionary<string, string>(StringComparer.Ordinal);
                // A root that is not an object produces an empty table. When merging, the current
                // entries are kept. Otherwise an empty language is stored.
                if (root != null && root.IsObject)
                {
                    foreach (string key in root.Keys)
                    {
                        JsonData value = root[key];
                        // Null values are skipped, so a key set to null does not replace the
                        // English text.
                        if (value == null)
                            continue;

                        translations[key] = value.ToString();
                    }
                }

                if (mergeWithExisting)
                {
                    Dictionary<string, string> current = BrivovelTranslator.GetLanguage(language);
                    if (current != null)
                    {
                        // The stored table is copied rather than modified in place.
                        Dictionary<string, string> merged = new Dictionary<string, string>(current, StringComparer.Ordinal);
                        foreach (KeyValuePair<string, string> pair in translations)
                            merged[pair.Key] = pair.Value;
                        translations = merged;
                    }
                }

                BrivovelTranslator.SetLanguage(language, translations);
                Debug.Log("[Localization] " + language + ": " + translations.Count + " effective entries (" + source + ").");
            }
            catch (Exception e)
            {
                Debug.LogError("[Localization] Invalid translation JSON for " + language + " (" + source + "): " + e.Message);
            }
        }
    }
}
