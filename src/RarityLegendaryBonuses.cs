/*
 * Decides whether an item counts as Legendary and applies the Legendary-only adjustments this file
 * computes itself: a flat cape armor bonus, a club durability multiplier and a marker stored in
 * m_customData. It also provides tower-shield and eitr-use checks. Each adjustment method returns
 * its input unchanged when the item does not qualify.
 */
using System;
using System.Reflection;
using HarmonyLib;

namespace QuanoTia
{
    public static class RarityLegendaryBonuses
    {
        /// <summary>
        /// ApplyPermanentBonuses stores the text "true" under this key.
        /// </summary>
        public const string LegendaryAppliedKey = "$brivovel_legendary_bonuses_applied";

        public const float GlobalMovementModifierBonus = 0.01f;

        /// <summary>
        /// Stamina values are negative fractions and the eitr regeneration values positive; of all
        /// these constants, this file reads only the cape armor value and the two club durability
        /// multipliers.
        /// </summary>
        public const float HelmetDodgeStaminaBonus = -0.02f;
        public const float ChestAttackStaminaBonus = -0.02f;
        public const float LegsRunStaminaBonus = -0.02f;
        public const float ShieldBlockStaminaBonus = -0.05f;

        public const float TowerShieldTimedBlockMinimum = 1.10f;

        public const float CapeArmorBonus = 1f;

        public const float MaceDurabilityBonusMultiplier = 1.05f;
        public const float TwoHandedMaceDurabilityBonusMultiplier = 1.10f;

        public const float SwordBlockStaminaBonus1H = -0.02f;
        public const float SwordBlockStaminaBonus2H = -0.04f;
        public const float AxeDodgeStaminaBonus1H = -0.02f;
        public const float AxeDodgeStaminaBonus2H = -0.04f;
        public const float SpearRunStaminaBonus = -0.02f;
        public const float PolearmRunStaminaBonus = -0.04f;
        public const float KnifeSneakStaminaBonus = -0.08f;
        public const float BowAttackStaminaBonus = -0.02f;
        public const float CrossbowAttackStaminaBonus = -0.03f;
        public const float PickaxeAttackStaminaBonus = -0.05f;

        public const float MagicEitrRegenBonus1H = 0.03f;
        public const float MagicEitrRegenBonus2H = 0.06f;

        public static bool IsLegendary(ItemDrop.ItemData item)
        {
            // Requires rarity eligibility as well as Legendary rarity, so an item whose attack
            // consumes it never counts as Legendary even if its stored rarity says so.
            return item != null &&
                   item.m_shared != null &&
                   ItemFilters.IsRarityEligible(item) &&
                   item.GetRarity() == ItemRarity.Legendary;
        }

        public static bool IsTowerShield(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null)
                return false;

            // In Valheim the practical Tower Shield condition is:
            // Shield + effectively no timed-block advantage above the normal
            // shield timing (m_timedBlockBonus <= 1.0).
            // This intentionally supports tower shields from other mods too.
            if (item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield)
                return false;

            // A shield with a timed-block bonus of 1 or less counts as a tower shield; a shield
            // with 1.5 does not.
            return item.m_shared.m_timedBlockBonus <= 1f;
        }

        public static void ApplyPermanentBonuses(ItemDrop.ItemData item)
        {
            if (!IsLegendary(item))
                return;

            // The marker is written only into an existing dictionary; when called from SetRarity,
            // Ensure has already created it.
            if (item.m_customData == null)
                return;

            item.m_customData[LegendaryAppliedKey] = "true";
        }

        public static float ApplyCapeArmorBonus(ItemDrop.ItemData item, float armor)
        {
            if (!IsLegendary(item))
                return armor;

            if (item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shoulder)
                return armor;

            // Flat addition for Shoulder items only, so a Legendary cape with 10 armor returns 11.
            return armor + CapeArmorBonus;
        }


        public static float ApplyWeaponDurability(ItemDrop.ItemData item, float durability)
        {
            if (!IsLegendary(item))
                return durability;

            if (!item.IsWeapon() || item.m_shared == null)
                return durability;

            // Only items that use the Clubs skill get the bonus.
            if (item.m_shared.m_skillType != Skills.SkillType.Clubs)
                return durability;

            // For a durability of 200, a two-handed club returns 220 and a one-handed one returns
            // 210.
            return item.IsTwoHanded()
                ? durability * TwoHandedMaceDurabilityBonusMultiplier
                : durability * MaceDurabilityBonusMultiplier;
        }



        public static bool UsesEitrForAnyAttack(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null)
                return false;

            // True when either the primary or the secondary attack has a positive eitr cost.
            return AttackUsesEitr(item.m_shared.m_attack) ||
                   AttackUsesEitr(item.m_shared.m_secondaryAttack);
        }

        private static bool AttackUsesEitr(Attack attack)
        {
            if (attack == null)
                return false;

            // Fields are fetched by reflection on each call, so any instance field whose name
            // contains "eitr" in any letter case is considered, whatever its exact name.
            var fields = typeof(Attack).GetFields(
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

            for (int i = 0; i < fields.Length; i++)
            {
                var field = fields[i];
                if (field == null || string.IsNullOrEmpty(field.Name))
                    continue;

                // m_attackStamina is Stamina. m_attackEitr / m_secondaryAttackEitr are Eitr.
                if (field.Name.IndexOf("eitr", StringComparison.OrdinalIgnoreCase) < 0)
                    continue;

                object value = field.GetValue(attack);

                // Only positive float or int values count; other field types and zero or negative
                // values are skipped.
                if (value is float floatValue && floatValue > 0f)
                    return true;

                if (value is int intValue && intValue > 0)
                    return true;
            }

            return false;
        }
    }
}
