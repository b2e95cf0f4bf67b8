/*
 * Builds and serves the per-rarity stat table. Init fills a dictionary with one RarityDef for each
 * rarity from Common to Legendary and registers Epic color overrides with the visual settings.
 * Get, Next and IsMagic are the lookups other code uses afterwards. Init must run before Get,
 * because Get's fallback reads the Common entry that only Init creates.
 */
using System.Collections.Generic;
using UnityEngine;
using QuanoTia.VFX;

namespace QuanoTia
{
    public static class RarityConfig
    {
        /// <summary>
        /// Keyed by rarity and empty until Init runs.
        /// </summary>
        private static readonly Dictionary<ItemRarity, RarityDef> _defs =
            new Dictionary<ItemRarity, RarityDef>();

        public static void Init()
        {
            // Clearing first lets Init run again to rebuild the table without stale entries.
            _defs.Clear();

            // Arguments follow the RarityDef constructor order: armor, weapon, durability and
            // weight bonus fractions, then improve cost, shield block, shield deflection,
            // timed-block flat bonus and tower value; Common's zeros give multipliers of exactly
            // 1.
            _defs[ItemRarity.Common] = new RarityDef(
                ItemRarity.Common, "Common", "#D9D8D2",
                0f, 0f, 0f, 0f,
                0f, 0f, 0f, 0f, 0f);

            _defs[ItemRarity.Uncommon] = new RarityDef(
                ItemRarity.Uncommon, "Uncommon", "#40FF40",
                0.10f, 0.06f, 0.08f, 0.01f,
                0.4f, 
                0.06f, 0.06f, 
                0.05f, 1.05f);

            // For Rare, the 0.15 armor fraction becomes an armor multiplier of 1.15 inside
            // RarityDef.
            _defs[ItemRarity.Rare] = new RarityDef(
                ItemRarity.Rare, "Rare", "#4090FF",
                0.15f, 0.10f, 0.15f, 0.02f,
                0.6f, 
                0.10f, 0.10f, 
                0.10f, 1.10f);

            _defs[ItemRarity.Epic] = new RarityDef(
                ItemRarity.Epic, "Epic", "#B040FF",
                0.20f, 0.15f, 0.25f, 0.03f,
                0.8f, 
                0.15f, 0.15f, 
                0.15f, 1.15f);

            _defs[ItemRarity.Legendary] = new RarityDef(
                ItemRarity.Legendary, "Legendary", "#FFC640",
                0.25f, 0.20f, 0.35f, 0.05f,
                1.2f, 
                0.20f, 0.20f, 
                0.20f, 1.20f);

            // The three Epic overrides give the world beam, world glow and equipped glow layers
            // the same full magenta.
            RarityVisualSettings.SetRarityLayerColorOverride(
                ItemRarity.Epic,
                RarityVisualLayer.WorldBeam,
                new Color(1.00f, 0.00f, 1.00f, 1f));

            RarityVisualSettings.SetRarityLayerColorOverride(
                ItemRarity.Epic,
                RarityVisualLayer.WorldGlow,
                new Color(1.00f, 0.00f, 1.00f, 1f));

            RarityVisualSettings.SetRarityLayerColorOverride(
                ItemRarity.Epic,
                RarityVisualLayer.EquippedGlow,
                new Color(1.00f, 0.00f, 1.00f, 1f));
        }

        public static RarityDef Get(ItemRarity rarity)
        {
            // An unknown rarity falls back to Common; before Init the dictionary is empty, so this
            // indexer throws KeyNotFoundException.
            return _defs.TryGetValue(rarity, out var def)
                ? def
                : _defs[ItemRarity.Common];
        }

        /// <summary>
        /// Legendary stays Legendary; lower rarities move to the enum value one higher.
        /// </summary>
        public static ItemRarity Next(ItemRarity rarity)
            => rarity >= ItemRarity.Legendary
            ? ItemRarity.Legendary
            : rarity + 1;

        public static bool IsMagic(ItemRarity rarity)
            => rarity > ItemRarity.Common;
    }
}
