/*
 * Keeps one process-wide table of translation entries per language, keyed by language name without
 * regard to case; callers store or fetch a whole entry dictionary by name, or wipe the table.
 */
using System;
using System.Collections.Generic;

namespace QuanoTia.LocalizationSystem
{
    public static class BrivovelTranslator
    {
        private static readonly Dictionary<string, Dictionary<string, string>> Translations =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        public static void Clear()
        {
            Translations.Clear();
        }

        public static void SetLanguage(string language, Dictionary<string, string> entries)
        {
            if (string.IsNullOrEmpty(language) || entries == null) return;
            // Replaces any earlier table for the same language, keeping the caller's dictionary
            // itself, so the caller's later edits show through.
            Translations[language] = entries;
        }

        public static Dictionary<string, string> GetLanguage(string language)
        {
            if (string.IsNullOrEmpty(language)) return null;
            Dictionary<string, string> entries;
            return Translations.TryGetValue(language, out entries) ? entries : null;
        }
    }
}
