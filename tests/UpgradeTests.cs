/*
 * Drives the crafting GUI's upgrade tab end to end and also calls UpgradeCustomDataPreserver
 * directly. Capture records the item being upgraded, and while ActiveUpgrade is set,
 * Inventory.AddItem copies that data onto a matching new item. FindReplacementFallback finds the
 * upgraded item when no add was seen, and RefundHalfCumulativeRarityCost pays back half the rarity
 * cost when the data is lost. Helpers open the tab, click a row's button and run the craft timer
 * out, while a temporary Harmony prefix on one AddItem overload plays a plugin that swallows the
 * result.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using QuanoTia;
using QuanoTia.Compatibility;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
    /// <summary>J14 (quality upgrades keep rarity data, refund when lost) and J15 (upgrade tab names and preview).</summary>
    public class UpgradeTests : WorldTest
    {
        /// <summary>
        /// The exact ten parameter types pick the prefab-name AddItem overload; a different list
        /// would match another overload or none, and patching would then fail.
        /// </summary>
        private static readonly System.Reflection.MethodInfo AddItemByName = AccessTools.Method(typeof(Inventory), "AddItem", new[]
        {
            typeof(string), typeof(int), typeof(int), typeof(int), typeof(long), typeof(string), typeof(Vector2i), typeof(bool), typeof(bool), typeof(bool)
        });

        private Inventory Inventory => World.Player.GetInventory();

        private ItemDrop.ItemData Sword(ItemRarity rarity)
        {
            ItemDrop.ItemData sword = World.Give("SwordIron");
            sword.SetRarity(rarity);
            sword.SetCreator(World.Player);
            sword.SetCustomName("Ember");
            return sword;
        }

        /// <summary>
        /// Show(null) opens the inventory GUI, and the tab click rebuilds the private
        /// m_availableRecipes list; it is read back so rows can be found by their ItemData.
        /// </summary>
        private List<InventoryGui.RecipeDataPair> OpenUpgradeTab()
        {
            World.Gui.Show(null);
            World.Gui.m_tabUpgrade.Click();
            return Traverse.Create(World.Gui).Field("m_availableRecipes").GetValue<List<InventoryGui.RecipeDataPair>>();
        }

        /// <summary>
        /// First throws when the item has no row, so an item missing from the upgrade tab fails the
        /// test here.
        /// </summary>
        private static void Select(List<InventoryGui.RecipeDataPair> rows, ItemDrop.ItemData item) =>
            rows.First(r => r.ItemData == item).InterfaceElement.transform.Find("button").GetComponent<Button>().Click();

        /// <summary>Selects the item's row in the upgrade tab, presses upgrade and lets the craft timer run out.</summary>
        private void Upgrade(ItemDrop.ItemData item)
        {
            Select(OpenUpgradeTab(), item);
            World.Frames(1);
            World.Gui.m_craftButton.Click();
            // The extra frame with 1f as its second argument is what lets the craft timer run out
            // so the craft completes.
            World.Frames(1, 1f);
        }

        /// <summary>Plays a plugin that takes the upgraded item elsewhere: the add never reaches the inventory.</summary>
        private static bool SkipAdd() => false;

        /// <summary>
        /// Capture reads the GUI's private m_craftUpgradeItem, so that field is set first; this
        /// builds an UpgradeState without running a craft.
        /// </summary>
        private UpgradeCustomDataPreserver.UpgradeState Capture(ItemDrop.ItemData item)
        {
            Traverse.Create(World.Gui).Field("m_craftUpgradeItem").SetValue(item);
            return UpgradeCustomDataPreserver.Capture(World.Gui, World.Player);
        }

        [Fact]
        public void UpgradeKeepsRarityCreatorAndNameAndRefundsHalfWhenDataIsLost()
        {
            ItemDrop.ItemData sword = Sword(ItemRarity.Epic);
            World.Give("Iron", 40);
            Upgrade(sword);
            // The upgrade yields a new ItemData in slot 0,0 instead of raising the old one's
            // quality, which is why the data has to be carried over.
            ItemDrop.ItemData upgraded = Inventory.GetItemAt(0, 0);
            Assert.NotSame(sword, upgraded);
            Assert.Equal(2, upgraded.m_quality);
            Assert.Equal(ItemRarity.Epic, upgraded.GetRarity());
            Assert.Equal((1001L, "Builder", "Ember"), (upgraded.GetCreatorId(), upgraded.GetCreatorName(), upgraded.GetCustomName()));

            // The last test shows that without m_upgrader on the forge the refund gives nothing
            // back.
            World.Forge.m_upgrader = true;
            Harmony harmony = new Harmony("tests.upgrade-lost");
            // A prefix returning false makes Harmony skip the original AddItem; unpatching in
            // finally keeps the patch from leaking into later tests even if Upgrade throws.
            harmony.Patch(AddItemByName, prefix: new HarmonyMethod(typeof(UpgradeTests), nameof(SkipAdd)));
            try { Upgrade(upgraded); }
            finally { harmony.UnpatchAll(harmony.Id); }
            Assert.Equal(0, Inventory.CountItems("$item_sword_iron"));
            // Epic cost: wood 1+2+2 = 5, iron 8+12+16 = 36; half of each, rounded down, comes back.
            Assert.Equal(2, Inventory.CountItems("$item_wood"));
            // The 40 iron start loses 10 to the first upgrade and 20 to the second, then gets 18
            // back, half of the 36.
            Assert.Equal(40 - 10 - 20 + 18, Inventory.CountItems("$item_iron"));
        }

        [Fact]
        public void UpgradeTabNamesRowsAndPreviewByRarityAndRedrawsAfterInvalidate()
        {
            ItemDrop.ItemData sword = Sword(ItemRarity.Epic);
            ItemDrop.ItemData shield = World.Give("ShieldWood");
            shield.SetRarity(ItemRarity.Rare);
            List<InventoryGui.RecipeDataPair> rows = OpenUpgradeTab();
            string RowName(ItemDrop.ItemData item) => rows.First(r => r.ItemData == item).InterfaceElement.transform.Find("name").GetComponent<TMP_Text>().text;
            // A row shows the custom name when one is set, otherwise the shared name token,
            // wrapped in a color tag chosen by rarity, so the Epic sword and the Rare shield
            // differ.
            Assert.Equal("<color=#B040FF>Ember</color>", RowName(sword));
            Assert.Equal("<color=#4090FF>$item_shield_wood</color>", RowName(shield));

            Select(rows, shield);
            World.Frames(1);
            Assert.Equal("<color=#4090FF>$item_shield_wood</color>", World.Gui.m_recipeName.text);
            Select(rows, sword);
            World.Frames(1);
            Assert.Equal("<color=#B040FF>Ember</color>", World.Gui.m_recipeName.text);

            // A rename changes neither quality nor rarity: the gate keeps the cached preview until
            // the tab press invalidates it.
            sword.SetCustomName("Dawn");
            World.Frames(1);
            Assert.Equal("<color=#B040FF>Ember</color>", World.Gui.m_recipeName.text);
            World.Gui.m_tabCraft.Click();
            World.Gui.m_tabUpgrade.Click();
            World.Frames(1);
            Assert.Equal("<color=#B040FF>Dawn</color>", World.Gui.m_recipeName.text);
        }

        [Fact]
        public void ReplacementMatchesPrefabVariantAndInventoryAndLeavesCraftsAlone()
        {
            // ActiveUpgrade is set by hand, so the AddItem calls below run as if an upgrade were
            // in progress.
            UpgradeCustomDataPreserver.ActiveUpgrade = Capture(Sword(ItemRarity.Epic));
            string AddedName(Inventory into, string prefab, int variant) =>
                into.AddItem(prefab, 1, 2, variant, 0L, string.Empty, new Vector2i(-1, -1), false, false, false).GetCustomName();
            // Only the first add gets the captured name; the others differ in variant, target
            // inventory or prefab and come back with an empty custom name.
            string[] names =
            {
                AddedName(Inventory, "SwordIron", 0), AddedName(Inventory, "SwordIron", 1),
                AddedName(new Inventory("Chest", null, 2, 2), "SwordIron", 0), AddedName(Inventory, "SledgeIron", 0)
            };
            // State is cleared before the asserts so a failing assert cannot leave it set for the
            // crafting steps below.
            UpgradeCustomDataPreserver.ActiveUpgrade = null;
            Assert.Equal(new[] { "Ember", "", "", "" }, names);

            // A DoCrafting that throws still clears the state, so a later craft gets no data.
            Traverse gui = Traverse.Create(World.Gui);
            // A blank Recipe makes DoCrafting throw; ActiveUpgrade must still be null afterwards.
            gui.Field("m_craftRecipe").SetValue(ScriptableObject.CreateInstance<Recipe>());
            Assert.ThrowsAny<System.Exception>(() => gui.Method("DoCrafting", World.Player).GetValue());
            Assert.Null(UpgradeCustomDataPreserver.ActiveUpgrade);
            World.Give("Wood", 2);
            World.Give("Iron", 20);
            // The assert below expects m_recipes[0] to craft an iron sword paid for with the wood
            // and iron just given; with no upgrade item set it is a plain craft.
            gui.Field("m_craftRecipe").SetValue(ObjectDB.instance.m_recipes[0]);
            gui.Field("m_craftUpgradeItem").SetValue(null);
            gui.Method("DoCrafting", World.Player).GetValue();
            ItemDrop.ItemData crafted = Inventory.GetAllItems().Last();
            Assert.Equal(("$item_sword_iron", ""), (crafted.m_shared.m_name, crafted.GetCustomName()));
        }

        [Fact]
        public void FallbackTakesTheSameSlotFirstThenAQualityChangeThenTheFirstMatchWithoutData()
        {
            UpgradeCustomDataPreserver.UpgradeState state = Capture(Sword(ItemRarity.Epic));
            // A copy with custom data of its own is never taken.
            World.Give("SwordIron").SetCustomName("Other");
            ItemDrop.ItemData first = World.Give("SwordIron");
            World.Give("SwordIron", 1, 2).m_variant = 1;
            ItemDrop.ItemData raised = World.Give("SwordIron", 1, 2);
            // Removing the original frees slot 0,0, so the quality-2 copy with variant 0 wins over
            // the earlier quality-1 copy; the variant-1 copy never matches.
            Inventory.RemoveItem(state.OriginalItem);
            Assert.Same(raised, UpgradeCustomDataPreserver.FindReplacementFallback(state));
            Inventory.RemoveItem(raised);
            // With no quality change left, the first copy without custom data is taken.
            Assert.Same(first, UpgradeCustomDataPreserver.FindReplacementFallback(state));
            ItemDrop.ItemData sameSlot = World.Give("SwordIron");
            Inventory.AddItem(raised);
            // The new copy fills the freed slot 0,0, and a same-slot match outranks the quality-2
            // copy added back.
            Assert.Equal(new Vector2i(0, 0), sameSlot.m_gridPos);
            Assert.Same(sameSlot, UpgradeCustomDataPreserver.FindReplacementFallback(state));
        }

        [Fact]
        public void RefundHalvesTheCumulativeCostRoundingDownInStacksDroppedWhenFull()
        {
            ItemDrop.ItemData sword = Sword(ItemRarity.Rare);
            UpgradeCustomDataPreserver.RefundHalfCumulativeRarityCost(Capture(sword));
            // Without m_upgrader on the forge this refund adds nothing.
            Assert.Equal(0, Inventory.CountItems("$item_wood"));

            World.Forge.m_upgrader = true;
            UpgradeCustomDataPreserver.UpgradeState state = Capture(sword);
            // Lowering the iron stack size to 4 forces the 10 refunded iron into several stacks.
            World.Prefabs["Iron"].GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize = 4;
            for (int i = 0; i < 29; i++) World.Give("HelmetBronze");
            UpgradeCustomDataPreserver.RefundHalfCumulativeRarityCost(state);
            // The second call on the same state adds nothing, since the totals asserted below
            // equal a single refund: one state pays out at most once.
            UpgradeCustomDataPreserver.RefundHalfCumulativeRarityCost(state);
            // Rare cost: wood 1+2 = 3 gives 1, iron 8+12 = 20 gives 10 as 4, 4, 2; two free slots
            // take the wood and one iron stack, the rest lands at the player.
            Assert.Equal((1, 4), (Inventory.CountItems("$item_wood"), Inventory.CountItems("$item_iron")));
            // Dropped stacks are found as spawned Iron clones among ItemDrop.s_instances, and both
            // must sit one unit above the player.
            ItemDrop[] dropped = ItemDrop.s_instances.Where(d => d.name == "Iron(Clone)").ToArray();
            Assert.Equal(new[] { 4, 2 }, dropped.Select(d => d.m_itemData.m_stack));
            Assert.All(dropped, d => Assert.Equal(World.Player.transform.position + Vector3.up, d.transform.position));
        }
    }
}
