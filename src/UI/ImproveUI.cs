/*
 * Adds an Improve tab to the inventory crafting panel. The tab lists inventory items that can move
 * up one rarity step, and a timed improve consumes a cost and sets the new rarity.
 * BuildImproveList fills the game's own recipe list through reflection on private InventoryGui
 * members, then recolours each new entry. UpdateImproveRecipe takes a frame delta and either draws
 * the selected entry's preview, requirements and button, or advances the timer that
 * StartImproveProgress began in ImproveUIState. CompleteImprove rechecks limits and cost, consumes
 * resources, sets rarity and creator, grants skill XP and may open a Legendary rename prompt
 * before rebuilding the list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using QuanoTia.Core;
using QuanoTia.LocalizationSystem;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace QuanoTia.UI
{
    public static class ImproveUI
    {
        /// <summary>
        /// Weakly keyed by GUI, so an entry does not keep its InventoryGui alive.
        /// UpdateImproveRecipe passes the selected item, its quality, its rarity and the unscaled
        /// time, and redraws only when the gate allows it.
        /// </summary>
        private static readonly ConditionalWeakTable<InventoryGui, TimedUiRefreshGate> PresentationGates = new ConditionalWeakTable<InventoryGui, TimedUiRefreshGate>();
        /// <summary>
        /// Dropping the entry means the next UpdateImproveRecipe starts with a new gate rather than
        /// one holding the previous selection's state.
        /// </summary>
        internal static void InvalidatePresentation(InventoryGui gui) { if (gui != null) PresentationGates.Remove(gui); }
        /// <summary>
        /// Shared argument arrays for the reflective Invoke calls; their slots are overwritten
        /// before every call.
        /// </summary>
        private static readonly object[] AddRecipeArgs = new object[4];
        private static readonly object[] SetRecipeArgs = new object[2];
        /// <summary>
        /// Reflection handles for private InventoryGui members. The list building and selection
        /// below depend on these names existing in InventoryGui.
        /// </summary>
        private static readonly MethodInfo AddRecipeToListMethod = AccessTools.Method(typeof(InventoryGui), "AddRecipeToList");
        private static readonly MethodInfo SetRecipeMethod = AccessTools.Method(typeof(InventoryGui), "SetRecipe");
        private static readonly FieldInfo AvailableRecipesField = AccessTools.Field(typeof(InventoryGui), "m_availableRecipes");
        private static readonly FieldInfo SelectedRecipeField = AccessTools.Field(typeof(InventoryGui), "m_selectedRecipe");
        private static readonly FieldInfo RecipeListBaseSizeField = AccessTools.Field(typeof(InventoryGui), "m_recipeListBaseSize");
        /// <summary>
        /// Shared scratch buffers, cleared before filling and again after BuildImproveList
        /// finishes.
        /// </summary>
        private static readonly List<Recipe> RecipeBuffer = new List<Recipe>(128);
        private static readonly List<ItemDrop.ItemData> ItemBuffer = new List<ItemDrop.ItemData>(32);
        /// <summary>
        /// Property lookups cached per runtime type of the entries in m_availableRecipes, which are
        /// handled only as object here.
        /// </summary>
        private static readonly Dictionary<Type, PropertyInfo> ItemDataProperties = new Dictionary<Type, PropertyInfo>();
        private static readonly Dictionary<Type, PropertyInfo> RecipeProperties = new Dictionary<Type, PropertyInfo>();
        private static readonly Dictionary<Type, PropertyInfo> ElementProperties = new Dictionary<Type, PropertyInfo>();

        /// <summary>
        /// The tab is shown only with a local player and at least one of: a current crafting
        /// station, the no-cost cheat, debug mode, or the NoCraftCost global key.
        /// </summary>
        public static bool ShouldShowImproveTab(InventoryGui gui)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return false;
            }

            if (player.GetCurrentCraftingStation() != null)
            {
                return true;
            }

            if (player.NoCostCheat())
            {
                return true;
            }

            if (Player.m_debugMode)
            {
                return true;
            }

            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// When the tab is hidden while improve mode is active, the mode is reset so a hidden tab
        /// cannot stay selected. When shown, the tab button is disabled while its view is active,
        /// matching how the open tab is marked.
        /// </summary>
        public static void RefreshTabVisibility(InventoryGui gui)
        {
            if (gui == null || ImproveUIState.TabButton == null)
            {
                return;
            }

            bool show = ShouldShowImproveTab(gui);
            ImproveUIState.TabButton.gameObject.SetActive(show);
            if (!show && ImproveUIState.Active)
            {
                ImproveUIState.Reset();
            }

            if (show)
            {
                UpdateTabPositions(gui);
                ImproveUIState.TabButton.interactable = !ImproveUIState.Active;
            }
        }

        /// <summary>
        /// Leaving the craft and upgrade tab buttons enabled and disabling the improve button marks
        /// improve as the open tab. Any running improve is cancelled first, so a timer from an
        /// earlier session cannot complete on the new view.
        /// </summary>
        public static void Open(InventoryGui gui)
        {
            RefreshTabVisibility(gui);
            if (!ShouldShowImproveTab(gui))
            {
                ImproveUIState.Reset();
                return;
            }

            ImproveUIState.Active = true;
            ImproveUIState.CancelImproveProgress();
            gui.m_tabCraft.interactable = true;
            gui.m_tabUpgrade.interactable = true;
            if (ImproveUIState.TabButton != null)
            {
                ImproveUIState.TabButton.interactable = false;
            }

            BuildImproveList(gui, true);
        }

        /// <summary>
        /// Lays the three tabs out 107 units apart; if craft sits at (0,0), upgrade goes to (107,0)
        /// and improve to (214,0). The improve button is also placed right after upgrade in sibling
        /// order.
        /// </summary>
        public static void UpdateTabPositions(InventoryGui gui)
        {
            if (ImproveUIState.TabButton == null)
            {
                return;
            }

            RectTransform craft = gui.m_tabCraft.transform as RectTransform;
            RectTransform upgrade = gui.m_tabUpgrade.transform as RectTransform;
            RectTransform improve = ImproveUIState.TabButton.transform as RectTransform;
            if (craft == null || upgrade == null || improve == null)
            {
                return;
            }

            upgrade.anchoredPosition = craft.anchoredPosition + new Vector2(107f, 0f);
            improve.anchoredPosition = upgrade.anchoredPosition + new Vector2(107f, 0f);
            improve.SetSiblingIndex(gui.m_tabUpgrade.transform.GetSiblingIndex() + 1);
        }

        /// <summary>
        /// Searches for a public instance property once per entry type. A miss is stored as null,
        /// so later calls return null without searching again.
        /// </summary>
        private static PropertyInfo GetCachedPairProperty(Dictionary<Type, PropertyInfo> cache, object pair, string name)
        {
            if (pair == null) return null;
            Type type = pair.GetType();
            if (!cache.TryGetValue(type, out var property))
            {
                property = type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public);
                cache[type] = property;
            }
            return property;
        }

        public static void BuildImproveList(InventoryGui gui, bool focusView)
        {
            // Invalidated first so the next panel update redraws against the rebuilt list.
            InvalidatePresentation(gui);
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }

            RefreshTabVisibility(gui);
            if (!ShouldShowImproveTab(gui))
            {
                return;
            }

            UpdateTabPositions(gui);
            // Old entries are destroyed before adding, so each AddRecipeToList appends to a list
            // ColorLastImproveListEntry can read from the end.
            ClearRecipeList(gui);
            RecipeBuffer.Clear();
            List<Recipe> available = RecipeBuffer;
            // A local alias is needed because a static readonly field cannot be passed by ref
            // outside a static constructor.
            player.GetAvailableRecipes(ref available);
            for (int recipeIndex = 0; recipeIndex < available.Count; recipeIndex++)
            {
                Recipe recipe = available[recipeIndex];
                if (recipe == null || recipe.m_item == null)
                {
                    continue;
                }

                ItemBuffer.Clear();
                List<ItemDrop.ItemData> items = ItemBuffer;
                // Every inventory item sharing the recipe item's name is a candidate, so one
                // recipe can add several entries, one per matching item.
                player.GetInventory().GetAllItems(recipe.m_item.m_itemData.m_shared.m_name, items);
                for (int itemIndex = 0; itemIndex < items.Count; itemIndex++)
                {
                    ItemDrop.ItemData item = items[itemIndex];
                    if (!CanImproveAtCurrentStation(player, recipe, item))
                    {
                        continue;
                    }

                    // Items already at maximum still get an entry when they have a rule, but with
                    // an empty cost and not improvable.
                    bool atMaximum = !MaximumRarityRules.CanAdvance(item);
                    List<ImproveCostEntry> cost = atMaximum ? new List<ImproveCostEntry>(0) : ImproveCost.GetCost(item);
                    bool canImprove = !atMaximum && (ImproveCost.PlayerHasCostForItem(player, cost, item) || player.NoCostCheat() || ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost));
                    AddRecipeArgs[0] = player;
                    AddRecipeArgs[1] = recipe;
                    AddRecipeArgs[2] = item;
                    AddRecipeArgs[3] = canImprove;
                    // AddRecipeToList receives player, recipe, item and the can-craft flag, which
                    // drives how the game draws the entry.
                    AddRecipeToListMethod.Invoke(gui, AddRecipeArgs);
                    ColorLastImproveListEntry(gui, item);
                }
            }

            ItemBuffer.Clear();
            RecipeBuffer.Clear();

            IList pairs = (IList)AvailableRecipesField.GetValue(gui);
            float baseSize = (float)RecipeListBaseSizeField.GetValue(gui);
            // Height is entries times spacing, never below the base size: 12 entries at 32 spacing
            // gives 384, which replaces a base of 300.
            gui.m_recipeListRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Max(baseSize, pairs.Count * gui.m_recipeListSpace));

            // Selects the first entry, or -1 for none when the list is empty; focusView is passed
            // through to SetRecipe.
            SetRecipeArgs[0] = pairs.Count > 0 ? 0 : -1;
            SetRecipeArgs[1] = focusView;
            SetRecipeMethod.Invoke(gui, SetRecipeArgs);
        }

        public static void UpdateImproveRecipe(InventoryGui gui, Player player, float dt)
        {
            using (RarityProfiler.ImprovePanel.Auto())
            {
                // The station header is filled only when standing at a station; otherwise it is
                // left as it is.
                CraftingStation currentStation = player.GetCurrentCraftingStation();
                if (currentStation != null)
                {
                    gui.m_craftingStationName.text = Localization.instance.Localize(currentStation.m_name);
                    gui.m_craftingStationIcon.gameObject.SetActive(true);
                    gui.m_craftingStationIcon.sprite = currentStation.m_icon;
                    gui.m_craftingStationLevel.text = currentStation.GetLevel().ToString();
                    gui.m_craftingStationLevelRoot.gameObject.SetActive(true);
                }

                // While an improve is running, only the progress bar is updated and the preview is
                // not redrawn.
                if (ImproveUIState.IsImproving)
                {
                    UpdateImproveProgress(gui, player, currentStation, dt);
                    return;
                }

                object pair = SelectedRecipeField.GetValue(gui);
                Recipe recipe = GetSelectedRecipe(pair);
                ItemDrop.ItemData selectedItem = GetSelectedItem(pair);
                // With no valid selection the detail panel is blanked, and the craft button is
                // disabled so nothing can start.
                if (recipe == null || selectedItem == null)
                {
                    gui.m_recipeIcon.enabled = false;
                    gui.m_recipeName.enabled = false;
                    gui.m_recipeDecription.enabled = false;
                    gui.m_itemCraftType.gameObject.SetActive(false);
                    gui.m_craftButton.interactable = false;
                    HideAllRequirements(gui);
                    return;
                }

                ItemRarity before = RarityData.GetRarity(selectedItem);
                // Returns early when the gate declines, so the fields below keep their last drawn
                // values.
                if (!PresentationGates.GetOrCreateValue(gui).ShouldRefresh(selectedItem, selectedItem.m_quality, (int)before, Time.unscaledTime)) return;
                bool atMaximum = !MaximumRarityRules.CanAdvance(selectedItem);
                ItemRarity after = atMaximum ? before : RarityConfig.Next(before);
                RarityDef beforeDef = RarityConfig.Get(before);
                RarityDef afterDef = RarityConfig.Get(after);
                gui.m_recipeIcon.enabled = true;
                gui.m_recipeName.enabled = true;
                gui.m_recipeDecription.enabled = true;

                // The preview is drawn from a clone with the next rarity applied, so the icon and
                // name show the result without changing the selected item.
                ItemDrop.ItemData preview = selectedItem.Clone();
                RarityData.SetRarityPreviewOnly(preview, after);
                gui.m_recipeIcon.sprite = preview.GetIcon();
                gui.m_recipeName.richText = true;
                gui.m_recipeName.color = Color.white;
                gui.m_recipeName.text = RarityData.GetColoredDisplayName(preview);
                gui.m_recipeDecription.richText = true;
                // At maximum, the current item's own tooltip follows the max notice; otherwise
                // BuildImproveDescription shows the before and after rarity and the preview
                // tooltip.
                gui.m_recipeDecription.text = atMaximum
                    ? TranslationTool.Localize("$brivovel_improve_max") + "\n\n" + LocalizeRichText(ItemDrop.ItemData.GetTooltip(selectedItem, selectedItem.m_quality, false, selectedItem.m_worldLevel))
                    : BuildImproveDescription(selectedItem, preview, after);

                gui.m_itemCraftType.gameObject.SetActive(true);
                gui.m_itemCraftType.richText = true;
                gui.m_itemCraftType.text = atMaximum
                    ? TranslationTool.Localize("$brivovel_improve_max")
                    : TranslationTool.Format("$brivovel_improve_header", "<color=" + beforeDef.HexColor + ">" + beforeDef.LocalizedLabel + "</color>", "<color=" + afterDef.HexColor + ">" + afterDef.LocalizedLabel + "</color>");
                gui.m_variantButton.gameObject.SetActive(false);
                gui.m_minStationLevelIcon.gameObject.SetActive(false);

                List<ImproveCostEntry> cost = atMaximum ? new List<ImproveCostEntry>(0) : ImproveCost.GetCost(selectedItem);
                if (atMaximum) HideAllRequirements(gui); else ShowImproveRequirements(gui, player, cost);
                // Same affordability rule as in BuildImproveList: the real cost, the no-cost
                // cheat, or the NoCraftCost key.
                bool hasResources = !atMaximum && (ImproveCost.PlayerHasCostForItem(player, cost, selectedItem) || player.NoCostCheat() || ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost));
                // With no station, the usability check passes; that only happens on the cheat,
                // debug or global-key paths.
                bool canUseStation = currentStation == null || currentStation.CheckUsable(player, false);
                gui.m_craftButton.gameObject.SetActive(true);
                gui.m_craftProgressPanel.gameObject.SetActive(false);
                gui.m_craftButton.interactable = hasResources && canUseStation && !atMaximum;
                TMPro.TMP_Text buttonText = gui.m_craftButton.GetComponentInChildren<TMPro.TMP_Text>();
                if (buttonText != null) buttonText.text = atMaximum ? TranslationTool.Localize("$brivovel_improve_max") : TranslationTool.Localize("$brivovel_improve_button");
                UITooltip tooltip = gui.m_craftButton.GetComponent<UITooltip>();
                if (tooltip != null)
                {
                    // The tooltip text is empty when the requirements are met, the
                    // missing-requirement message when they are not, and the max notice at
                    // maximum.
                    tooltip.m_text = atMaximum ? TranslationTool.Localize("$brivovel_improve_max") : (hasResources
                        ? ""
                        : Localization.instance.Localize("$msg_missingrequirement"));
                }
            }
        }

        /// <summary>
        /// Only starts the timer; the cost is checked again and consumed in CompleteImprove when
        /// the timer ends.
        /// </summary>
        public static void DoImprove(InventoryGui gui)
        {
            StartImproveProgress(gui);
        }

        private static void StartImproveProgress(InventoryGui gui)
        {
            Player player = Player.m_localPlayer;
            if (player == null || gui == null)
            {
                return;
            }

            // Ignores a second start while one is running.
            if (ImproveUIState.IsImproving)
            {
                return;
            }

            object pair = SelectedRecipeField.GetValue(gui);
            ItemDrop.ItemData selectedItem = GetSelectedItem(pair);
            if (selectedItem == null)
            {
                return;
            }

            ItemRarity before = RarityData.GetRarity(selectedItem);
            ItemRarity after = RarityConfig.Next(before);
            // Stops when Next returns the same rarity (no higher step) or the item's limit forbids
            // advancing.
            if (after == before || !MaximumRarityRules.CanAdvance(selectedItem))
            {
                return;
            }

            List<ImproveCostEntry> cost = ImproveCost.GetCost(selectedItem);
            if (!ImproveCost.PlayerHasCostForItem(player, cost, selectedItem) && !player.NoCostCheat() && (ZoneSystem.instance == null || !ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost)))
            {
                player.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
                return;
            }

            // The item reference is captured here. Progress follows this object, not the list
            // selection, so changing the selection does not redirect the improve.
            ImproveUIState.IsImproving = true;
            ImproveUIState.ImproveTimer = 0f;
            ImproveUIState.PendingImproveItem = selectedItem;

            CraftingStation currentStation = player.GetCurrentCraftingStation();
            if (currentStation != null)
            {
                // Plays the station's craft effects when standing at one, otherwise the GUI's own
                // craft effects.
                currentStation.m_craftItemEffects.Create(player.transform.position, Quaternion.identity, null);
            }
            else
            {
                gui.m_craftItemEffects.Create(player.transform.position, Quaternion.identity, null);
            }
        }

        private static void UpdateImproveProgress(InventoryGui gui, Player player, CraftingStation currentStation, float dt)
        {
            if (gui == null || player == null)
            {
                ImproveUIState.CancelImproveProgress();
                return;
            }

            ItemDrop.ItemData item = ImproveUIState.PendingImproveItem;
            // Stops the timer if the item has gone (or left the inventory) or has reached its
            // maximum while waiting.
            if (item == null || !player.GetInventory().ContainsItem(item) || !MaximumRarityRules.CanAdvance(item))
            {
                ImproveUIState.CancelImproveProgress();
                gui.m_craftProgressPanel.gameObject.SetActive(false);
                gui.m_craftButton.gameObject.SetActive(true);
                BuildImproveList(gui, false);
                return;
            }

            // The bar is set before dt is added, so it shows the previous timer value. Completion
            // happens on the update where the timer reaches the duration.
            float duration = GetImproveDuration(gui, currentStation);
            gui.m_craftButton.gameObject.SetActive(false);
            gui.m_craftProgressPanel.gameObject.SetActive(true);
            gui.m_craftProgressBar.SetMaxValue(duration);
            gui.m_craftProgressBar.SetValue(ImproveUIState.ImproveTimer);
            ImproveUIState.ImproveTimer += Mathf.Max(0f, dt);

            if (ImproveUIState.ImproveTimer >= duration)
            {
                CompleteImprove(gui, player, item);
            }
        }

        private static float GetImproveDuration(InventoryGui gui, CraftingStation currentStation)
        {
            // Twice the GUI craft duration, shortened by the station skill. For example,
            // m_craftDuration 2, skill factor 0.5 and max decrease 0.5 give 4 × (1 − 0.25) = 3
            // seconds. Both ends are floored at 0.01.
            float duration = Mathf.Max(0.01f, gui.m_craftDuration) * 2f;
            if (currentStation != null && currentStation.m_craftingSkill != Skills.SkillType.None && Player.m_localPlayer != null)
            {
                duration *= 1f - Player.m_localPlayer.GetSkillFactor(currentStation.m_craftingSkill) * gui.m_craftDurationSkillMaxDecrease;
            }

            return Mathf.Max(0.01f, duration);
        }

        private static void CompleteImprove(InventoryGui gui, Player player, ItemDrop.ItemData item)
        {
            // Progress is cleared first, so every exit below leaves no timer running.
            ImproveUIState.CancelImproveProgress();

            ItemRarity before = RarityData.GetRarity(item);
            ItemRarity after = RarityConfig.Next(before);
            // All checks are repeated because rarity, limits or the player's resources can change
            // during the wait.
            if (after == before || !MaximumRarityRules.CanAdvance(item))
            {
                BuildImproveList(gui, false);
                return;
            }

            List<ImproveCostEntry> cost = ImproveCost.GetCost(item);
            if (!ImproveCost.PlayerHasCostForItem(player, cost, item) && !player.NoCostCheat() && (ZoneSystem.instance == null || !ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost)))
            {
                player.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
                BuildImproveList(gui, false);
                return;
            }
            // An extra guard against the item's rarity limit before anything is consumed.
            if (after > MaximumRarityRules.GetLimit(item))
            {
                BuildImproveList(gui, false);
                return;
            }

            // Resources are consumed before the rarity is written, so a failed consumption leaves
            // the item unchanged.
            if (!ImproveCost.ConsumeForItem(player, cost, item))
            {
                player.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
                BuildImproveList(gui, false);
                return;
            }

            RarityData.SetRarity(item, after);
            RarityData.SetCreator(item, player);
            // The XP reward depends on the new rarity and is shown in the success message with up
            // to two decimals.
            float reward = RarityProgression.GetImproveXPReward(after);
            Runeforging.RuneforgingSkillSystem.Raise(player, reward);
            player.Message(MessageHud.MessageType.Center, TranslationTool.Format("$brivovel_improve_success", RarityConfig.Get(after).LocalizedLabel, reward.ToString("0.##")));

            // Reaching Legendary opens a name prompt when renaming is allowed for this player and
            // a text input exists; the length limit comes from the plugin setting.
            if (after == ItemRarity.Legendary && RarityData.CanRename(item, player) && TextInput.instance != null)
            {
                TextInput.instance.RequestText(new LegendaryNameReceiver(item), TranslationTool.Localize("$brivovel_legendary_name_prompt"), Plugin.LegendaryNameLimit);
            }

            gui.m_craftProgressPanel.gameObject.SetActive(false);
            gui.m_craftButton.gameObject.SetActive(true);
            // Rebuilding refreshes the list's affordability and names and drops the gate so the
            // panel redraws.
            BuildImproveList(gui, false);
        }

        /// <summary>
        /// Requires a rarity-eligible item that can advance, or has a maximum rule. The no-cost
        /// cheat skips all station checks. Otherwise the station's name must match the recipe's
        /// repair or crafting station. The station level is capped at 4: a level 5 station counts
        /// as 4, which passes a minimum of 4 but fails a minimum of 5.
        /// </summary>
        private static bool CanImproveAtCurrentStation(Player player, Recipe recipe, ItemDrop.ItemData item)
        {
            if (item == null || !ItemFilters.IsRarityEligible(item)) return false;
            if (!MaximumRarityRules.CanAdvance(item) && !MaximumRarityRules.HasRule(item)) return false;
            if (recipe == null)
            {
                return false;
            }

            CraftingStation station = player.GetCurrentCraftingStation();
            if (player.NoCostCheat())
            {
                return true;
            }

            if (station == null)
            {
                return false;
            }

            bool stationMatches = recipe.m_repairStation != null && recipe.m_repairStation.m_name == station.m_name;
            stationMatches = stationMatches || recipe.m_craftingStation != null && recipe.m_craftingStation.m_name == station.m_name;
            return stationMatches && Mathf.Min(station.GetLevel(), 4) >= recipe.m_minStationLevel;
        }

        /// <summary>
        /// Destroys each entry's UI object before clearing, so no orphaned list rows stay in the
        /// hierarchy.
        /// </summary>
        private static void ClearRecipeList(InventoryGui gui)
        {
            IList pairs = (IList)AvailableRecipesField.GetValue(gui);
            foreach (object pair in pairs)
            {
                GameObject element = GetPairGameObject(pair);
                if (element != null)
                {
                    UnityEngine.Object.Destroy(element);
                }
            }

            pairs.Clear();
        }

        /// <summary>
        /// Recolours the entry just appended by AddRecipeToList, so it must run right after each
        /// add, while that entry is still last.
        /// </summary>
        private static void ColorLastImproveListEntry(InventoryGui gui, ItemDrop.ItemData item)
        {
            if (gui == null || item == null || !ItemFilters.IsRarityEligible(item))
            {
                return;
            }

            IList pairs = (IList)AvailableRecipesField.GetValue(gui);
            if (pairs == null || pairs.Count <= 0)
            {
                return;
            }

            object pair = pairs[pairs.Count - 1];
            GameObject element = GetPairGameObject(pair);
            if (element == null)
            {
                return;
            }

            TMPro.TMP_Text nameText = FindBestNameText(element);
            if (nameText == null)
            {
                return;
            }

            nameText.richText = true;
            nameText.color = Color.white;
            nameText.text = RarityTooltipUI.GetUpgradeListName(item);
        }

        /// <summary>
        /// Picks the longest non-empty text that does not parse as an integer, searching inactive
        /// children too. Given "3", "Lv" and "Bronze Sword", it picks "Bronze Sword", since the
        /// amount "3" is skipped.
        /// </summary>
        private static TMPro.TMP_Text FindBestNameText(GameObject element)
        {
            TMPro.TMP_Text[] texts = element.GetComponentsInChildren<TMPro.TMP_Text>(true);
            if (texts == null || texts.Length == 0)
            {
                return null;
            }

            TMPro.TMP_Text best = null;
            int bestLength = -1;
            for (int i = 0; i < texts.Length; i++)
            {
                TMPro.TMP_Text text = texts[i];
                if (text == null)
                {
                    continue;
                }

                string value = text.text;
                if (string.IsNullOrEmpty(value) || int.TryParse(value, out _))
                {
                    continue;
                }

                if (value.Length > bestLength)
                {
                    best = text;
                    bestLength = value.Length;
                }
            }

            return best;
        }

        /// <summary>
        /// The entry's Recipe property, or null when the entry or property is missing or holds
        /// another type.
        /// </summary>
        private static Recipe GetSelectedRecipe(object pair)
        {
            if (pair == null) return null;
            PropertyInfo property = GetCachedPairProperty(RecipeProperties, pair, "Recipe");
            return property == null ? null : property.GetValue(pair, null) as Recipe;
        }

        /// <summary>
        /// The entry's ItemData property, with the same null rules.
        /// </summary>
        private static ItemDrop.ItemData GetSelectedItem(object pair)
        {
            if (pair == null) return null;
            PropertyInfo property = GetCachedPairProperty(ItemDataProperties, pair, "ItemData");
            return property == null ? null : property.GetValue(pair, null) as ItemDrop.ItemData;
        }

        /// <summary>
        /// The entry's InterfaceElement property as a GameObject, with the same null rules.
        /// </summary>
        private static GameObject GetPairGameObject(object pair)
        {
            if (pair == null) return null;
            PropertyInfo property = GetCachedPairProperty(ElementProperties, pair, "InterfaceElement");
            return property == null ? null : property.GetValue(pair, null) as GameObject;
        }

        /// <summary>
        /// Builds a localized heading, a coloured before-to-after rarity line, a blank line, then
        /// the preview item's tooltip.
        /// </summary>
        private static string BuildImproveDescription(ItemDrop.ItemData item, ItemDrop.ItemData preview, ItemRarity next)
        {
            ItemRarity before = RarityData.GetRarity(item);
            string text = TranslationTool.Localize("$brivovel_improve_preview") + "\n";
            text += TranslationTool.Format("$brivovel_improve_rarity_line", "<color=" + RarityConfig.Get(before).HexColor + ">" + RarityConfig.Get(before).LocalizedLabel + "</color>", "<color=" + RarityConfig.Get(next).HexColor + ">" + RarityConfig.Get(next).LocalizedLabel + "</color>") + "\n\n";

            string tooltip = ItemDrop.ItemData.GetTooltip(preview, preview.m_quality, false, preview.m_worldLevel);
            text += LocalizeRichText(tooltip);
            return text;
        }

        /// <summary>
        /// Falls back to the raw text when no localization instance exists.
        /// </summary>
        private static string LocalizeRichText(string text)
        {
            return Localization.instance == null ? text : Localization.instance.Localize(text);
        }

        /// <summary>
        /// Fills the first min(slot count, cost count) requirement slots and hides the rest. With 4
        /// slots and 2 cost entries, 2 are shown and 2 hidden; entries beyond the slot count are
        /// not displayed.
        /// </summary>
        private static void ShowImproveRequirements(InventoryGui gui, Player player, List<ImproveCostEntry> cost)
        {
            int visibleCostEntries = 0;
            for (; visibleCostEntries < gui.m_recipeRequirementList.Length && visibleCostEntries < cost.Count; visibleCostEntries++)
            {
                SetupCostRequirement(gui.m_recipeRequirementList[visibleCostEntries].transform, player, cost[visibleCostEntries]);
            }
            for (; visibleCostEntries < gui.m_recipeRequirementList.Length; visibleCostEntries++)
            {
                InventoryGui.HideRequirement(gui.m_recipeRequirementList[visibleCostEntries].transform);
            }
        }

        /// <summary>
        /// Hides every requirement slot.
        /// </summary>
        private static void HideAllRequirements(InventoryGui gui)
        {
            for (int i = 0; i < gui.m_recipeRequirementList.Length; i++)
            {
                InventoryGui.HideRequirement(gui.m_recipeRequirementList[i].transform);
            }
        }

        /// <summary>
        /// Expects children named res_icon, res_name and res_amount under each requirement slot.
        /// </summary>
        private static void SetupCostRequirement(Transform elementRoot, Player player, ImproveCostEntry entry)
        {
            Image resourceIcon = elementRoot.transform.Find("res_icon").GetComponent<Image>();
            TMPro.TMP_Text resourceName = elementRoot.transform.Find("res_name").GetComponent<TMPro.TMP_Text>();
            TMPro.TMP_Text resourceAmount = elementRoot.transform.Find("res_amount").GetComponent<TMPro.TMP_Text>();
            UITooltip tooltip = elementRoot.GetComponent<UITooltip>();

            resourceIcon.gameObject.SetActive(true);
            resourceName.gameObject.SetActive(true);
            resourceAmount.gameObject.SetActive(true);
            resourceIcon.sprite = entry.Item.m_itemData.GetIcon();
            resourceIcon.color = Color.white;

            string resourceLabel = Localization.instance.Localize(entry.Item.m_itemData.m_shared.m_name);
            if (tooltip != null)
            {
                tooltip.m_text = resourceLabel;
            }

            resourceName.text = resourceLabel;
            int playerAmount;
            // Shows "have/need" when an available amount can be read, such as "3/5", otherwise
            // only the needed amount. The amount turns red when the resource is missing.
            bool hasResource = Resources.ImproveResourceService.HasResource(player, entry);
            if (Resources.ImproveResourceService.TryGetAvailableAmount(player, entry, out playerAmount))
            {
                resourceAmount.text = playerAmount.ToString() + "/" + entry.Amount.ToString();
            }
            else
            {
                resourceAmount.text = entry.Amount.ToString();
            }

            resourceAmount.color = hasResource ? Color.white : Color.red;
        }
    }

    /// <summary>
    /// Text receiver for the Legendary rename prompt. It reads and writes the item's custom name
    /// through RarityData.
    /// </summary>
    public sealed class LegendaryNameReceiver : TextReceiver
    {
        private readonly ItemDrop.ItemData _item;

        public LegendaryNameReceiver(ItemDrop.ItemData item)
        {
            _item = item;
        }

        public string GetText()
        {
            return _item != null ? RarityData.GetCustomName(_item) : string.Empty;
        }

        /// <summary>
        /// After storing the name, refreshes the open crafting panel so the new name appears.
        /// </summary>
        public void SetText(string text)
        {
            if (_item == null) return;
            RarityData.SetCustomName(_item, text);
            if (InventoryGui.instance != null) InventoryGuiExtensions.SetupCraftingHack(InventoryGui.instance);
        }
    }

    public static class InventoryGuiExtensions
    {
        /// <summary>
        /// Calls the private UpdateCraftingPanel with false through reflection, looking up the
        /// method on every call.
        /// </summary>
        public static void SetupCraftingHack(this InventoryGui gui)
        {
            if (gui == null) return;
            AccessTools.Method(typeof(InventoryGui), "UpdateCraftingPanel", new [] { typeof(bool) }).Invoke(gui, new object[] { false });
        }
    }
}
