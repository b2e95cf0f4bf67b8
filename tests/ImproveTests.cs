/*
 * Drives the Improve tab the way a player does: it opens the inventory GUI, clicks the tab and the
 * craft button, advances frames, and reads requirement rows and labels back from their TMP_Text
 * children. Improving raises an item one rarity tier for a cost scaled from its recipe, and is
 * refused when materials run short. One test checks the cost directly through ImproveCost.GetCost;
 * another checks which items the tab lists and whether each can be improved. The XP and Text
 * helpers are internal static, so other test classes reuse them.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using QuanoTia;
using QuanoTia.Runeforging;
using QuanoTia.UI;
using TMPro;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>J10: the Improve tab, driven through the inventory GUI as the game drives it.</summary>
    public class ImproveTests : WorldTest
    {
        /// <summary>
        /// OnCraftPressed is private; invoking it presses craft even while the GUI shows the button
        /// as off.
        /// </summary>
        private static readonly MethodInfo CraftPressed = AccessTools.Method(typeof(InventoryGui), "OnCraftPressed");

        /// <summary>
        /// Total XP is level × 100 plus the accumulator, so it rises whether or not a level is
        /// gained; level 3 with 0.5 accumulated gives 300.5, and a player without the skill gives
        /// 0.
        /// </summary>
        internal static float RuneforgingXP(Player player) =>
            player.GetSkills().GetSkillList().Where(s => s.m_info.m_skill == RuneforgingSkillSystem.SkillType).Sum(s => s.m_level * 100f + s.m_accumulator);

        /// <summary>
        /// Finds the named child of a row and returns its text; a missing child makes Find return
        /// null, which then throws.
        /// </summary>
        internal static string Text(GameObject element, string child) => element.transform.Find(child).GetComponent<TMP_Text>().text;

        [Fact]
        public void ImproveTabRaisesASwordOneTierForItsMaterialsAndRefusesWithoutThem()
        {
            InventoryGui gui = World.Gui;
            ItemDrop.ItemData sword = World.Give("SwordIron");
            World.Give("Wood", 5);
            World.Give("Iron", 10);
            gui.Show(null);

            var tab = ImproveUIState.TabButton;
            Assert.True(tab.gameObject.activeInHierarchy);
            Assert.Equal("IMPROVE", tab.transform.Find("Text").GetComponent<TMP_Text>().text);
            // The Improve tab sits 107 units to the right of the Upgrade tab.
            Assert.Equal(107f, ((RectTransform)tab.transform).anchoredPosition.x - ((RectTransform)gui.m_tabUpgrade.transform).anchoredPosition.x);

            tab.Click();
            World.Frames(1);
            Assert.Contains("→", gui.m_itemCraftType.text);
            Assert.Contains("Uncommon", gui.m_recipeName.text + gui.m_itemCraftType.text);
            // Row 0 is wood and row 1 is iron. Uncommon's x0.4 on SwordIron's 2 wood and 20 iron
            // gives 0.8, rounded up to 1, and 8.
            Assert.Equal("1", Text(gui.m_recipeRequirementList[0], "res_amount"));
            Assert.Equal("8", Text(gui.m_recipeRequirementList[1], "res_amount"));
            Assert.True(gui.m_craftButton.interactable);
            Assert.Equal(ItemRarity.Common, sword.GetRarity());

            float xp = RuneforgingXP(World.Player);
            gui.m_craftButton.Click();
            World.Frames(3, 1f);
            Assert.Equal(ItemRarity.Uncommon, sword.GetRarity());
            // Of the 5 wood and 10 iron given, 1 and 8 were taken.
            Assert.Equal(4, World.Player.GetInventory().CountItems("$item_wood"));
            Assert.Equal(2, World.Player.GetInventory().CountItems("$item_iron"));
            Assert.True(RuneforgingXP(World.Player) > xp);
            // Improving stamps the improving player as the creator.
            Assert.Equal(World.Player.GetPlayerID(), sword.GetCreatorId());

            // Rare needs 12 iron: the button is off, and a press anyway is refused and takes nothing.
            World.Frames(1);
            Assert.False(gui.m_craftButton.interactable);
            Assert.Equal("12", Text(gui.m_recipeRequirementList[1], "res_amount"));
            // A requirement the player cannot meet shows its amount in red.
            Assert.Equal(Color.red, gui.m_recipeRequirementList[1].transform.Find("res_amount").GetComponent<TMP_Text>().color);
            CraftPressed.Invoke(gui, null);
            World.Frames(3, 1f);
            // The refusal is reported by the missing-requirement message, and the checks below
            // show nothing changed.
            Assert.Contains("$msg_missingrequirement", World.MessageHud.m_shown.Last());
            Assert.Equal(ItemRarity.Uncommon, sword.GetRarity());
            Assert.Equal(4, World.Player.GetInventory().CountItems("$item_wood"));
            Assert.Equal(2, World.Player.GetInventory().CountItems("$item_iron"));

            // Away from a station (no cheat) the tab is not offered.
            World.Player.SetCraftingStation(null);
            gui.Show(null);
            Assert.False(tab.gameObject.activeSelf);
        }

        /// <summary>
        /// Lists each entry as shared name and amount in the order GetCost returns them, so the
        /// asserts also fix that order.
        /// </summary>
        private static string[] Cost(List<ImproveCostEntry> cost) => cost.Select(e => e.Item.m_itemData.m_shared.m_name + ":" + e.Amount).ToArray();

        [Fact]
        public void CostRoundsUpMergesDuplicatesSkipsIdolsAndChargesAtLeastOne()
        {
            ItemDrop.ItemData sledge = World.Give("SledgeIron");
            ItemDrop.ItemData sword = World.Give("SwordIron");
            // Uncommon is x0.4: wood 4 gives 1.6, rounded up to 2; the Upgrader3Weapon idol is never charged.
            Assert.Equal(new[] { "$item_wood:2", "$item_iron:12" }, Cost(ImproveCost.GetCost(sledge)));

            // Two wood requirements (0.8 and 1.2, rounded up to 1 and 2) merge into one entry.
            Recipe recipe = ObjectDB.instance.GetRecipe(sword);
            recipe.m_resources = recipe.m_resources.Append(new Piece.Requirement { m_resItem = World.Prefabs["Wood"].GetComponent<ItemDrop>(), m_amount = 3 }).ToArray();
            Assert.Equal(new[] { "$item_wood:3", "$item_iron:8" }, Cost(ImproveCost.GetCost(sword)));

            // At skill 100 the discount applies in full; with a full discount each requirement still costs 1.
            World.RunLine("raiseskill runeforging 100");
            // The values match a quarter off: iron 12 becomes 9, and wood 1.6 becomes 1.2, which
            // still rounds up to 2.
            Assert.Equal(new[] { "$item_wood:2", "$item_iron:9" }, Cost(ImproveCost.GetCost(sledge)));
            Plugin.ImproveMaxDiscount = 1f;
            // With the full discount every amount falls to 0 and is raised to the minimum of 1.
            Assert.Equal(new[] { "$item_wood:1", "$item_iron:1" }, Cost(ImproveCost.GetCost(sledge)));
        }

        [Fact]
        public void ItemsAtTheirMaximumStayListedDisabledOnlyWhenARuleNamesThem()
        {
            InventoryGui gui = World.Gui;
            // The rule caps SwordIron at Uncommon, which this sword already has, so it is listed
            // but cannot be improved. The Legendary helmet is at the top with no rule naming it,
            // so it is not listed. The Common shield is listed and can be improved.
            Plugin.MaximumRarityOverrides.Value = "SwordIron:Uncommon";
            ItemDrop.ItemData sword = World.Give("SwordIron");
            sword.SetRarity(ItemRarity.Uncommon);
            World.Give("HelmetBronze").SetRarity(ItemRarity.Legendary);
            ItemDrop.ItemData shield = World.Give("ShieldWood");
            World.Give("Wood", 4);

            gui.Show(null);
            ImproveUIState.TabButton.Click();
            // m_availableRecipes is private, so it is read by reflection and cast to
            // RecipeDataPair rows.
            var rows = ((IList)AccessTools.Field(typeof(InventoryGui), "m_availableRecipes").GetValue(gui)).Cast<InventoryGui.RecipeDataPair>();
            Assert.Equal(new[] { (sword, false), (shield, true) }, rows.Select(r => (r.ItemData, r.CanCraft)));

            World.Frames(1);
            // The first row, the capped sword, is selected: its label reports the maximum, the
            // button is off, and the amount is hidden.
            Assert.Equal("Maximum rarity reached", gui.m_itemCraftType.text);
            Assert.False(gui.m_craftButton.interactable);
            Assert.False(gui.m_recipeRequirementList[0].transform.Find("res_amount").gameObject.activeSelf);
        }
    }
}
