/*
 * Tests the rarity that crafting gives a new item by calling the inventory GUI's private
 * DoCrafting. The recipe and upgrade item are set through reflection, and Unity's random state is
 * seeded first. The main test moves one player from skill 0 to 100, then adds a maximum-rarity
 * rule, an upgrade and an ineligible item; its steps build on one another, so their order matters.
 * Other tests check the per-rarity chances for a skill factor, that many seeded rolls land within
 * half a point of them, and which item types may carry a rarity.
 */
using System.Linq;
using HarmonyLib;
using QuanoTia;
using QuanoTia.Runeforging;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>J5: crafting rolls a rarity; the roll, the chances and eligibility it rests on.</summary>
    public class CraftingRarityTests : WorldTest
    {
        /// <summary>
        /// Picks the first recipe whose item is named prefab (First throws if there is none) and
        /// sets it and the upgrade target in the GUI's private fields. It then runs DoCrafting and
        /// returns the last inventory item of that prefab; when nothing was made, that is an older
        /// item of the same prefab.
        /// </summary>
        private ItemDrop.ItemData Craft(string prefab, int seed, ItemDrop.ItemData upgrade = null)
        {
            Traverse gui = Traverse.Create(World.Gui);
            gui.Field("m_craftRecipe").SetValue(ObjectDB.instance.m_recipes.First(r => r.m_item.name == prefab));
            gui.Field("m_craftUpgradeItem").SetValue(upgrade);
            // Seeding just before DoCrafting makes the craft's roll the first draw after
            // InitState, so a given seed always gives the same rarity.
            Random.InitState(seed);
            AccessTools.Method(typeof(InventoryGui), "DoCrafting").Invoke(World.Gui, new object[] { World.Player });
            return World.Player.GetInventory().GetAllItems().Last(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab);
        }

        /// <summary>
        /// The progress inside the current Runeforging level, not the level itself; First throws if
        /// the player has no entry for the skill.
        /// </summary>
        private float Accumulator() => World.Player.GetSkills().GetSkillList().First(s => s.m_info.m_skill == RuneforgingSkillSystem.SkillType).m_accumulator;

        [Fact]
        public void CraftingRollsCapsStampsAndRewards()
        {
            // A craft that aborts (no materials) leaves an older unrolled sword alone.
            ItemDrop.ItemData older = World.Give("SwordIron");
            // Assert.Same holds because Craft returns the newest SwordIron, which is still the
            // older one when the craft made nothing.
            Assert.Same(older, Craft("SwordIron", 0));
            // The key is checked rather than GetRarity, because an item without a rarity already
            // reads as Common.
            Assert.False(older.m_customData.ContainsKey(RarityData.KeyRarity));

            World.Give("Wood", 50);
            World.Give("Iron", 50);
            World.Give("Iron", 50);

            // Skill 0: only Common can roll; the base XP (0.75) is raised at step 0.75, no message.
            ItemDrop.ItemData common = Craft("SwordIron", 0);
            Assert.Equal(ItemRarity.Common, common.GetRarity());
            Assert.Equal(1001, common.GetCreatorId());
            Assert.Equal("Builder", common.GetCreatorName());
            // Worked: 0.75 × 0.75 = 0.5625, compared to four decimal places.
            Assert.Equal(0.75f * 0.75f, Accumulator(), 4);
            Assert.Empty(World.MessageHud.m_shown);

            // Skill 100, seed 0: the first draw of Range(0, 100) is 72.6, in the Rare band (69.5..94.5).
            World.RunLine("raiseskill runeforging 100");
            // Reseeding with 0 and drawing once shows the value that Craft's own seed-0 roll will
            // meet, so the Rare result rests on that draw lying in the band.
            Random.InitState(0);
            Assert.InRange(Random.Range(0f, 100f), 69.5f, 94.5f);
            ItemDrop.ItemData rare = Craft("SwordIron", 0);
            Assert.Equal(ItemRarity.Rare, rare.GetRarity());
            Assert.Equal("Crafted Rare $item_sword_iron (+3 Runeforging XP)", World.MessageHud.m_shown.Last());

            // The same roll under the rule SwordIron:Uncommon is capped, and the XP is Uncommon's.
            Plugin.MaximumRarityOverrides.Value = "SwordIron:Uncommon";
            // Craft reseeds with 0, so the roll is the same Rare as before; the rule lowers it to
            // Uncommon, and the XP in the message falls from 3 to 2.
            Assert.Equal(ItemRarity.Uncommon, Craft("SwordIron", 0).GetRarity());
            Assert.Equal("Crafted Uncommon $item_sword_iron (+2 Runeforging XP)", World.MessageHud.m_shown.Last());

            // An upgrade rolls nothing: seed 10 would roll Epic, the upgraded sword stays Rare.
            int shown = World.MessageHud.m_shown.Count;
            // Passing rare as the upgrade item improves that same sword: its quality rises to 2,
            // and no message is added because no roll is made.
            ItemDrop.ItemData upgraded = Craft("SwordIron", 10, rare);
            Assert.Equal(2, upgraded.m_quality);
            Assert.Equal(ItemRarity.Rare, upgraded.GetRarity());
            Assert.Equal(shown, World.MessageHud.m_shown.Count);

            // An ineligible item (its attack consumes it) gets no rarity.
            World.Give("LeatherScraps", 5);
            // Checking for the key rather than the rarity tells "no rarity" apart from Common.
            Assert.False(Craft("BombOoze", 10).m_customData.ContainsKey(RarityData.KeyRarity));
        }

        [Fact]
        public void WeightedRollFallsInTheChanceBands()
        {
            // Factor 0 allows only Common, 0.85 gives a mix of rarities, and 1 gives the full
            // table.
            foreach (float factor in new[] { 0f, 0.85f, 1f })
            {
                RarityCraftChances chances = RarityProgression.GetCraftChances(factor);
                float[] expected = { chances.Common, chances.Uncommon, chances.Rare, chances.Epic, chances.Legendary };
                int[] counts = new int[5];
                // A fixed seed makes the 40000 rolls repeatable. Each rarity's share in percent
                // must lie within 0.5 of its chance; at factor 1, for example, Legendary's 0.5
                // must come out between 0 and 1.
                Random.InitState(42);
                const int rolls = 40000;
                // The cast to int indexes counts, so the rarity enum must run 0 to 4 from Common
                // to Legendary, in the order of expected.
                for (int i = 0; i < rolls; i++) counts[(int)RarityMath.RollCraftedRarity(factor)]++;
                for (int r = 0; r < 5; r++) Assert.InRange(counts[r] * 100f / rolls, expected[r] - 0.5f, expected[r] + 0.5f);
            }
        }

        /// <summary>
        /// Each row gives a factor and its five chances, which sum to 100 (for 0.8: 32.2 + 49.28 +
        /// 18.52). Uncommon is already non-zero at 0.4, Rare at 0.7 and Epic at 0.9, while
        /// Legendary appears only at 1. Factor 1.5 gives the same chances as 1.
        /// </summary>
        [Theory]
        [InlineData(0f, 100f, 0f, 0f, 0f, 0f)]
        [InlineData(0.4f, 80.64f, 19.36f, 0f, 0f, 0f)]
        [InlineData(0.7f, 44.38f, 43.12f, 12.5f, 0f, 0f)]
        [InlineData(0.8f, 32.2f, 49.28f, 18.52f, 0f, 0f)]
        [InlineData(0.9f, 20.89f, 53.46f, 23.15f, 2.5f, 0f)]
        [InlineData(1f, 14.5f, 55f, 25f, 5f, 0.5f)]
        [InlineData(1.5f, 14.5f, 55f, 25f, 5f, 0.5f)]
        public void CraftChancesAtTheirThresholds(float factor, float common, float uncommon, float rare, float epic, float legendary)
        {
            RarityCraftChances c = RarityProgression.GetCraftChances(factor);
            // Compared with a tolerance of 0.01, since the chances are floats.
            Assert.Equal(new[] { common, uncommon, rare, epic, legendary }, new[] { c.Common, c.Uncommon, c.Rare, c.Epic, c.Legendary }, (a, b) => System.Math.Abs(a - b) < 0.01f);
        }

        [Fact]
        public void EligibilityFollowsTheItemType()
        {
            // The ten types that may carry a rarity; every other ItemType value must be refused.
            ItemDrop.ItemData.ItemType[] eligible =
            {
                ItemDrop.ItemData.ItemType.OneHandedWeapon, ItemDrop.ItemData.ItemType.Bow, ItemDrop.ItemData.ItemType.Shield,
                ItemDrop.ItemData.ItemType.Helmet, ItemDrop.ItemData.ItemType.Chest, ItemDrop.ItemData.ItemType.Legs,
                ItemDrop.ItemData.ItemType.Hands, ItemDrop.ItemData.ItemType.TwoHandedWeapon, ItemDrop.ItemData.ItemType.Shoulder,
                ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft
            };
            foreach (ItemDrop.ItemData.ItemType type in System.Enum.GetValues(typeof(ItemDrop.ItemData.ItemType)))
            {
                // A fresh item for each type, so the consumeItem flag set below does not carry
                // over to the next type.
                ItemDrop.ItemData item = new ItemDrop.ItemData();
                item.m_shared.m_itemType = type;
                Assert.Equal(eligible.Contains(type), ItemFilters.IsRarityEligible(item));
                // A consumed attack makes even an eligible type ineligible.
                item.m_shared.m_attack.m_consumeItem = true;
                Assert.False(ItemFilters.IsRarityEligible(item));
            }
            // A null item is refused rather than throwing.
            Assert.False(ItemFilters.IsRarityEligible(null));
        }
    }
}
