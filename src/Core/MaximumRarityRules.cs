/*
 * Parses the maximum-rarity config string into a prefab-name lookup and answers, per item, the
 * highest rarity it may reach. Update swaps in a freshly built dictionary, so lookups never see a
 * half-built table. Items without a rule, or without a drop prefab, are capped at Legendary.
 */
using System;
using System.Collections.Generic;

namespace QuanoTia.Core
{
    internal static class MaximumRarityRules
    {
        internal struct Entry
        {
            internal string PrefabId;
            internal ItemRarity Limit;
        }

        private static Dictionary<string, ItemRarity> _rules =
            new Dictionary<string, ItemRarity>(StringComparer.Ordinal);

        internal static void Update(string value)
        {
            Dictionary<string, ItemRarity> next = new Dictionary<string, ItemRarity>(StringComparer.Ordinal);
            if (!string.IsNullOrWhiteSpace(value))
            {
                string[] entries = value.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < entries.Length; i++)
                {
                    string trimmed = entries[i].Trim();
                    int separator = trimmed.LastIndexOf(':');
                    // Skips entries with no colon, a leading colon or a trailing colon. The last
                    // colon is the separator, and a later duplicate prefab replaces an earlier
                    // one.
                    if (separator <= 0 || separator >= trimmed.Length - 1) continue;
                    string prefab = trimmed.Substring(0, separator).Trim();
                    string rarityText = trimmed.Substring(separator + 1).Trim();
                    ItemRarity rarity;
                    if (prefab.Length > 0 && prefab.IndexOfAny(new[] { ';', ':' }) < 0 &&
                        Enum.TryParse(rarityText, true, out rarity) && rarity >= ItemRarity.Common && rarity <= ItemRarity.Legendary)
                        next[prefab] = rarity;
                }
            }
            _rules = next;
        }

        /// <summary>
        /// Tries the prefab name as it is, then without a trailing "(Clone)". For example,
        /// "Foo(Clone)" and "Foo (Clone)" both look up "Foo".
        /// </summary>
        internal static ItemRarity GetLimit(ItemDrop.ItemData item)
        {
            if (item == null || item.m_dropPrefab == null || _rules.Count == 0) return ItemRarity.Legendary;
            string name = item.m_dropPrefab.name;
            if (string.IsNullOrEmpty(name)) return ItemRarity.Legendary;
            ItemRarity value;
            if (_rules.TryGetValue(name, out value)) return value;
            if (name.EndsWith("(Clone)", StringComparison.Ordinal))
            {
                string original = name.Substring(0, name.Length - 7).TrimEnd();
                if (_rules.TryGetValue(original, out value)) return value;
            }
            return ItemRarity.Legendary;
        }

        internal static bool HasRule(ItemDrop.ItemData item)
        {
            if (item == null || item.m_dropPrefab == null || _rules.Count == 0) return false;
            string name = item.m_dropPrefab.name;
            if (string.IsNullOrEmpty(name)) return false;
            if (_rules.ContainsKey(name)) return true;
            return name.EndsWith("(Clone)", StringComparison.Ordinal) && _rules.ContainsKey(name.Substring(0, name.Length - 7).TrimEnd());
        }

        /// <summary>
        /// Strictly below the limit: an item already at its limit cannot advance, and with no rule
        /// anything below Legendary can.
        /// </summary>
        internal static bool CanAdvance(ItemDrop.ItemData item)
        {
            return item != null && RarityData.GetRarity(item) < GetLimit(item);
        }
    }
}
