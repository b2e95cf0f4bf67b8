/*
 * Carries an item's custom data from the item consumed by InventoryGui.DoCrafting to the item that
 * replaces it. A prefix on DoCrafting snapshots the upgrade target into an UpgradeState and
 * publishes it in the static ActiveUpgrade. While that is set, a postfix on the ten-argument
 * Inventory.AddItem copies the snapshot onto an added item with the same prefab, variant and
 * inventory. After DoCrafting, its postfix searches the inventory itself when that hook did not
 * restore anything, and with no replacement found it tries the half refund of the cumulative
 * rarity cost. The postfix and a finalizer then clear ActiveUpgrade, so later AddItem calls are
 * left alone.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using QuanoTia.UI;
using HarmonyLib;
using UnityEngine;

namespace QuanoTia.Compatibility
{
    /// <summary>
    /// Keeps Brivovel custom item state on upgraded equipment.
    ///
    /// Upstream Forge of Potential calls these Humanoid methods while
    /// upgrading:
    ///
    /// - CanUpgradeItem(ItemData)
    /// - RemoveOneItem()
    /// - RemoveOneItemCountFromInventory(string, int)
    /// - GetInventory().RemoveItem(ItemData)
    /// - GetInventory().AddItem(string, int, int, int, long, string, Vector2i, bool)
    ///
    /// The AddItem call is important. When upstream Vanilla-QoL is loaded, its
    /// InventoryGui_DoCrafting_Patch can set item count to 0, temporarily move the
    /// item to another inventory, fall back to Inventory.AddItem/DropItem if overflow
    /// is impossible, and finally copy back only part of the item data. Brivovel must
    /// restore its custom data across all of those paths.
    /// </summary>
    internal static class UpgradeCustomDataPreserver
    {
        /// <summary>
        /// Reflection handles are resolved once and any may be null. Every user treats null as
        /// 'skip this step': Capture returns null, NotifyInventoryChanged does nothing, and the
        /// forge check stays false.
        /// </summary>
        private static readonly FieldInfo CraftUpgradeItemField =
            AccessTools.Field(typeof(InventoryGui), "m_craftUpgradeItem");

        private static readonly MethodInfo InventoryChangedMethod =
            AccessTools.Method(typeof(Inventory), "Changed", new[] { typeof(bool), typeof(bool) });

        private static readonly FieldInfo CraftingStationUpgraderField =
            AccessTools.Field(typeof(CraftingStation), "m_upgrader");

        /// <summary>
        /// Set and cleared by the DoCrafting patch and read by the AddItem postfix; null means no
        /// upgrade is being tracked.
        /// </summary>
        internal static UpgradeState ActiveUpgrade;

        /// <summary>
        /// Snapshot taken before DoCrafting runs. CustomDataRestored is later set by
        /// RestoreCustomData and RarityRefundIssued by the refund, so each step is recorded once
        /// per upgrade.
        /// </summary>
        internal sealed class UpgradeState
        {
            internal Player Player;
            internal Inventory Inventory;
            internal ItemDrop.ItemData OriginalItem;
            internal GameObject DropPrefab;
            internal string PrefabName;
            internal Vector2i GridPosition;
            internal int Variant;
            internal int OriginalQuality;
            internal Dictionary<string, string> CustomData;
            internal ItemRarity OriginalRarity;
            internal bool IsForgeOfPotential;
            internal bool CustomDataRestored;
            internal bool RarityRefundIssued;
        }

        /// <summary>
        /// Returns null, which switches off every later step, unless the upgrade target exists, has
        /// a drop prefab and at least one custom-data entry, and is in the player's inventory.
        /// </summary>
        internal static UpgradeState Capture(InventoryGui gui, Player player)
        {
            if (gui == null || player == null || CraftUpgradeItemField == null)
            {
                return null;
            }

            ItemDrop.ItemData originalItem = CraftUpgradeItemField.GetValue(gui) as ItemDrop.ItemData;
            if (originalItem == null || originalItem.m_dropPrefab == null || originalItem.m_customData == null || originalItem.m_customData.Count == 0)
            {
                return null;
            }

            Inventory inventory = player.GetInventory();
            if (inventory == null || !inventory.ContainsItem(originalItem))
            {
                return null;
            }

            // The station's non-public m_upgrader value marks a Forge of Potential; a missing
            // station or field, or a value that is not a bool, counts as false.
            CraftingStation station = player.GetCurrentCraftingStation();
            bool isForgeOfPotential = false;
            if (station != null && CraftingStationUpgraderField != null)
            {
                object value = CraftingStationUpgraderField.GetValue(station);
                isForgeOfPotential = value is bool && (bool)value;
            }

            // CustomData is copied into a new dictionary, so edits to the original item's
            // dictionary during crafting do not reach the snapshot.
            return new UpgradeState
            {
                Player = player,
                Inventory = inventory,
                OriginalItem = originalItem,
                DropPrefab = originalItem.m_dropPrefab,
                PrefabName = NormalizePrefabName(originalItem.m_dropPrefab.name),
                GridPosition = originalItem.m_gridPos,
                Variant = originalItem.m_variant,
                OriginalQuality = originalItem.m_quality,
                CustomData = new Dictionary<string, string>(originalItem.m_customData),
                OriginalRarity = RarityData.GetRarity(originalItem),
                IsForgeOfPotential = isForgeOfPotential
            };
        }

        /// <summary>
        /// Requires the same Inventory instance as captured, a name passed to AddItem and a result
        /// prefab that both match the captured prefab once '(Clone)' is stripped, and an unchanged
        /// variant. Quality is not compared.
        /// </summary>
        internal static bool IsReplacementCandidate(UpgradeState state, Inventory inventory, string addedPrefabName, ItemDrop.ItemData result)
        {
            if (state == null || inventory == null || result == null || result.m_dropPrefab == null)
            {
                return false;
            }

            if (!ReferenceEquals(state.Inventory, inventory))
            {
                return false;
            }

            string normalizedAdded = NormalizePrefabName(addedPrefabName);
            string normalizedResultPrefab = NormalizePrefabName(result.m_dropPrefab.name);
            if (!string.Equals(normalizedAdded, state.PrefabName, StringComparison.Ordinal)
                || !string.Equals(normalizedResultPrefab, state.PrefabName, StringComparison.Ordinal))
            {
                return false;
            }

            if (result.m_variant != state.Variant)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Overlays the snapshot onto the target: snapshot keys overwrite, and keys found only on
        /// the target survive. Setting CustomDataRestored tells the DoCrafting postfix that the
        /// item is already handled.
        /// </summary>
        internal static void RestoreCustomData(UpgradeState state, ItemDrop.ItemData target)
        {
            if (state == null || target == null || state.CustomData == null)
            {
                return;
            }

            // An item with no dictionary gets an empty one, so the overlay below always has
            // somewhere to write.
            if (target.m_customData == null)
            {
                target.m_customData = new Dictionary<string, string>();
            }

            foreach (KeyValuePair<string, string> kv in state.CustomData)
            {
                target.m_customData[kv.Key] = kv.Value;
            }

            state.CustomDataRestored = true;
        }

        internal static ItemDrop.ItemData FindReplacementFallback(UpgradeState state)
        {
            if (state == null || state.Inventory == null)
            {
                return null;
            }

            // Normal case for upstream Forge of Potential: the item count is zero,
            // FindCraftingUpgradeItem searches the same grid position, and the
            // upgraded prefab is readded there. Variant is important because the
            // Forge of Potential itself uses quality as the variant selector.
            ItemDrop.ItemData sameSlot = state.Inventory.GetItemAt(state.GridPosition.x, state.GridPosition.y);
            if (MatchesOriginalPrefab(state, sameSlot))
            {
                return sameSlot;
            }

            // The slot lookup found no match, so the whole inventory is scanned. A candidate whose
            // quality differs wins at once; otherwise the first match without custom data is used.
            List<ItemDrop.ItemData> items = state.Inventory.GetAllItems();
            ItemDrop.ItemData bestWithoutCustomData = null;
            for (int i = 0; i < items.Count; i++)
            {
                ItemDrop.ItemData candidate = items[i];
                if (!MatchesOriginalPrefab(state, candidate) || candidate.m_variant != state.Variant)
                {
                    continue;
                }

                // The captured original is never returned as its own replacement.
                if (ReferenceEquals(candidate, state.OriginalItem))
                {
                    continue;
                }

                // If quality changed, it is very likely the Forge of Potential result.
                if (candidate.m_quality != state.OriginalQuality)
                {
                    return candidate;
                }

                // Only the first quality-unchanged match with a null or empty dictionary is kept;
                // with two such stacks, the earlier one in GetAllItems order wins.
                if (bestWithoutCustomData == null && (candidate.m_customData == null || candidate.m_customData.Count == 0))
                {
                    bestWithoutCustomData = candidate;
                }
            }

            return bestWithoutCustomData;
        }

        private static bool MatchesOriginalPrefab(UpgradeState state, ItemDrop.ItemData item)
        {
            return state != null
                && item != null
                && item.m_dropPrefab != null
                && string.Equals(NormalizePrefabName(item.m_dropPrefab.name), state.PrefabName, StringComparison.Ordinal);
        }

        /// <summary>
        /// Acts once per state, and only for a Forge of Potential upgrade of an item whose captured
        /// rarity is above Common. Each cumulative cost entry gives back half its amount rounded
        /// down, e.g. 5 gives 2 and 1 gives nothing.
        /// </summary>
        internal static void RefundHalfCumulativeRarityCost(UpgradeState state)
        {
            if (state == null || state.RarityRefundIssued || !state.IsForgeOfPotential || state.Player == null || state.Inventory == null || state.OriginalItem == null || state.OriginalRarity <= ItemRarity.Common)
            {
                return;
            }

            // The flag is set before any items are handed out, so a second call on the same state
            // returns early.
            state.RarityRefundIssued = true;
            List<ImproveCostEntry> cost = ImproveCost.GetCumulativeCost(state.OriginalItem, state.OriginalRarity);
            for (int i = 0; i < cost.Count; i++)
            {
                ImproveCostEntry entry = cost[i];
                if (entry == null || entry.Item == null || entry.Item.m_itemData == null || entry.Amount <= 0)
                {
                    continue;
                }

                int refund = Mathf.FloorToInt(entry.Amount * 0.5f);
                if (refund <= 0)
                {
                    continue;
                }

                GiveOrDropRefund(state.Player, state.Inventory, entry.Item, refund);
            }
        }

        /// <summary>
        /// Splits the amount into stacks no larger than the resource's max stack, which is taken as
        /// at least 1; for example, 120 with a max of 50 gives 50, 50 and 20. Each stack is a fresh
        /// clone of the prefab's item data, reset to quality 1, variant 0, no crafter and
        /// unequipped. A stack that AddItem rejects is dropped one unit above the player.
        /// </summary>
        private static void GiveOrDropRefund(Player player, Inventory inventory, ItemDrop resourcePrefab, int amount)
        {
            if (player == null || inventory == null || resourcePrefab == null || resourcePrefab.m_itemData == null || amount <= 0)
            {
                return;
            }

            int maxStack = Mathf.Max(1, resourcePrefab.m_itemData.m_shared.m_maxStackSize);
            int remaining = amount;
            while (remaining > 0)
            {
                int stack = Mathf.Min(maxStack, remaining);
                ItemDrop.ItemData refund = resourcePrefab.m_itemData.Clone();
                refund.m_stack = stack;
                refund.m_quality = 1;
                refund.m_variant = 0;
                refund.m_crafterID = 0L;
                refund.m_crafterName = string.Empty;
                refund.m_gridPos = Vector2i.zero;
                refund.m_equipped = false;
                refund.m_dropPrefab = resourcePrefab.gameObject;
                // Gives the refund its own dictionary copied from the clone's, so later edits to
                // it cannot reach the template through a shared dictionary.
                if (refund.m_customData != null)
                {
                    refund.m_customData = new Dictionary<string, string>(refund.m_customData);
                }

                if (!inventory.AddItem(refund))
                {
                    ItemDrop.DropItem(refund, stack, player.transform.position + Vector3.up, Quaternion.identity);
                }

                remaining -= stack;
            }
        }

        /// <summary>
        /// Invokes Inventory's non-public Changed(bool, bool) with false, false. Writing
        /// m_customData directly goes through no Inventory method, so the change is raised here by
        /// hand.
        /// </summary>
        internal static void NotifyInventoryChanged(Inventory inventory)
        {
            if (inventory == null || InventoryChangedMethod == null)
            {
                return;
            }

            InventoryChangedMethod.Invoke(inventory, new object[] { false, false });
        }

        /// <summary>
        /// 'Axe(Clone)' becomes 'Axe', so scene instances and prefab assets compare equal; null or
        /// empty gives an empty string.
        /// </summary>
        private static string NormalizePrefabName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return string.Empty;
            }

            const string cloneSuffix = "(Clone)";
            return name.EndsWith(cloneSuffix, StringComparison.Ordinal)
                ? name.Substring(0, name.Length - cloneSuffix.Length)
                : name;
        }
    }

    /// <summary>
    /// Brackets DoCrafting(Player): the prefix captures, the postfix restores or falls back, and
    /// the finalizer clears shared state even when an exception is thrown.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "DoCrafting", new[] { typeof(Player) })]
    internal static class InventoryGui_DoCrafting_PreserveCustomData_Patch
    {
        // Priority.First runs this prefix ahead of the other prefixes on DoCrafting, so the
        // snapshot sees the item before they touch it.
        [HarmonyPriority(Priority.First)]
        private static void Prefix(InventoryGui __instance, Player player, out UpgradeCustomDataPreserver.UpgradeState __state)
        {
            // __state hands this exact UpgradeState to this call's postfix and finalizer; the
            // static copy is what the AddItem hook can see.
            __state = UpgradeCustomDataPreserver.Capture(__instance, player);
            UpgradeCustomDataPreserver.ActiveUpgrade = __state;
        }

        private static void Postfix(InventoryGui __instance, UpgradeCustomDataPreserver.UpgradeState __state)
        {
            try
            {
                if (__state == null || __state.Inventory == null || __state.CustomData == null)
                {
                    return;
                }

                // Already restored through the AddItem hook, which also raised the inventory
                // change, so only the list refresh remains.
                if (__state.CustomDataRestored)
                {
                    InventoryGuiUpgradeListRarityNamesPatch.RefreshCurrentList(__instance);
                    return;
                }

                // The original is still in the inventory, so nothing replaced it and there is
                // nothing to restore or refund.
                if (__state.OriginalItem != null && __state.Inventory.ContainsItem(__state.OriginalItem))
                {
                    return;
                }

                ItemDrop.ItemData replacement = UpgradeCustomDataPreserver.FindReplacementFallback(__state);
                // With no item to restore onto, the refund is tried; it returns early unless its
                // own conditions hold.
                if (replacement == null)
                {
                    UpgradeCustomDataPreserver.RefundHalfCumulativeRarityCost(__state);
                    return;
                }

                UpgradeCustomDataPreserver.RestoreCustomData(__state, replacement);
                UpgradeCustomDataPreserver.NotifyInventoryChanged(__state.Inventory);
                InventoryGuiUpgradeListRarityNamesPatch.RefreshCurrentList(__instance);
            }
            finally
            {
                // Clears the static only if it still points at this call's state, leaving any
                // other state in place.
                if (ReferenceEquals(UpgradeCustomDataPreserver.ActiveUpgrade, __state))
                {
                    UpgradeCustomDataPreserver.ActiveUpgrade = null;
                }
            }
        }

        // Harmony runs this whether or not an exception was thrown; returning __exception
        // unchanged rethrows it, and a null from a clean run throws nothing.
        private static Exception Finalizer(Exception __exception, UpgradeCustomDataPreserver.UpgradeState __state)
        {
            if (ReferenceEquals(UpgradeCustomDataPreserver.ActiveUpgrade, __state))
            {
                UpgradeCustomDataPreserver.ActiveUpgrade = null;
            }

            return __exception;
        }
    }

    /// <summary>
    /// Covers the fallback path where Vanilla-QoL cannot put the upgraded item back
    /// into the original slot and uses normal Inventory.AddItem/DropItem.
    /// </summary>
    [HarmonyPatch(typeof(Inventory), "AddItem", new[]
    {
        typeof(string), typeof(int), typeof(int), typeof(int), typeof(long), typeof(string), typeof(Vector2i), typeof(bool), typeof(bool), typeof(bool)
    })]
    internal static class Inventory_AddItem_UpgradeReplacement_PreserveCustomData_Patch
    {
        // Acts only while ActiveUpgrade is set and the added item qualifies. The snapshot is
        // written onto the returned item, and the inventory is notified because the write comes
        // after AddItem has finished.
        private static void Postfix(Inventory __instance, string name, ItemDrop.ItemData __result)
        {
            UpgradeCustomDataPreserver.UpgradeState state = UpgradeCustomDataPreserver.ActiveUpgrade;
            if (!UpgradeCustomDataPreserver.IsReplacementCandidate(state, __instance, name, __result))
            {
                return;
            }

            UpgradeCustomDataPreserver.RestoreCustomData(state, __result);
            UpgradeCustomDataPreserver.NotifyInventoryChanged(__instance);
        }
    }
}
