/*
 * Harmony patches that give newly crafted items a rarity and rebuild the hover text of dropped
 * rarity-eligible items. Around crafting, the prefix snapshots the local player's inventory. The
 * postfix then finds the new item, rolls a rarity capped at the item's maximum, records rarity and
 * creator, grants runeforging XP and announces anything above Common. The hover prefix writes a
 * coloured name with a rarity tag and stack count and skips the original method.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using QuanoTia.LocalizationSystem;

namespace QuanoTia.Patches
{
    [HarmonyPatch(typeof(InventoryGui), "DoCrafting", new[] { typeof(Player) })]
    public static class CraftingRarityPatches
    {
        /// <summary>
        /// Notes the items held before the craft, so an aborted craft never takes one of them as
        /// the new item.
        /// </summary>
        private static void Prefix(out List<ItemDrop.ItemData> __state)
        {
            // The new list is a separate collection, so items added by the craft do not appear in
            // it; with no local player it is null and the postfix does no before-craft check.
            __state = Player.m_localPlayer != null ? new List<ItemDrop.ItemData>(Player.m_localPlayer.GetInventory().GetAllItems()) : null;
        }

        private static void Postfix(InventoryGui __instance, List<ItemDrop.ItemData> __state)
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;

            ItemDrop.ItemData upgradeItem = Traverse.Create(__instance).Field("m_craftUpgradeItem").GetValue<ItemDrop.ItemData>();
            Recipe recipe = Traverse.Create(__instance).Field("m_craftRecipe").GetValue<Recipe>();
            // Upgrading an existing item gets no roll; only a plain recipe craft is considered.
            if (recipe == null || upgradeItem != null) return;
            if (recipe.m_item == null) return;

            ItemDrop.ItemData source = recipe.m_item.m_itemData;
            if (!ItemFilters.IsRarityEligible(source)) return;

            // Takes the last matching inventory slot as the new item; one held before the craft
            // means nothing was crafted. The rarity-key check below keeps an older, already rolled
            // item from being rerolled or paying XP twice.
            ItemDrop.ItemData crafted = FindNewestMatchingItem(player, source.m_shared.m_name);
            if (crafted == null || (__state != null && __state.Contains(crafted))) return;
            if (crafted.m_customData != null && crafted.m_customData.ContainsKey(RarityData.KeyRarity)) return;

            float factor = RarityMath.GetRuneforgingFactor();
            // The roll uses the player's runeforging factor, read fresh on every craft.
            ItemRarity rarity = RarityMath.RollCraftedRarity(factor);

            ItemRarity maximum = QuanoTia.Core.MaximumRarityRules.GetLimit(crafted);
            // A roll above the item's limit is lowered to the limit, so a Legendary roll on an
            // item capped at a lower tier is stored at that tier.
            if (rarity > maximum) rarity = maximum;

            RarityData.SetRarity(crafted, rarity);
            RarityData.SetCreator(crafted, player);

            // XP follows the final, capped rarity, not the raw roll.
            float xp = RarityProgression.GetCraftXPReward(rarity);
            QuanoTia.Runeforging.RuneforgingSkillSystem.Raise(player, xp);

            // Common crafts stay silent; the message shows the rarity label, the localized item
            // name and the XP with up to two decimals.
            if (rarity > ItemRarity.Common)
            {
                RarityDef def = RarityConfig.Get(rarity);
                player.Message(MessageHud.MessageType.Center, TranslationTool.Format("$brivovel_crafted_rarity", def.LocalizedLabel, Localization.instance.Localize(crafted.m_shared.m_name), xp.ToString("0.##")));
            }
        }

        private static ItemDrop.ItemData FindNewestMatchingItem(Player player, string sharedName)
        {
            var items = player.GetInventory().GetAllItems();
            // Walks backward through the item list, so the last matching entry in inventory order
            // wins.
            for (int i = items.Count - 1; i >= 0; i--)
            {
                if (items[i] != null && items[i].m_shared.m_name == sharedName) return items[i];
            }
            return null;
        }
    }

    [HarmonyPatch(typeof(ItemDrop), "GetHoverText")]
    public static class ItemDropHoverRarityPatch
    {
        private static bool Prefix(ItemDrop __instance, ref string __result)
        {
            if (__instance == null || __instance.m_itemData == null) return true;
            ItemDrop.ItemData item = __instance.m_itemData;
            if (item.m_shared == null) return true;
            if (!ItemFilters.IsRarityEligible(item)) return true;

            Localization loc = Localization.instance;
            if (loc == null) return true;

            ItemRarity rarity = RarityData.GetRarity(item);
            RarityDef def = RarityConfig.Get(rarity);
            // A custom name, when present, takes the place of the localized base name.
            string name = RarityData.GetCustomName(item);
            if (string.IsNullOrEmpty(name)) name = loc.Localize(item.m_shared.m_name);
            // Common items get no bracketed tag, and a stack of one shows no count.
            string rarityLabel = rarity == ItemRarity.Common ? "" : " [" + def.LocalizedLabel + "]";
            string stack = item.m_stack > 1 ? " x" + item.m_stack : "";

            __result = "<color=" + def.HexColor + ">" + name + rarityLabel + stack + "</color>\n" +
                       "[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup";

            // The $ tokens in the pickup line and any in the name are resolved by this single
            // Localize call.
            __result = loc.Localize(__result);
            // Returning false suppresses the vanilla hover text; every earlier bail-out returns
            // true, so vanilla runs for missing data, ineligible items or a missing localization
            // instance.
            return false;
        }
    }
}
