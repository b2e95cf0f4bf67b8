/*
 * Adds movement and stamina or eitr modifiers from equipped legendary items by postfixing each
 * Player equipment-modifier getter. Every patch adds one total read from a per-player cache. The
 * first getter call in a frame rebuilds that cache from the equipped items, and later calls in the
 * same frame reuse it. Armour and shields contribute by slot, weapons by skill type and
 * handedness, and weapons that use eitr also add eitr regeneration.
 */
using System;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using QuanoTia.LocalizationSystem;
using QuanoTia.UI;

namespace QuanoTia.Patches
{
    internal static class LegendaryEquipmentModifierRuntime
    {
        /// <summary>
        /// ConditionalWeakTable does not keep a Player alive; an entry goes away once its player is
        /// garbage-collected.
        /// </summary>
        private static readonly ConditionalWeakTable<Player, CachedModifiers> Cache = new ConditionalWeakTable<Player, CachedModifiers>();

        private sealed class CachedModifiers
        {
            internal float Movement;
            internal float Dodge;
            internal float Attack;
            internal float Block;
            internal float Run;
            internal float Sneak;
            internal float Eitr;
            /// <summary>
            /// Time.frameCount is never negative, so -1 forces a rebuild on first use.
            /// </summary>
            internal int Frame = -1;
        }

        // Vanilla asks for these Player modifiers repeatedly; the legendary totals are
        // recomputed from the equipped items at most once per frame per player.
        private static CachedModifiers Get(Player player)
        {
            if (player == null) return null;
            CachedModifiers cached = Cache.GetOrCreateValue(player);
            int frame = Time.frameCount;
            if (cached.Frame == frame) return cached;

            cached.Frame = frame;
            // Every total is zeroed before summing, so an item that is unequipped or no longer
            // legendary stops counting on the next frame.
            cached.Movement = cached.Dodge = cached.Attack = cached.Block = cached.Run = cached.Sneak = cached.Eitr = 0f;
            Inventory inventory = player.GetInventory();
            // Without an inventory, the zeroed totals are still cached for this frame.
            if (inventory == null) return cached;

            foreach (ItemDrop.ItemData item in inventory.GetEquippedItems())
            {
                if (!RarityLegendaryBonuses.IsLegendary(item)) continue;
                ItemDrop.ItemData.SharedData shared = item.m_shared;
                float movement = shared.m_movementModifier;
                // Only a penalty is softened, never turned into a gain: with m_movementModifier
                // -0.05 and a global bonus of 0.03 it adds min(0, -0.02) + 0.05 = 0.03; with a
                // bonus of 0.10 it adds 0 + 0.05 = 0.05, exactly cancelling the penalty. Items
                // with no penalty add nothing.
                if (movement < 0f) cached.Movement += Math.Min(0f, movement + RarityLegendaryBonuses.GlobalMovementModifierBonus) - movement;

                switch (shared.m_itemType)
                {
                    case ItemDrop.ItemData.ItemType.Helmet: cached.Dodge += RarityLegendaryBonuses.HelmetDodgeStaminaBonus; break;
                    case ItemDrop.ItemData.ItemType.Chest: cached.Attack += RarityLegendaryBonuses.ChestAttackStaminaBonus; break;
                    case ItemDrop.ItemData.ItemType.Legs: cached.Run += RarityLegendaryBonuses.LegsRunStaminaBonus; break;
                    case ItemDrop.ItemData.ItemType.Shield:
                        // Tower shields get no block-stamina bonus.
                        if (!RarityLegendaryBonuses.IsTowerShield(item)) cached.Block += RarityLegendaryBonuses.ShieldBlockStaminaBonus;
                        break;
                }

                // Armour stops here; only weapons reach the eitr and skill-type bonuses.
                if (!item.IsWeapon()) continue;
                bool twoHanded = item.IsTwoHanded();
                // Handedness chooses between the 1H and 2H constants, here and for axes and swords
                // below.
                if (RarityLegendaryBonuses.UsesEitrForAnyAttack(item))
                    cached.Eitr += twoHanded ? RarityLegendaryBonuses.MagicEitrRegenBonus2H : RarityLegendaryBonuses.MagicEitrRegenBonus1H;

                // Skill types not listed add nothing beyond any eitr bonus.
                switch (shared.m_skillType)
                {
                    case Skills.SkillType.Axes: cached.Dodge += twoHanded ? RarityLegendaryBonuses.AxeDodgeStaminaBonus2H : RarityLegendaryBonuses.AxeDodgeStaminaBonus1H; break;
                    case Skills.SkillType.Swords: cached.Block += twoHanded ? RarityLegendaryBonuses.SwordBlockStaminaBonus2H : RarityLegendaryBonuses.SwordBlockStaminaBonus1H; break;
                    case Skills.SkillType.Bows: cached.Attack += RarityLegendaryBonuses.BowAttackStaminaBonus; break;
                    case Skills.SkillType.Crossbows: cached.Attack += RarityLegendaryBonuses.CrossbowAttackStaminaBonus; break;
                    case Skills.SkillType.Pickaxes: cached.Attack += RarityLegendaryBonuses.PickaxeAttackStaminaBonus; break;
                    case Skills.SkillType.Spears: cached.Run += RarityLegendaryBonuses.SpearRunStaminaBonus; break;
                    case Skills.SkillType.Polearms: cached.Run += RarityLegendaryBonuses.PolearmRunStaminaBonus; break;
                    case Skills.SkillType.Knives: cached.Sneak += RarityLegendaryBonuses.KnifeSneakStaminaBonus; break;
                }
            }

            return cached;
        }

