using QuanoTia;
using Xunit;

namespace Tests
{
    /// <summary>J6: rarity scales the stats the game's stat methods and tooltip give.</summary>
    public class RarityStatTests : WorldTest
    {
        [Fact]
        public void RarityScalesStatsAndLegendaryBonusesApply()
        {
            // Chest: armor 10 + 2 per level. Rare (x1.15) at quality 3: 11.5 + 2 x 1.15 x 2 = 16.1.
            ItemDrop.ItemData chest = World.Give("ArmorBronzeChest", 1, 3);
            Assert.Equal(14f, chest.GetArmor(3, 0f));
            chest.SetRarity(ItemRarity.Rare);
            Assert.Equal(16.1f, chest.GetArmor(3, 0f), 4);
            // Durability 1000 + 200 per level, x1.15: 1150 + 460.
            Assert.Equal(1610f, chest.GetMaxDurability(3), 3);
            Assert.Contains("$item_armor: <color=orange>16.1</color>", ItemDrop.ItemData.GetTooltip(chest, 3, false, 0f));

            // Sword at quality 2, Epic: slash (55 + 6) x 1.15, block (10 + 5) x 1.15.
            ItemDrop.ItemData sword = World.Give("SwordIron", 1, 2);
            sword.SetRarity(ItemRarity.Epic);
            Assert.Equal(70.15f, sword.GetDamage(2, 0f).m_slash, 3);
            Assert.Equal(17.25f, sword.GetBaseBlockPower(2), 3);

            // Round shield, Uncommon at quality 2: deflection (30 + 5) x 1.06.
            ItemDrop.ItemData shield = World.Give("ShieldWood", 1, 2);
            shield.SetRarity(ItemRarity.Uncommon);
            Assert.Equal(37.1f, shield.GetDeflectionForce(2), 3);

            // Legendary cape: 1 x 1.25 + 1; legendary two-handed club: 200 x 1.35 x 1.10.
            ItemDrop.ItemData cape = World.Give("CapeDeerHide");
            cape.SetRarity(ItemRarity.Legendary);
            Assert.Equal(2.25f, cape.GetArmor(1, 0f), 4);
            ItemDrop.ItemData sledge = World.Give("SledgeIron");
            sledge.SetRarity(ItemRarity.Legendary);
            Assert.Equal(297f, sledge.GetMaxDurability(1), 3);

            // Ineligible items keep the game's values.
            ItemDrop.ItemData bomb = World.Give("BombOoze");
            bomb.SetRarity(ItemRarity.Legendary);
            Assert.Equal(100f, bomb.GetMaxDurability(1));
        }
    }
}
