/*
 * Computes the material cost of raising an item's rarity by scaling the item's crafting recipe,
 * and checks or takes that cost from a player. GetCost finds the next rarity and passes it to
 * GetCostForTargetRarity. That method multiplies each recipe requirement's quality-1 amount by the
 * tier's improve multiplier and a discount factor, and skips quality-upgrade idols.
 * GetCumulativeCost adds up those per-tier costs from tier 1 to the target. AddOrMerge keeps one
 * entry per shared item name, so repeated materials add up; the player checks and consumption hand
 * the list to ImproveResourceService.
 */
using System;
using System.Collections.Generic;
using QuanoTia.Resources;
using UnityEngine;

namespace QuanoTia.UI
{
    public static class ImproveCost
    {
        /// <summary>
        /// Returns an empty list for a null item or when no higher rarity exists; otherwise it
        /// returns the cost of the single next step only, not the cumulative cost.
        /// </summary>
        public static List<ImproveCostEntry> GetCost(ItemDrop.ItemData item)
        {
            if (item == null)
                return new List<ImproveCostEntry>();

            ItemRarity current = RarityData.GetRarity(item);
            ItemRarity next = RarityConfig.Next(current);

            // RarityConfig.Next returning the same rarity is read as "already at the top tier", so
            // nothing can be bought.
            if (next == current)
                return new List<ImproveCostEntry>();

            return GetCostForTargetRarity(item, next);
        }

        /// <summary>
        /// Cost for a specific target rarity.
        /// Returns empty if item is null, targetRarity is Common (no upgrade), or targetRarity is above Legendary (max).
        /// </summary>
        public static List<ImproveCostEntry> GetCostForTargetRarity(ItemDrop.ItemData item, ItemRarity targetRarity)
        {
            List<ImproveCostEntry> result = new List<ImproveCostEntry>();

            if (item == null || targetRarity <= ItemRarity.Common || targetRarity > ItemRarity.Legendary) return result;

            // With no ObjectDB instance or no recipe for the item there is nothing to scale, so
            // the item has no improve cost.
            Recipe recipe = ObjectDB.instance != null ? ObjectDB.instance.GetRecipe(item) : null;
            if (recipe == null || recipe.m_resources == null) return result;

            RarityDef def = RarityConfig.Get(targetRarity);
            // Both factors combine into one multiplier; for example, 1.5 × 0.8 gives 1.2 for every
            // requirement of this tier.
            float mult = def.ImproveCostMultiplier * RarityMath.GetImproveDiscountFactor();

            for (int i = 0; i < recipe.m_resources.Length; i++)
            {
                Piece.Requirement req = recipe.m_resources[i];
                if (req == null || req.m_resItem == null) continue;
                if (IsVanillaQualityUpgradeIdol(req.m_resItem)) continue;

                // The quality-1 amount is used, so the cost follows the base recipe whatever the
                // item's current quality.
                int baseAmount = req.GetAmount(1);
                // Rounds up, so 3 × 1.2 = 3.6 becomes 4, and any positive product below 1 still
                // becomes 1.
                int scaled = Mathf.CeilToInt(baseAmount * mult);
                // This catches a product at or below zero (a multiplier of zero or less), so a
                // material the recipe really needs still costs at least 1.
                if (scaled <= 0 && baseAmount > 0) scaled = 1;
                // Requirements with a base amount of zero add nothing to the cost.
                if (scaled <= 0) continue;

                AddOrMerge(result, req.m_resItem, scaled);
            }

            return result;
        }

