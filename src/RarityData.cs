/*
 * Stores an item's rarity, creator and custom name as strings in the item's m_customData
 * dictionary and reads them back with defaults. Most readers tolerate a null item or missing
 * dictionary and return Common, 0 or an empty string. Writers call Ensure to create the
 * dictionary, so they need a non-null item. The display helpers combine the custom name or
 * localized base name with the rarity's hex color from RarityConfig, so RarityConfig.Init must
 * have run first.
 */
using System;
using System.Collections.Generic;

namespace QuanoTia
{
    /// <summary>
    /// Rarity, creator and custom-name storage on ItemDrop.ItemData.m_customData.
    /// </summary>
    public static class RarityData
    {
        public const string KeyRarity = "Brivovel.Rarity";

        public const string KeyCreatorId = "Brivovel.CreatorID";

        public const string KeyCreatorName = "Brivovel.CreatorName";

        public const string KeyCustomName = "Brivovel.CustomName";

        public const string KeyVersion = "Brivovel.Version";

        /// <summary>
        /// Written under KeyVersion alongside each rarity write.
        /// </summary>
        public const string Version = "1";

        public static ItemRarity GetRarity(this ItemDrop.ItemData item)
        {
            if (item == null || item.m_customData == null)
                return ItemRarity.Common;

            if (!item.m_customData.TryGetValue(KeyRarity, out var value))
                return ItemRarity.Common;

            // Integer text in the Common to Legendary range is accepted first; otherwise an enum
            // name is tried case-insensitively, so a stored "Rare" or "rare" both resolve.
            if (int.TryParse(value, out var parsed) &&
                parsed >= (int)ItemRarity.Common &&
                parsed <= (int)ItemRarity.Legendary)
            {
                return (ItemRarity)parsed;
            }

            if (Enum.TryParse(value, true, out ItemRarity named))
                return named;

            // Anything that fails both parses reads as Common.
            return ItemRarity.Common;
        }

        /// <summary>
        /// Writes the same keys as SetRarity but skips ApplyPermanentBonuses, so a previewed
        /// Legendary item gets no applied-bonus marker.
        /// </summary>
        public static void SetRarityPreviewOnly(this ItemDrop.ItemData item, ItemRarity rarity)
        {
            Ensure(item);
            item.m_customData[KeyRarity] = ((int)rarity).ToString();
            item.m_customData[KeyVersion] = Version;
        }

        public static void SetRarity(this ItemDrop.ItemData item, ItemRarity rarity)
        {
            Ensure(item);
            item.m_customData[KeyRarity] = ((int)rarity).ToString();
            item.m_customData[KeyVersion] = Version;
            // Runs after the rarity key is written because ApplyPermanentBonuses reads the rarity
            // back through GetRarity.
            RarityLegendaryBonuses.ApplyPermanentBonuses(item);
        }

        /// <summary>
        /// Only rarities above Common count, so an item explicitly stored as Common reports false.
        /// </summary>
        public static bool HasRarity(this ItemDrop.ItemData item)
            => item != null && item.GetRarity() > ItemRarity.Common;

        public static void SetCreator(this ItemDrop.ItemData item, Player player)
        {
            // Ensure runs before the player check, so a null player still leaves an empty
            // dictionary on the item.
            Ensure(item);

            if (player == null)
                return;

            item.m_customData[KeyCreatorId] = player.GetPlayerID().ToString();
            item.m_customData[KeyCreatorName] = player.GetPlayerName();
        }

        public static long GetCreatorId(this ItemDrop.ItemData item)
        {
            if (item == null || item.m_customData == null)
                return 0;

            // A missing or non-numeric creator id reads as 0, which CanRename treats as no
            // recorded creator.
            return item.m_customData.TryGetValue(KeyCreatorId, out string value) &&
                   long.TryParse(value, out long id)
                ? id
                : 0;
        }

        public static string GetCreatorName(this ItemDrop.ItemData item)
        {
            if (item == null || item.m_customData == null)
                return string.Empty;

            return item.m_customData.TryGetValue(KeyCreatorName, out string name)
                ? name
                : string.Empty;
        }

        public static bool CanRename(this ItemDrop.ItemData item, Player player)
        {
            if (item == null || player == null)
                return false;

            if (item.GetRarity() != ItemRarity.Legendary)
                return false;

            long creatorId = item.GetCreatorId();

            // Only Legendary items can be renamed: by any player when no creator is recorded,
            // otherwise only by the player whose id matches.
            return creatorId == 0 ||
                   creatorId == player.GetPlayerID();
        }

        public static string GetCustomName(this ItemDrop.ItemData item)
        {
            if (item == null || item.m_customData == null)
                return string.Empty;

            return item.m_customData.TryGetValue(KeyCustomName, out string name)
                ? name
                : string.Empty;
        }

        public static void SetCustomName(this ItemDrop.ItemData item, string name)
        {
            Ensure(item);

            // Null or empty removes the name; other text is trimmed, so "  Edge  " is stored as
            // "Edge", and all-whitespace input is stored as an empty string that GetDisplayName
            // treats as no custom name.
            if (string.IsNullOrEmpty(name))
                item.m_customData.Remove(KeyCustomName);
            else
                item.m_customData[KeyCustomName] = name.Trim();
        }

        public static string GetDisplayName(this ItemDrop.ItemData item)
        {
            string custom = item.GetCustomName();

            // Falls back to the localized shared name; unlike the other readers this path
            // dereferences item and m_shared, so neither may be null.
            return string.IsNullOrEmpty(custom)
                ? Localization.instance.Localize(item.m_shared.m_name)
                : custom;
        }

        public static string GetColoredDisplayName(this ItemDrop.ItemData item)
        {
            ItemRarity rarity = item.GetRarity();
            RarityDef def = RarityConfig.Get(rarity);
            string name = item.GetDisplayName();

            // Common names come back without a color tag; other rarities are wrapped in a Unity
            // rich-text color tag built from the definition's hex string.
            if (rarity == ItemRarity.Common)
                return name;

            return "<color=" + def.HexColor + ">" + name + "</color>";
        }

        /// <summary>
        /// Creates the dictionary on demand; the item itself must not be null.
        /// </summary>
        private static void Ensure(ItemDrop.ItemData item)
        {
            if (item.m_customData == null)
                item.m_customData = new Dictionary<string, string>();
        }
    }
}
