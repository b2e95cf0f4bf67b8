/*
 * Runs after HotkeyBar.UpdateIcons to add a rarity visual to each hotbar slot. It only does so
 * when the inventory icon glow option is on and the local player is alive. Each slot child is
 * matched to the bound item whose grid column equals the child index. The slot, its icon and that
 * item are then passed to RaritySlotVisuals.SetSlotVisual with a fixed gradient name.
 */
using System.Collections.Generic;
using QuanoTia.Core;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace QuanoTia.UI
{
    [HarmonyPatch(typeof(HotkeyBar), "UpdateIcons")]
    public static class HotkeyBarRarityUIPatch
    {
        /// <summary>
        /// Reused across calls instead of allocating per update, and cleared at entry and exit so
        /// no item reference is kept between calls.
        /// </summary>
        private static readonly List<ItemDrop.ItemData> BoundItems = new List<ItemDrop.ItemData>();
        private const string GradientName = "Brivovel_RarityHotbarGradient";

        private static void Postfix(HotkeyBar __instance, Player player)
        {
            using (RarityProfiler.HotbarIcons.Auto())
            {
                if (!Plugin.EnableInventoryIconGlow) return;
                if (__instance == null || player == null || player.IsDead()) return;
                Inventory inv = player.GetInventory();
                if (inv == null) return;
                BoundItems.Clear();
                inv.GetBoundItems(BoundItems);

                for (int i = 0; i < __instance.transform.childCount; i++)
                {
                    Transform slot = __instance.transform.GetChild(i);
                    Image icon = RaritySlotVisuals.FindIcon(slot);
                    if (icon == null)
                    {
                        continue;
                    }

                    ItemDrop.ItemData boundItem = null;
                    for (int index = 0; index < BoundItems.Count; index++)
                    {
                        // Matching is by column only: child i takes the first bound item whose
                        // m_gridPos.x is i, so slot order must follow grid columns.
                        if (BoundItems[index] != null && BoundItems[index].m_gridPos.x == i)
                        {
                            boundItem = BoundItems[index];
                            break;
                        }
                    }

                    // When the icon object is inactive, the item argument is null even if a bound
                    // item matched this column.
                    RaritySlotVisuals.SetSlotVisual(slot, icon, icon.gameObject.activeSelf ? boundItem : null, GradientName);
                }

                BoundItems.Clear();
            }
        }
    }
}
