/*
 * Holds the formulas for Runeforging craft odds and XP. GetCraftChances turns a 0..1 skill factor
 * into percentage weights per rarity. Each rarity above Common fades in through a smoothstep curve
 * over its own skill band, and Common takes the remainder. The XP methods read the Runtime fields,
 * which start at the constant defaults and can be changed at run time without touching the
 * constants.
 */
using UnityEngine;

namespace QuanoTia
{
    /// <summary>
    /// Centralized Rarity, Runeforging odds and Experience reward formulas.
    ///
    /// Runeforging base XP:
    ///   Uncommon craft: 0.75 + 1.25 = 2.00 XP
    ///   Rare craft:     0.75 + 2.25 = 3.00 XP
    ///   Epic craft:     0.75 + 3.25 = 4.00 XP
    ///   Legendary:      0.75 + 5.25 = 6.00 XP
    /// </summary>
    public static class RarityProgression
    {
        public const float SkillIncreaseStep = 0.75f;

        public const float CraftBaseXP = 0.75f;
        public const float CraftBonusXPUncommon = 1.25f;
        public const float CraftBonusXPRare = 2.25f;
        public const float CraftBonusXPEpic = 3.25f;
        public const float CraftBonusXPLegendary = 5.25f;

        public const float ImproveXPToUncommon = 1f;
        public const float ImproveXPToRare = 2f;
        public const float ImproveXPToEpic = 3f;
        public const float ImproveXPToLegendary = 4f;

        public static RarityCraftChances GetCraftChances(float skillFactor)
        {
            // The factor is clamped and scaled to 0..100; at skill 70, Uncommon is 55 × 0.784 =
            // 43.12, Rare is 25 × 0.5 = 12.5, Epic and Legendary are 0, leaving Common at 44.38.
            float skill = Mathf.Clamp01(skillFactor) * 100f;

            RarityCraftChances c = new RarityCraftChances();

            // Bands start at skill 0, 40, 80 and 90 and all reach their maxima of 55, 25, 5 and
            // 0.5 at 100.
            c.Uncommon = SmoothChance(skill, 0f, 100f, 55f);
            c.Rare = SmoothChance(skill, 40f, 100f, 25f);
            c.Epic = SmoothChance(skill, 80f, 100f, 5f);
            c.Legendary = SmoothChance(skill, 90f, 100f, 0.5f);
            // With every maximum reached, the rarer weights sum to 85.5, so Common keeps at least
            // 14.5.
            c.Common = Mathf.Max(0f, 100f - c.Uncommon - c.Rare - c.Epic - c.Legendary);
            return c;
        }

        public static float GetCraftXPReward(ItemRarity craftedRarity)
        {
            switch (craftedRarity)
            {
                case ItemRarity.Uncommon:
                    return RuntimeCraftBaseXP + RuntimeCraftBonusXPUncommon;

                case ItemRarity.Rare:
                    return RuntimeCraftBaseXP + RuntimeCraftBonusXPRare;

                case ItemRarity.Epic:
                    return RuntimeCraftBaseXP + RuntimeCraftBonusXPEpic;

                case ItemRarity.Legendary:
                    return RuntimeCraftBaseXP + RuntimeCraftBonusXPLegendary;

                default:
                    // Common or any unlisted rarity earns only the base XP.
                    return RuntimeCraftBaseXP;
            }
        }

        public static float GetImproveXPReward(ItemRarity targetRarity)
        {
            switch (targetRarity)
            {
                case ItemRarity.Uncommon:
                    return RuntimeImproveXPToUncommon;

                case ItemRarity.Rare:
                    return RuntimeImproveXPToRare;

                case ItemRarity.Epic:
                    return RuntimeImproveXPToEpic;

                case ItemRarity.Legendary:
                    return RuntimeImproveXPToLegendary;

                default:
                    // Improving to Common or an unlisted rarity earns nothing.
                    return 0f;
            }
        }

        private static float SmoothChance(float skill, float startSkill, float maxSkill, float maxChance)
        {
            if (skill <= startSkill)
                return 0f;
            if (skill >= maxSkill)
                return maxChance;

            // Between the bounds the position is eased with smoothstep, 3t² − 2t³, so the chance
            // rises slowly near both ends of the band.
            float t = Mathf.InverseLerp(startSkill, maxSkill, skill);
            t = Mathf.SmoothStep(0f, 1f, t);
            return maxChance * t;
        }

        /// <summary>
        /// Defaults copy the constants above; assigning these fields changes what the reward
        /// methods return.
        /// </summary>
        public static float RuntimeSkillIncreaseStep = SkillIncreaseStep;
        public static float RuntimeCraftBaseXP = CraftBaseXP;
        public static float RuntimeCraftBonusXPUncommon = CraftBonusXPUncommon;
        public static float RuntimeCraftBonusXPRare = CraftBonusXPRare;
        public static float RuntimeCraftBonusXPEpic = CraftBonusXPEpic;
        public static float RuntimeCraftBonusXPLegendary = CraftBonusXPLegendary;

        public static float RuntimeImproveXPToUncommon = ImproveXPToUncommon;
        public static float RuntimeImproveXPToRare = ImproveXPToRare;
        public static float RuntimeImproveXPToEpic = ImproveXPToEpic;
        public static float RuntimeImproveXPToLegendary = ImproveXPToLegendary;
    }
}
