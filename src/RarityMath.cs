/*
 * Turns Runeforging skill and rarity definitions into numbers. The skill helpers read the local
 * player's Runeforging factor to derive an improve discount and to roll a crafted rarity from the
 * weights in RarityProgression. For non-Common items, the Apply methods replace vanilla armor,
 * durability, damage, block power and deflection by rescaling the shared base and per-level values
 * with RarityConfig multipliers. For Common items they pass the vanilla value through.
 */
using UnityEngine;
using QuanoTia.Runeforging;

namespace QuanoTia
{
    public static class RarityMath
    {
        public static float GetRuneforgingFactor()
        {
            // With no local player the factor is 0.
            Player player = Player.m_localPlayer;
            return player != null
                ? RuneforgingSkillSystem.GetSkillFactor(player)
                : 0f;
        }

        // Reads the existing Runeforging skill.
        public static float GetCraftsmanshipFactor()
            => GetRuneforgingFactor();

        public static float GetImproveDiscountFactor()
        {
            float skill = Mathf.Clamp01(GetRuneforgingFactor());
            // Skill and maximum discount are each clamped to 0..1; with skill 0.5 and a maximum of
            // 0.4 the result is 1 - 0.2 = 0.8.
            return 1f - skill * Mathf.Clamp01(Plugin.ImproveMaxDiscount);
        }

        public static RarityCraftChances GetCraftChances(float skillFactor)
        {
            return RarityProgression.GetCraftChances(skillFactor);
        }

        /// <summary>
        /// Rolls the actual item rarity created by Runeforging.
        /// </summary>
        public static ItemRarity RollCraftedRarity(float skillFactor)
        {
            RarityCraftChances chances = GetCraftChances(skillFactor);
            // The chances are weights and need not sum to 1; their total sets the roll range.
            float total = chances.Common
                        + chances.Uncommon
                        + chances.Rare
                        + chances.Epic
                        + chances.Legendary;

            // When every weight is zero the roll is skipped and Common is returned.
            if (total <= 0f)
                return ItemRarity.Common;

            float roll = Random.Range(0f, total);

            if (roll < chances.Common)
                return ItemRarity.Common;

            // Walks cumulative bands: at full skill the weights are 14.5, 55, 25, 5 and 0.5, so a
            // roll of 70 passes Common, leaves 55.5 which misses Uncommon, and the remaining 0.5
            // lands in Rare.
            roll -= chances.Common;

            if (roll < chances.Uncommon)
                return ItemRarity.Uncommon;

            roll -= chances.Uncommon;

            if (roll < chances.Rare)
                return ItemRarity.Rare;

            roll -= chances.Rare;

            if (roll < chances.Epic)
                return ItemRarity.Epic;

            return ItemRarity.Legendary;
        }

        public static float ApplyArmor(ItemDrop.ItemData item, int quality, float vanilla)
        {
            ItemRarity rarity = item.GetRarity();
            // For non-Common items the vanilla argument is not used; the result is rebuilt from
            // m_armor and m_armorPerLevel.
            if (rarity == ItemRarity.Common) return vanilla;

            RarityDef def = RarityConfig.Get(rarity);

            float finalArmor =
                item.m_shared.m_armor * def.ArmorBaseMultiplier;

            float perLevel =
                item.m_shared.m_armorPerLevel *
                def.ArmorPerLevelMultiplier *
                Mathf.Max(0, quality - 1);

            // Rare with 10 base armor and 2 per level at quality 3 gives 10 × 1.15 = 11.5 plus 2 ×
            // 1.15 × 2 = 4.6, so 16.1.
            return finalArmor + perLevel;
        }

        public static float ApplyDurability(ItemDrop.ItemData item, int quality, float vanilla)
        {
            ItemRarity rarity = item.GetRarity();
            if (rarity == ItemRarity.Common) return vanilla;

            RarityDef def = RarityConfig.Get(rarity);

            // Same shape as armor: for Uncommon, 200 maximum durability becomes 200 × 1.08 = 216
            // before per-level gains.
            float finalDurability =
                item.m_shared.m_maxDurability * def.DurabilityMultiplier;

            float perLevel =
                item.m_shared.m_durabilityPerLevel *
                def.DurabilityPerLevelMultiplier *
                Mathf.Max(0, quality - 1);

            return finalDurability + perLevel;
        }

        public static HitData.DamageTypes ApplyDamage(
            ItemDrop.ItemData item,
            int quality,
            HitData.DamageTypes vanilla)
        {
            ItemRarity rarity = item.GetRarity();
            if (rarity == ItemRarity.Common) return vanilla;

            RarityDef def = RarityConfig.Get(rarity);

            HitData.DamageTypes baseDam =
                ScaleDamage(item.m_shared.m_damages, def.WeaponBaseMultiplier);

            HitData.DamageTypes perLevel =
                ScaleDamage(item.m_shared.m_damagesPerLevel, def.WeaponPerLevelMultiplier);

            // Adds the scaled per-level damage quality - 1 times, so quality 1 yields base damage
            // only.
            baseDam.Add(perLevel, quality - 1);

            return baseDam;
        }

        public static float ApplyBlockPower(
            ItemDrop.ItemData item,
            int quality,
            float vanilla)
        {
            ItemRarity rarity = item.GetRarity();
            if (rarity == ItemRarity.Common) return vanilla;

            RarityDef def = RarityConfig.Get(rarity);

            float baseBlock =
                item.m_shared.m_blockPower * def.ShieldBlockMultiplier;

            // Block power uses ShieldBlockMultiplier for both the base and the per-level part.
            float perLevel =
                item.m_shared.m_blockPowerPerLevel *
                def.ShieldBlockMultiplier *
                Mathf.Max(0, quality - 1);

            return baseBlock + perLevel;
        }

        public static float ApplyDeflectionForce(
            ItemDrop.ItemData item,
            int quality,
            float vanilla)
        {
            ItemRarity rarity = item.GetRarity();
            if (rarity == ItemRarity.Common) return vanilla;

            RarityDef def = RarityConfig.Get(rarity);

            float baseDef =
                item.m_shared.m_deflectionForce * def.ShieldDeflectionMultiplier;

            // Deflection likewise uses one multiplier for both parts.
            float perLevel =
                item.m_shared.m_deflectionForcePerLevel *
                def.ShieldDeflectionMultiplier *
                Mathf.Max(0, quality - 1);

            return baseDef + perLevel;
        }

        private static HitData.DamageTypes ScaleDamage(
            HitData.DamageTypes source,
            float multiplier)
        {
            var d = source;

            // Each listed damage component is scaled by the same multiplier.
            d.m_damage *= multiplier;

            d.m_blunt *= multiplier;
            d.m_slash *= multiplier;
            d.m_pierce *= multiplier;
            d.m_chop *= multiplier;
            d.m_pickaxe *= multiplier;
            d.m_fire *= multiplier;
            d.m_frost *= multiplier;
            d.m_lightning *= multiplier;
            d.m_poison *= multiplier;
            d.m_spirit *= multiplier;

            return d;
        }
    }
}
