/*
 * Tests where Improve takes its materials from: the player's inventory, containers reached through
 * other loaded plugins, and Harmony patches on Player's requirement methods. The first test
 * improves a sword through the GUI with a container plugin loaded. It then patches two ImproveCost
 * methods under a foreign Harmony id and reloads, to show that only the patch on Consume is
 * removed. The other tests call ImproveResourceService directly: the cost is merged per item and
 * taken all or nothing, and an external provider counts only when it is the only one. A
 * craft-chest plugin supplies what the player lacks from a chest in range.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using QuanoTia;
using QuanoTia.Resources;
using QuanoTia.UI;
using UnityEngine;
using Xunit;
using static Tests.ImproveTests;

namespace Tests
{
    /// <summary>J11: Improve materials from other providers, and the guard on the protected Improve methods.</summary>
    public class ImproveResourceTests : WorldTest
    {
        /// <summary>
        /// Patch bodies: an empty prefix, a postfix that makes HaveRequirements report true, and a
        /// prefix that returns false, so Harmony skips the original ConsumeResources.
        /// </summary>
        private static void Noop() { }
        private static void ProviderHas(ref bool __result) => __result = true;
        private static bool ProviderTakes() => false;

        [Fact]
        public void ImproveTakesMaterialsFromANearbyContainerAndTheGuardDropsForeignImprovePatches()
        {
            InventoryGui gui = World.Gui;
            World.LoadPlugin<CraftFromContainers.BepInExPlugin>();
            // With leaveOne set, the container plugin keeps one of each stack in the chest, which
            // the 12 below shows.
            CraftFromContainers.BepInExPlugin.leaveOne.Value = true;
            ItemDrop.ItemData sword = World.Give("SwordIron");
            World.Give("Iron", 3);
            // The chest is two units from the player and holds 4 wood and 10 iron.
            Inventory chest = World.PlaceContainer(new Vector3(2f, 0f, 0f), ("Wood", 4), ("Iron", 10)).GetInventory();

            gui.Show(null);
            ImproveUIState.TabButton.Click();
            World.Frames(1);
            // Held counts the player's 3 and the chest's 10 less the one left behind.
            Assert.Equal("12/8", Text(gui.m_recipeRequirementList[1], "res_amount"));
            gui.m_craftButton.Click();
            World.Frames(3, 1f);
            Assert.Equal(ItemRarity.Uncommon, sword.GetRarity());
            // Worked: the cost is 1 wood and 8 iron. The player's 3 iron go first, then 5 come
            // from the chest, leaving 5 there; the wood comes from the chest, which goes from 4 to
            // 3.
            Assert.Equal(0, World.Player.GetInventory().CountItems("$item_iron"));
            Assert.Equal(5, chest.CountItems("$item_iron"));
            Assert.Equal(3, chest.CountItems("$item_wood"));

            // A foreign owner's patch on a protected Improve method goes at the next start; its other patch stays.
            var consume = AccessTools.Method(typeof(ImproveCost), nameof(ImproveCost.Consume));
            var getCost = AccessTools.Method(typeof(ImproveCost), nameof(ImproveCost.GetCost));
            Harmony foreign = new Harmony("tests.foreign.shim");
            // Consume gets a prefix and GetCost a postfix under the same foreign id, so the checks
            // after the reload show that removal is per protected method, not per owner.
            foreign.Patch(consume, new HarmonyMethod(typeof(ImproveResourceTests), nameof(Noop)));
            foreign.Patch(getCost, postfix: new HarmonyMethod(typeof(ImproveResourceTests), nameof(Noop)));
            try
            {
                Reload();
                // GetPatchInfo gives null once Consume has no patches at all, hence the empty
                // fallback.
                Assert.DoesNotContain(foreign.Id, Harmony.GetPatchInfo(consume)?.Owners ?? Enumerable.Empty<string>());
                Assert.Contains(foreign.Id, Harmony.GetPatchInfo(getCost).Owners);
            }
            finally
            {
                // Unpatching in finally keeps the foreign GetCost postfix from reaching later
                // tests even when an assert fails.
                foreign.UnpatchAll(foreign.Id);
            }
        }

        /// <summary>
        /// Builds one cost line from a prefab's ItemDrop and an amount.
        /// </summary>
        private ImproveCostEntry Entry(string prefab, int amount) => new ImproveCostEntry { Item = World.Prefabs[prefab].GetComponent<ItemDrop>(), Amount = amount };
        /// <summary>
        /// The material must be given in lowercase, as it appears in the shared name, for example
        /// iron for $item_iron.
        /// </summary>
        private int Held(string material) => World.Player.GetInventory().CountItems("$item_" + material);

        [Fact]
        public void PlayerCostIsMergedByItemAndTakenAllOrNothing()
        {
            Player player = World.Player;
            List<ImproveCostEntry> cost = new List<ImproveCostEntry> { Entry("Iron", 3), Entry("Wood", 2), Entry("Iron", 4) };
            World.Give("Iron", 6);
            World.Give("Wood", 2);
            // Merged, the cost asks for 7 iron; 6 is short, so the wood is not taken either.
            Assert.False(ImproveResourceService.HasResources(player, cost));
            Assert.False(ImproveResourceService.TryConsume(player, cost));
            // Neither count changed: one short item stops the whole cost.
            Assert.Equal((6, 2), (Held("iron"), Held("wood")));

            // One more iron makes the 7 needed, so everything is taken.
            World.Give("Iron", 1);
            Assert.True(ImproveResourceService.TryConsume(player, cost));
            Assert.Equal((0, 0), (Held("iron"), Held("wood")));
            // Merging leaves the caller's entries as they were: cost[0] still asks for 3, not 7.
            Assert.Equal(3, cost[0].Amount);
        }

        [Fact]
        public void ASymmetricExternalProviderIsUsedOnlyWhenItIsTheOnlyOne()
        {
            Player player = World.Player;
            List<ImproveCostEntry> cost = new List<ImproveCostEntry> { Entry("Iron", 5) };
            // Exact parameter lists pick one overload of each method; each provider below patches
            // both of them.
            var have = AccessTools.Method(typeof(Player), "HaveRequirements", new[] { typeof(Piece.Requirement[]), typeof(bool), typeof(int) });
            var consume = AccessTools.Method(typeof(Player), "ConsumeResources", new[] { typeof(Piece.Requirement[]), typeof(int), typeof(int), typeof(int) });
            Harmony[] providers = { new Harmony("tests.provider.a"), new Harmony("tests.provider.b") };
            try
            {
                // The first pass patches with provider a alone, the second adds b on the same
                // methods. ProviderHas makes HaveRequirements true and ProviderTakes skips
                // ConsumeResources, so the player's 0 iron is answered for by the patches.
                foreach (Harmony provider in providers)
                {
                    provider.Patch(have, postfix: new HarmonyMethod(typeof(ImproveResourceTests), nameof(ProviderHas)));
                    provider.Patch(consume, new HarmonyMethod(typeof(ImproveResourceTests), nameof(ProviderTakes)));
                    // The service is told to re-read the patches after each change before it is
                    // asked.
                    ImproveResourceService.RefreshExternalContract();
                    // One provider answers for the materials the player lacks; two overlapping ones are refused.
                    Assert.Equal(provider == providers[0], ImproveResourceService.HasResources(player, cost));
                    Assert.Equal(provider == providers[0], ImproveResourceService.TryConsume(player, cost));
                }
            }
            finally
            {
                foreach (Harmony provider in providers) provider.UnpatchAll(provider.Id);
            }
        }

        [Fact]
        public void CraftChestTransactionTakesWhatThePlayerLacksFromChestsInRange()
        {
            World.LoadPlugin<BrivovelMagicCraftChest.MagicCraftChestPlugin>();
            List<ImproveCostEntry> cost = new List<ImproveCostEntry> { Entry("Iron", 6) };
            World.Give("Iron", 2);
            // With no chest, the 2 iron held fall short of 6, so nothing is taken.
            Assert.False(ImproveResourceService.TryConsume(World.Player, cost));

            // The chest is placed 5 units from the forge rather than the player. The 4 iron the
            // player lacks come from its 5, leaving 1.
            Inventory chest = World.PlaceContainer(World.Forge.transform.position + new Vector3(5f, 0f, 0f), ("Iron", 5)).GetInventory();
            Assert.True(ImproveResourceService.HasResources(World.Player, cost));
            Assert.True(ImproveResourceService.TryConsume(World.Player, cost));
            Assert.Equal((0, 1), (Held("iron"), chest.CountItems("$item_iron")));
        }
    }
}