        /// <summary>
        /// Each accessor returns 0 for a null player; all of them share the one cache, so several
        /// getters called in one frame build it only once.
        /// </summary>
        internal static float Movement(Player player) { CachedModifiers c = Get(player); return c == null ? 0f : c.Movement; }
        internal static float DodgeStamina(Player player) { CachedModifiers c = Get(player); return c == null ? 0f : c.Dodge; }
        internal static float AttackStamina(Player player) { CachedModifiers c = Get(player); return c == null ? 0f : c.Attack; }
        internal static float BlockStamina(Player player) { CachedModifiers c = Get(player); return c == null ? 0f : c.Block; }
        internal static float RunStamina(Player player) { CachedModifiers c = Get(player); return c == null ? 0f : c.Run; }
        internal static float SneakStamina(Player player) { CachedModifiers c = Get(player); return c == null ? 0f : c.Sneak; }
        internal static float EitrRegen(Player player) { CachedModifiers c = Get(player); return c == null ? 0f : c.Eitr; }
    }

    /// <summary>
    /// The movement total is the sum of the softened penalties from Get, added to the value vanilla
    /// computed.
    /// </summary>
    [HarmonyPatch(typeof(Player), "GetEquipmentMovementModifier")]
    internal static class LegendaryMovementModifierPatch
    {
        private static void Postfix(Player __instance, ref float __result)
        {
            // Adds to __result rather than replacing it, so other postfixes and vanilla's own
            // value are kept; the patches below follow the same pattern.
            __result += LegendaryEquipmentModifierRuntime.Movement(__instance);
        }
    }

    [HarmonyPatch(typeof(Player), "GetEquipmentDodgeStaminaModifier")]
    internal static class LegendaryDodgeStaminaModifierPatch
    {
        private static void Postfix(Player __instance, ref float __result)
        {
            __result += LegendaryEquipmentModifierRuntime.DodgeStamina(__instance);
        }
    }

    [HarmonyPatch(typeof(Player), "GetEquipmentAttackStaminaModifier")]
    internal static class LegendaryAttackStaminaModifierPatch
    {
        private static void Postfix(Player __instance, ref float __result)
        {
            __result += LegendaryEquipmentModifierRuntime.AttackStamina(__instance);
        }
    }

    [HarmonyPatch(typeof(Player), "GetEquipmentBlockStaminaModifier")]
    internal static class LegendaryBlockStaminaModifierPatch
    {
        private static void Postfix(Player __instance, ref float __result)
        {
            __result += LegendaryEquipmentModifierRuntime.BlockStamina(__instance);
        }
    }

    [HarmonyPatch(typeof(Player), "GetEquipmentRunStaminaModifier")]
    internal static class LegendaryRunStaminaModifierPatch
    {
        private static void Postfix(Player __instance, ref float __result)
        {
            __result += LegendaryEquipmentModifierRuntime.RunStamina(__instance);
        }
    }

    [HarmonyPatch(typeof(Player), "GetEquipmentSneakStaminaModifier")]
    internal static class LegendarySneakStaminaModifierPatch
    {
        private static void Postfix(Player __instance, ref float __result)
        {
            __result += LegendaryEquipmentModifierRuntime.SneakStamina(__instance);
        }
    }

    /// <summary>
    /// Only weapons that use eitr for some attack feed this total.
    /// </summary>
    [HarmonyPatch(typeof(Player), "GetEquipmentEitrRegenModifier")]
    internal static class LegendaryEitrRegenModifierPatch
    {
        private static void Postfix(Player __instance, ref float __result)
        {
            __result += LegendaryEquipmentModifierRuntime.EitrRegen(__instance);
        }
    }
}
