using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using QuanoTia.Core;
using UnityEngine;

namespace QuanoTia.UI
{
    /// <summary>
    /// In the upgrade tab, shows the selected item's rarity in the recipe details: its coloured
    /// name, and its stats at the next quality through the patched stat methods.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "UpdateRecipe")]
    public static class InventoryGuiUpgradeRarityPreviewPatch
    {
        private static readonly FieldInfo SelectedRecipeField = AccessTools.Field(typeof(InventoryGui), "m_selectedRecipe");

        /// <summary>
        /// The texts last built for a GUI; reapplied between refreshes, since the vanilla update
        /// rewrites the details every frame.
        /// </summary>
        private sealed class PreviewState
        {
            internal readonly TimedUiRefreshGate Gate = new TimedUiRefreshGate();
            internal string Name;
            internal string Description;
        }

        private static readonly ConditionalWeakTable<InventoryGui, PreviewState> States = new ConditionalWeakTable<InventoryGui, PreviewState>();

        /// <summary>
        /// Drops the cached state, so the next update redraws the preview.
        /// </summary>
        internal static void Invalidate(InventoryGui gui)
        {
            if (gui != null) States.Remove(gui);
        }

        private static void Postfix(InventoryGui __instance)
        {
            using (RarityProfiler.UpgradePreview.Auto())
            {
                if (__instance == null || SelectedRecipeField == null || ImproveUIState.Active) return;
                if (__instance.m_tabUpgrade == null || __instance.m_tabUpgrade.interactable) return;

                object pair = SelectedRecipeField.GetValue(__instance);
                ItemDrop.ItemData item = pair == null ? null : AccessTools.Property(pair.GetType(), "ItemData")?.GetValue(pair, null) as ItemDrop.ItemData;
                if (item == null || !ItemFilters.IsRarityEligible(item)) return;

                PreviewState state = States.GetOrCreateValue(__instance);
                if (state.Gate.ShouldRefresh(item, item.m_quality, (int)RarityData.GetRarity(item), Time.unscaledTime))
                {
                    state.Name = RarityData.GetColoredDisplayName(item);
                    string tooltip = ItemDrop.ItemData.GetTooltip(item, item.m_quality + 1, true, item.m_worldLevel);
                    state.Description = Localization.instance == null ? tooltip : Localization.instance.Localize(tooltip);
                }

                __instance.m_recipeName.richText = true;
                __instance.m_recipeName.text = state.Name;
                __instance.m_recipeDecription.richText = true;
                __instance.m_recipeDecription.text = state.Description;
            }
        }
    }
}