        /// <summary>
        /// Cumulative cost to reach a target rarity from Common (base recipe, no upgrade). Sums cost for each tier 1..targetRarity.
        /// </summary>
        public static List<ImproveCostEntry> GetCumulativeCost(ItemDrop.ItemData item, ItemRarity rarity)
        {
            List<ImproveCostEntry> result = new List<ImproveCostEntry>();
            if (item == null || rarity <= ItemRarity.Common) return result;
            // Tiers are walked by their integer values from 1 up to the target, capped at
            // Legendary; a tier that is not above Common yields an empty list.
            int targetTier = Mathf.Min((int)rarity, (int)ItemRarity.Legendary);
            for (int tier = 1; tier <= targetTier; tier++)
            {
                List<ImproveCostEntry> partial = GetCostForTargetRarity(item, (ItemRarity)tier);
                for (int i = 0; i < partial.Count; i++)
                {
                    ImproveCostEntry e = partial[i];
                    if (e == null || e.Item == null || e.Amount <= 0) continue;
                    AddOrMerge(result, e.Item, e.Amount);
                }
            }
            return result;
        }

        /// <summary>
        /// Merges by the shared item name using ordinal comparison, so two ItemDrop references for
        /// the same material become one entry, and that entry keeps the first reference. Null
        /// items, blank names and amounts of zero or less are ignored.
        /// </summary>
        private static void AddOrMerge(List<ImproveCostEntry> result, ItemDrop item, int amount)
        {
            if (result == null || item == null || item.m_itemData == null || item.m_itemData.m_shared == null || amount <= 0) return;
            string id = item.m_itemData.m_shared.m_name;
            if (string.IsNullOrEmpty(id)) return;
            for (int j = 0; j < result.Count; j++)
            {
                ImproveCostEntry existing = result[j];
                if (existing == null || existing.Item == null || existing.Item.m_itemData == null || existing.Item.m_itemData.m_shared == null) continue;
                if (string.Equals(existing.Item.m_itemData.m_shared.m_name, id, StringComparison.Ordinal))
                {
                    existing.Amount += amount;
                    return;
                }
            }
            result.Add(new ImproveCostEntry { Item = item, Amount = amount });
        }

        private static bool IsVanillaQualityUpgradeIdol(ItemDrop item)
        {
            if (item == null) return false;
            // The GameObject name is preferred because it is the prefab-style name checked below;
            // the component's own name is the fallback.
            string name = item.gameObject != null ? item.gameObject.name : item.name;
            if (string.IsNullOrEmpty(name)) return false;
            // Vanilla quality-upgrade idols are Upgrader<digits> + Weapon/Armor (e.g., Upgrader3Weapon).
            if (!name.StartsWith("Upgrader", StringComparison.Ordinal)) return false;
            int idx = "Upgrader".Length;
            int digitsStart = idx;
            while (idx < name.Length && char.IsDigit(name[idx])) idx++;
            // At least one digit is required, so "UpgraderWeapon" is not matched; for
            // "Upgrader3Weapon" idx stops at 9 and the suffix is "Weapon".
            if (idx == digitsStart) return false;
            string suffix = name.Substring(idx);
            return string.Equals(suffix, "Weapon", StringComparison.Ordinal) ||
                   string.Equals(suffix, "Armor", StringComparison.Ordinal);
        }

        /// <summary>
        /// Passes no target item, so the resource check is not tied to any specific item.
        /// </summary>
        public static bool PlayerHasCost(Player player, List<ImproveCostEntry> cost)
        {
            return ImproveResourceService.HasResources(player, cost, null);
        }

        /// <summary>
        /// Check if player has the cost for a target item.
        /// </summary>
        public static bool PlayerHasCostForItem(Player player, List<ImproveCostEntry> cost, ItemDrop.ItemData targetItem)
        {
            return ImproveResourceService.HasResources(player, cost, targetItem);
        }

        /// <summary>
        /// Consume the improve cost for a target item.
        /// </summary>
        public static bool ConsumeForItem(Player player, List<ImproveCostEntry> cost, ItemDrop.ItemData targetItem)
        {
            // Returns whatever TryConsume reports for this player, cost and target item.
            return ImproveResourceService.TryConsume(player, cost, targetItem);
        }

        public static bool Consume(Player player, List<ImproveCostEntry> cost)
        {
            return ImproveResourceService.TryConsume(player, cost, null);
        }

    }
}
