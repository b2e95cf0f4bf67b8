/*
 * Harmony patches that apply rarity to item stats and let the local player rename legendary items
 * at a crafting station. The stat postfixes leave ineligible items untouched and otherwise pass
 * vanilla's armor, max durability, damage, block power and deflection force through RarityMath.
 * Armor and durability then also get their legendary bonuses. The UseItem prefix takes over items
 * used on a station, checks range, usability, rarity and rename rights, and opens a name prompt;
 * the hover postfix appends a rename hint.
 */
using HarmonyLib;
using UnityEngine;
using QuanoTia.LocalizationSystem;
using QuanoTia.UI;

namespace QuanoTia.Patches
{
    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetArmor", new[] { typeof(int), typeof(float) })]
    public static class ArmorPatch
    {
        private static void Postfix(ItemDrop.ItemData __instance, int quality, float worldLevel, ref float __result)
        {
            if (!ItemFilters.IsRarityEligible(__instance)) return;
            // Rarity scaling runs first, and the cape bonus is applied to the already scaled
            // value.
            __result = RarityMath.ApplyArmor(__instance, quality, __result);
            __result = RarityLegendaryBonuses.ApplyCapeArmorBonus(__instance, __result);
        }
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetMaxDurability", new[] { typeof(int) })]
    public static class DurabilityPatch
    {
        private static void Postfix(ItemDrop.ItemData __instance, int quality, ref float __result)
        {
            if (!ItemFilters.IsRarityEligible(__instance)) return;
            __result = RarityMath.ApplyDurability(__instance, quality, __result);
            // The weapon durability bonus likewise works on the rarity-scaled maximum.
            __result = RarityLegendaryBonuses.ApplyWeaponDurability(__instance, __result);
        }
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetDamage", new[] { typeof(int), typeof(float) })]
    public static class DamagePatch
    {
        private static void Postfix(ItemDrop.ItemData __instance, int quality, float worldLevel, ref HitData.DamageTypes __result)
        {
            if (!ItemFilters.IsRarityEligible(__instance)) return;
            // Only quality reaches RarityMath here; worldLevel has already shaped vanilla's
            // __result.
            __result = RarityMath.ApplyDamage(__instance, quality, __result);
        }
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetBaseBlockPower", new[] { typeof(int) })]
    public static class BaseBlockPowerPatch
    {
        private static void Postfix(ItemDrop.ItemData __instance, int quality, ref float __result)
        {
            if (!ItemFilters.IsRarityEligible(__instance)) return;
            __result = RarityMath.ApplyBlockPower(__instance, quality, __result);
        }
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetDeflectionForce", new[] { typeof(int) })]
    public static class DeflectionForcePatch
    {
        private static void Postfix(ItemDrop.ItemData __instance, int quality, ref float __result)
        {
            if (!ItemFilters.IsRarityEligible(__instance)) return;
            __result = RarityMath.ApplyDeflectionForce(__instance, quality, __result);
        }
    }

    [HarmonyPatch(typeof(CraftingStation), "UseItem")]
    public static class CraftingStationLegendaryRenameUseItemPatch
    {
        private static bool Prefix(CraftingStation __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            Player player = user as Player;
            // Uses by anyone other than the local player go to vanilla UseItem unchanged.
            if (__instance == null || player == null || player != Player.m_localPlayer)
            {
                return true;
            }

            if (item == null || item.m_shared == null)
            {
                return true;
            }

            if (!__instance.InUseDistance(player))
            {
                // Out of range or unusable stations swallow the use, with __result false.
                __result = false;
                return false;
            }

            if (!__instance.CheckUsable(player, true))
            {
                __result = false;
                return false;
            }

            // Ineligible items continue to vanilla; from here on every path skips vanilla and
            // reports __result true, even when the rename is refused.
            if (!ItemFilters.IsRarityEligible(item))
            {
                return true;
            }

            // Non-legendary items are refused with a centre message.
            if (RarityData.GetRarity(item) != ItemRarity.Legendary)
            {
                player.Message(MessageHud.MessageType.Center, TranslationTool.Localize("$brivovel_legendary_only_rename"));
                __result = true;
                return false;
            }

            // RarityData decides who may rename; others get the creator-only message.
            if (!RarityData.CanRename(item, player))
            {
                player.Message(MessageHud.MessageType.Center, TranslationTool.Localize("$brivovel_legendary_creator_only"));
                __result = true;
                return false;
            }

            if (TextInput.instance == null)
            {
                player.Message(MessageHud.MessageType.Center, TranslationTool.Localize("$brivovel_text_input_unavailable"));
                __result = true;
                return false;
            }

            // The receiver holds the item and applies the typed name; input length is capped at
            // Plugin.LegendaryNameLimit, and the station is then poked as in use.
            TextInput.instance.RequestText(new LegendaryNameReceiver(item), TranslationTool.Localize("$brivovel_legendary_rename_prompt"), Plugin.LegendaryNameLimit);
            __instance.PokeInUse();
            __result = true;
            return false;
        }
    }

    [HarmonyPatch(typeof(CraftingStation), "GetHoverText")]
    public static class CraftingStationLegendaryRenameHoverPatch
    {
        private static void Postfix(CraftingStation __instance, ref string __result)
        {
            if (__instance == null || Player.m_localPlayer == null) return;
            // The hint is added only while the local player is within use range.
            if (!__instance.InUseDistance(Player.m_localPlayer)) return;

            string hint = "\n[<color=yellow><b>1-8</b></color>] Rename item : Legendary";
            __result += Localization.instance.Localize(hint);
        }
    }
}
