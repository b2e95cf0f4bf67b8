/*
 * Holds the shared state of an Improve tab added to the inventory crafting panel, and uses Harmony
 * patches on InventoryGui to drive it. On Awake, a clone of the upgrade tab becomes the Improve
 * button, and pressing it calls ImproveUI.Open. While Active is set and
 * ImproveUI.ShouldShowImproveTab agrees, the prefixes on UpdateCraftingPanel, UpdateRecipe,
 * OnCraftPressed and OnCraftCancelPressed return false. That replaces the game's behavior with
 * ImproveUI's list, recipe, improvement and cancel handling; otherwise the game's code runs.
 * Switching to the craft or upgrade tab, and showing or hiding the inventory, all call Reset,
 * which clears Active, invalidates cached presentation and previews, and drops any improvement in
 * progress.
 */
using HarmonyLib;
using System.Linq;
using System;
using QuanoTia.Core;
using QuanoTia.LocalizationSystem;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace QuanoTia.UI
{
    /// <summary>
    /// Static fields, so every patch below and ImproveUI read and write one shared copy of the
    /// Improve state.
    /// </summary>
    public static class ImproveUIState
    {
        public static Button TabButton;
        public static bool Active;

        // Improve progress state
        public static bool IsImproving = false;
        /// <summary>
        /// -1 is the idle value, which CancelImproveProgress puts back.
        /// </summary>
        public static float ImproveTimer = -1f;

        // Item currently being improved
        public static ItemDrop.ItemData PendingImproveItem = null;

        /// <summary>
        /// Leaves Improve mode, clears the cached Improve presentation and rarity preview, stops
        /// any pending improvement and makes the tab clickable again.
        /// </summary>
        public static void Reset()
        {
            Active = false;
            ImproveUI.InvalidatePresentation(InventoryGui.instance);
            InventoryGuiUpgradeRarityPreviewPatch.Invalidate(InventoryGui.instance);
            CancelImproveProgress();
            if (TabButton != null)
            {
                TabButton.interactable = true;
            }
        }

        /// <summary>
        /// Clears only the progress fields; Active is untouched, so the Improve tab stays open
        /// after a cancel.
        /// </summary>
        public static void CancelImproveProgress()
        {
            IsImproving = false;
            ImproveTimer = -1f;
            PendingImproveItem = null;
        }
    }

    // Improve tab, cloned once from the native upgrade tab.
    [HarmonyPatch(typeof(InventoryGui), "Awake")]
    public static class ImproveTabAwakePatch
    {
        static void Postfix(InventoryGui __instance)
        {
            // Placed before the early return, so it runs on every Awake, even when the tab already
            // exists.
            LegacyCompatibilityGuard.Apply();

            // Only one clone is made; Unity's null comparison is also true for a destroyed button,
            // so in that case a new clone is created.
            if (ImproveUIState.TabButton != null) return;

            var baseTab = __instance.m_tabUpgrade;
            // Parenting the clone beside the upgrade tab lets it share that tab's layout and look.
            var clone = UnityEngine.Object.Instantiate(baseTab, baseTab.transform.parent);
            clone.name = "IMPROVE";
            clone.onClick.RemoveAllListeners();
            // The lambda captures this InventoryGui instance, which is later passed to
            // ImproveUI.Open.
            clone.onClick.AddListener(() => { ImproveUI.Open(__instance); });

            var label = clone.transform.Find("Text").GetComponent<TMP_Text>();
            if (label != null) label.text = TranslationTool.Localize("$brivovel_improve_tab");

            // The selected-state and gamepad-hint labels are optional children and are relabeled
            // only when they are found.
            Transform selectedText = clone.transform.Find("Selected/Text");
            if (selectedText != null)
            {
                TMP_Text selectedLabel = selectedText.GetComponent<TMP_Text>();
                if (selectedLabel != null) selectedLabel.text = TranslationTool.Localize("$brivovel_improve_tab");
            }

            Transform gamepadHintText = clone.transform.Find("gamepad_hint/Text");
            if (gamepadHintText != null)
            {
                TMP_Text gamepadLabel = gamepadHintText.GetComponent<TMP_Text>();
                if (gamepadLabel != null) gamepadLabel.text = TranslationTool.Localize("$brivovel_improve_tab");
            }

            ImproveUIState.TabButton = clone;
            ImproveUIState.TabButton.interactable = true;
            ImproveUI.UpdateTabPositions(__instance);
            ImproveUI.RefreshTabVisibility(__instance);
        }
    }

    // Craft tab switch
    [HarmonyPatch(typeof(InventoryGui), "OnTabCraftPressed")]
    public static class CraftTabPressedPatch
    {
        /// <summary>
        /// Runs before the game's tab switch, so Improve mode is already off when the craft tab
        /// draws.
        /// </summary>
        static void Prefix()
        {
            ImproveUIState.Reset();
        }
    }

    // Upgrade tab switch
    [HarmonyPatch(typeof(InventoryGui), "OnTabUpgradePressed")]
    public static class UpgradeTabPressedPatch
    {
        static void Prefix()
        {
            ImproveUIState.Reset();
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "Show")]
    public static class InventoryGuiShowImproveResetPatch
    {
        /// <summary>
        /// Runs after the game's Show, so the tab opens in its default mode and its visibility
        /// matches the fresh panel.
        /// </summary>
        static void Postfix(InventoryGui __instance)
        {
            ImproveUIState.Reset();
            ImproveUI.RefreshTabVisibility(__instance);
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "Hide")]
    public static class InventoryGuiHideImproveResetPatch
    {
        /// <summary>
        /// The Improve button is hidden on close; the Show postfix calls RefreshTabVisibility again
        /// when the inventory reopens.
        /// </summary>
        static void Prefix()
        {
            ImproveUIState.Reset();
            if (ImproveUIState.TabButton != null)
            {
                ImproveUIState.TabButton.gameObject.SetActive(false);
            }
        }
    }

    // ----------------------------------------------------
    // Rendering logic
    // ----------------------------------------------------

    [HarmonyPatch(typeof(InventoryGui), "UpdateCraftingPanel")]
    public static class UpdateCraftingPanelImprovePatch
    {
        /// <summary>
        /// Visibility is refreshed on every panel update, even outside Improve mode; returning
        /// false skips the game's recipe list in favor of the Improve list.
        /// </summary>
        static bool Prefix(InventoryGui __instance, bool focusView)
        {
            ImproveUI.RefreshTabVisibility(__instance);
            if (!ImproveUIState.Active) return true;
            if (!ImproveUI.ShouldShowImproveTab(__instance)) return true;

            ImproveUI.BuildImproveList(__instance, focusView);
            return false;
        }
    }
    [HarmonyPatch(typeof(InventoryGui), "UpdateRecipe")]
    public static class UpdateRecipeImprovePatch
    {
        // The dt parameter is passed from the vanilla UpdateRecipe method
        static bool Prefix(InventoryGui __instance, Player player, float dt)
        {
            ImproveUI.RefreshTabVisibility(__instance);
            if (!ImproveUIState.Active) return true;
            if (!ImproveUI.ShouldShowImproveTab(__instance)) return true;

            // The frame delta is passed on so ImproveUI can advance its own timing instead of the
            // game's crafting timer.
            ImproveUI.UpdateImproveRecipe(__instance, player, dt);
            return false;
        }
    }


    // ----------------------------------------------------
    // Craft button patches (Improve mode only)
    // ----------------------------------------------------

    [HarmonyPatch(typeof(InventoryGui), "OnCraftCancelPressed")]
    public static class CraftCancelPressedImprovePatch
    {
        /// <summary>
        /// Uses the same two-part check as the other Improve prefixes, so a cancel in any other tab
        /// stays with the game.
        /// </summary>
        static bool Prefix(InventoryGui __instance)
        {
            // Without the improve tab shown, the vanilla cancel runs.
            if (!ImproveUIState.Active || !ImproveUI.ShouldShowImproveTab(__instance))
                return true;

            // Cancels the progress bar and restores the normal button state
            ImproveUIState.CancelImproveProgress();

            if (__instance != null)
            {
                // Puts the panel back to its idle look by hiding the progress bar and showing the
                // craft button again.
                __instance.m_craftProgressPanel.gameObject.SetActive(false);
                __instance.m_craftButton.gameObject.SetActive(true);
            }

            return false;
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "OnCraftPressed")]
    public static class CraftPressedImprovePatch
    {
        static bool Prefix(InventoryGui __instance)
        {
            if (!ImproveUIState.Active) return true;
            if (!ImproveUI.ShouldShowImproveTab(__instance)) return true;

            // Performs the actual improvement
            ImproveUI.DoImprove(__instance);
            // Returning false stops the game's craft action from running as well, so the press
            // only improves.
            return false;
        }
    }
}
