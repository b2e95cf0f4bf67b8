/*
 * Holds one rarity's label, color and stat multipliers. The constructor takes bonus fractions and
 * turns most of them into multipliers of the form 1 plus the bonus. Improve cost and the two
 * timed-block values are stored unchanged. RarityConfig.Init builds the instances, and the stat
 * math reads them.
 */
using System;
using UnityEngine;
using QuanoTia.LocalizationSystem;

namespace QuanoTia
{
    public sealed class RarityDef
    {
        public ItemRarity Rarity;
        public string Label;
        public string HexColor;
        /// <summary>
        /// Parsed from HexColor through Unity's ColorUtility in the constructor.
        /// </summary>
        public Color Color;

        public float ArmorBaseMultiplier;
        public float ArmorPerLevelMultiplier;

        public float WeaponBaseMultiplier;
        public float WeaponPerLevelMultiplier;

        public float DurabilityMultiplier;
        public float DurabilityPerLevelMultiplier;

        public float WeightMultiplier;
        public float ImproveCostMultiplier;

        public float ShieldBlockMultiplier;
        public float ShieldDeflectionMultiplier;

        public float ShieldTimedBlockFlatBonus;
        public float ShieldTimedBlockTowerValue;
        /// <summary>
        /// The key is built from the lowercased enum name, so Rare looks up
        /// "$brivovel_rarity_rare".
        /// </summary>
        public string LocalizedLabel
        {
            get
            {
                return TranslationTool.Localize("$brivovel_rarity_" + Rarity.ToString().ToLowerInvariant());
            }
        }

        public RarityDef(
            ItemRarity rarity,
            string label,
            string hex,
            float armor,
            float weapon,
            float durability,
            float weight,
            float improveCost,
            float shieldBlock,
            float shieldDeflection,
            float shieldTimedBlockFlatBonus,
            float shieldTimedBlockTowerValue)
        {
            Rarity = rarity;
            Label = label;
            HexColor = hex;

            ColorUtility.TryParseHtmlString(hex, out Color);

            // Base and per-level multipliers share one input, so an armor fraction of 0.20 gives
            // 1.20 for both.
            ArmorBaseMultiplier = 1f + armor;
            ArmorPerLevelMultiplier = 1f + armor;

            WeaponBaseMultiplier = 1f + weapon;
            WeaponPerLevelMultiplier = 1f + weapon;

            DurabilityMultiplier = 1f + durability;
            DurabilityPerLevelMultiplier = 1f + durability;

            WeightMultiplier = 1f + weight;
            // Stored as given rather than as 1 plus the value, so Common's 0 stays 0 and
            // Legendary's 1.2 stays 1.2.
            ImproveCostMultiplier = improveCost;

            ShieldBlockMultiplier = 1f + shieldBlock;
            ShieldDeflectionMultiplier = 1f + shieldDeflection;

            // Both timed-block values are kept raw; for Epic that is 0.15 and 1.15.
            ShieldTimedBlockFlatBonus = shieldTimedBlockFlatBonus;
            ShieldTimedBlockTowerValue = shieldTimedBlockTowerValue;
        }
    }
}
