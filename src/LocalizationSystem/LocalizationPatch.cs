/*
 * Pushes the mod's translation tables into the game's Localization instance when FejdStartup sets
 * up its GUI and when a language is set up or loaded from CSV. GetTranslations layers the selected
 * language over English, so missing keys fall back to English, and AddTranslations writes each
 * pair with AddWord. TranslationTool localizes tokens and formats them. It falls back to the raw
 * text when no Localization instance exists or formatting fails.
 */
using QuanoTia.Core;
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace QuanoTia.LocalizationSystem
{
    public static class LocalizationPatchHelpers
    {
        public static Dictionary<string, string> GetTranslations(string language)
        {
            // Keys are case-insensitive here, so keys differing only in case collapse into one and
            // the later written value wins.
            Dictionary<string, string> merged = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            Dictionary<string, string> english = BrivovelTranslator.GetLanguage("English");
            if (english != null)
                foreach (KeyValuePair<string, string> pair in english) merged[pair.Key] = pair.Value;

            Dictionary<string, string> selected = BrivovelTranslator.GetLanguage(language);
            // Skipped for English, in any letter case, since the English pass already filled the
            // table.
            if (selected != null && !string.Equals(language, "English", StringComparison.OrdinalIgnoreCase))
                foreach (KeyValuePair<string, string> pair in selected) merged[pair.Key] = pair.Value;

            return merged;
        }

        public static void AddTranslations(Dictionary<string, string> translations, Localization target = null)
        {
            if (translations == null) return;
            target = target ?? Localization.instance;
            if (target == null) return;

            // Localization.AddWord replaces the existing entry if the key already exists. Therefore
            // every setup/reload pass overwrites stale mod keys with the selected language.
            foreach (KeyValuePair<string, string> pair in translations)
                target.AddWord(pair.Key, pair.Value);
        }
    }

    [HarmonyPatch(typeof(FejdStartup), "SetupGui")]
    internal static class FejdStartup_SetupGUI_LocalizationPatch
    {
        private static void Postfix()
        {
            if (Localization.instance == null) return;
            LocalizationPatchHelpers.AddTranslations(LocalizationPatchHelpers.GetTranslations(Localization.instance.GetSelectedLanguage()));
        }
    }

    [HarmonyPatch(typeof(Localization), "SetupLanguage")]
    internal static class Localization_SetupLanguage_Patch
    {
        /// <summary>
        /// Priority.Last runs this postfix after other postfixes on the same method, so these words
        /// overwrite any set earlier in that call.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(Localization __instance, string language)
        {
            LocalizationPatchHelpers.AddTranslations(LocalizationPatchHelpers.GetTranslations(language), __instance);
        }
    }

    [HarmonyPatch(typeof(Localization), "LoadCSV")]
    internal static class Localization_LoadCSV_Patch
    {
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(Localization __instance, string language)
        {
            LocalizationPatchHelpers.AddTranslations(LocalizationPatchHelpers.GetTranslations(language), __instance);
        }
    }

    public static class TranslationTool
    {
        public static string Localize(string token)
        {
            if (string.IsNullOrEmpty(token)) return string.Empty;
            return Localization.instance == null ? token : Localization.instance.Localize(token);
        }

        public static string Format(string token, params object[] args)
        {
            string localized = Localize(token);
            // A translation whose placeholders do not match args, such as "{1}" with one argument,
            // throws FormatException. In that case the unformatted text is returned.
            try { return string.Format(localized, args); }
            catch { return localized; }
        }
    }
}
