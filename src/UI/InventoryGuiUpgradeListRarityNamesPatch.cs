using System.Collections;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace QuanoTia.UI
{
    /// <summary>
    /// In the upgrade tab, gives each row of the recipe list its item's rarity-coloured name.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "UpdateCraftingPanel")]
    public static class InventoryGuiUpgradeListRarityNamesPatch
    {
        private static readonly FieldInfo AvailableRecipesField = AccessTools.Field(typeof(InventoryGui), "m_availableRecipes");

        private static void Postfix(InventoryGui __instance)
        {
            RefreshCurrentList(__instance);
        }

        /// <summary>
        /// Renames the rows shown now. Does nothing outside the upgrade tab or in Improve mode,
        /// which names its own rows.
        /// </summary>
        internal static void RefreshCurrentList(InventoryGui gui)
        {
            if (gui == null || AvailableRecipesField == null || ImproveUIState.Active) return;
            if (gui.m_tabUpgrade == null || gui.m_tabUpgrade.interactable) return;

            IList pairs = AvailableRecipesField.GetValue(gui) as IList;
            if (pairs == null) return;

            foreach (object pair in pairs)
            {
                if (pair == null) continue;
                ItemDrop.ItemData item = AccessTools.Property(pair.GetType(), "ItemData")?.GetValue(pair, null) as ItemDrop.ItemData;
                GameObject element = AccessTools.Property(pair.GetType(), "InterfaceElement")?.GetValue(pair, null) as GameObject;
                if (item == null || element == null || !ItemFilters.IsRarityEligible(item)) continue;

                Transform name = Utils.FindChild(element.transform, "name");
                TMP_Text text = name == null ? null : name.GetComponent<TMP_Text>();
                if (text == null) continue;

                text.richText = true;
                text.text = RarityTooltipUI.GetUpgradeListName(item);
            }
        }
    }
}
