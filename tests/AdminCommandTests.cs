/*
 * Drives the admin console commands through World.RunLine and reads each reply as the newest line
 * of the console chat buffer. One test spawns two swords and checks that each has its own item
 * data, quality, rarity, creator and a place near a point ahead of the player. It then equips one
 * sword, inspects it and changes its rarity by slot name, and checks tab completion. The other
 * test walks a table of typed lines, expecting for each one the printed reply and how many
 * ItemDrop objects appeared.
 */
using QuanoTia;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>J13: the admin console commands br_spawn, br_set_rarity and br_item_info.</summary>
    public class AdminCommandTests : WorldTest
    {
        /// <summary>
        /// Reads the newest chat-buffer entry after RunLine, so it assumes the command's reply is
        /// the last line printed; an empty buffer would throw on index -1.
        /// </summary>
        private string Run(string line)
        {
            World.RunLine(line);
            return World.Console.m_chatBuffer[World.Console.m_chatBuffer.Count - 1];
        }

        /// <summary>
        /// Finds every ItemDrop in the world, not only those the command made, so callers compare
        /// counts taken before and after.
        /// </summary>
        private static ItemDrop[] Spawned() => Object.FindObjectsOfType<ItemDrop>();

        [Fact]
        public void SpawnedItemWhenEquippedReportsItsRarity()
        {
            // The expected drop point is two units along the player's forward plus one up; each
            // drop may land up to 0.6 away from it.
            Vector3 ahead = World.Player.transform.position + World.Player.transform.forward * 2f + Vector3.up;
            Assert.Equal("Spawned 2x SwordIron | Rarity: Epic | Quality: 3", Run("br_spawn SwordIron Epic 3 2"));
            ItemDrop[] drops = Spawned();
            Assert.Equal(2, drops.Length);
            // Distinct ItemData objects show that an amount of 2 gives two separate drops rather
            // than two drops sharing one item.
            Assert.NotSame(drops[0].m_itemData, drops[1].m_itemData);
            foreach (ItemDrop drop in drops)
            {
                Assert.Equal(3, drop.m_itemData.m_quality);
                Assert.Equal(ItemRarity.Epic, drop.m_itemData.GetRarity());
                Assert.Equal("Builder", drop.m_itemData.GetCreatorName());
                Assert.True(Vector3.Distance(drop.transform.position, ahead) <= 0.6f);
            }

            ItemDrop.ItemData sword = drops[0].m_itemData;
            World.Player.GetInventory().AddItem(sword);
            World.Player.EquipItem(sword);
            // The alias weapon resolves to slot right, and an item with no custom name reports a
            // dash.
            Assert.Equal("Slot: right\nItem: $item_sword_iron\nShared name: $item_sword_iron\nQuality: 3\nRarity: Epic\nCreator: Builder\nCustom name: -\nEligible: True",
                Run("br_item_info weapon"));
            // The slot name MainHand and the lowercase legendary are both accepted; the reply
            // names the resolved slot and the properly cased rarity.
            Assert.Equal("Set right item rarity: $item_sword_iron -> Legendary", Run("br_set_rarity MainHand legendary"));
            Assert.Equal(ItemRarity.Legendary, sword.GetRarity());

            // Tab options for br_spawn mix prefab names with rarity names and leave out prefabs
            // that spawning refuses, such as Wood and BombOoze.
            var options = Terminal.commands["br_spawn"].GetTabOptions();
            Assert.Contains("SwordIron", options);
            Assert.Contains("Legendary", options);
            Assert.DoesNotContain("Wood", options);
            Assert.DoesNotContain("BombOoze", options);
            Assert.Contains("cape", Terminal.commands["br_item_info"].GetTabOptions());
        }

        [Fact]
        public void ArgumentsAreCheckedBeforeAnythingSpawns()
        {
            // Each row gives the typed line, the reply and the change in ItemDrop count. swordiron
            // 4 9 shows that the prefab is matched without case, rarity 4 means Legendary and
            // quality 9 comes out as 4. Quality 0 and amount -3 both come out as 1. Rarity 5 and
            // unknown names are refused, and cloak and belt resolve to shoulder and utility.
            foreach ((string line, string printed, int spawned) in new[]
            {
                ("br_spawn SwordIron", "Usage: br_spawn <prefab> <rarity> <quality=1> <amount=1>", 0),
                ("br_spawn Anvil Rare", "Missing prefab: Anvil", 0),
                ("br_spawn forge Rare", "Prefab is not an ItemDrop: forge", 0),
                ("br_spawn Wood Rare", "Wood is not eligible for Runeforging rarity.", 0),
                ("br_spawn BombOoze Rare", "BombOoze is not eligible for Runeforging rarity.", 0),
                ("br_spawn SwordIron Mythic", "Invalid rarity. Use: Common, Uncommon, Rare, Epic, Legendary.", 0),
                ("br_spawn SwordIron 5", "Invalid rarity. Use: Common, Uncommon, Rare, Epic, Legendary.", 0),
                ("br_spawn swordiron 4 9", "Spawned 1x SwordIron | Rarity: Legendary | Quality: 4", 1),
                ("br_spawn SwordIron rare 0 -3", "Spawned 1x SwordIron | Rarity: Rare | Quality: 1", 1),
                ("br_item_info cloak", "No equipped item found in slot: shoulder", 0),
                ("br_set_rarity belt Rare", "No equipped item found in slot: utility", 0)
            })
            {
                int before = Spawned().Length;
                // The line is compared along with the reply and count, so a failing row shows
                // which line it came from.
                Assert.Equal((line, printed, spawned), (line, Run(line), Spawned().Length - before));
            }
        }
    }
}
