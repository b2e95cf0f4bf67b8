/*
 * Checks the hover text of dropped items. Each case gives an item, sets its rarity if it is above
 * Common, drops it and compares the whole string. That string is the coloured name line followed
 * by the localized pick-up prompt.
 */
using QuanoTia;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>J8: a dropped item's hover text.</summary>
    public class ItemHoverTests : WorldTest
    {
        private ItemDrop Drop(string prefab, int amount, ItemRarity rarity)
        {
            ItemDrop.ItemData item = World.Give(prefab);
            // Common is never written here, so the Common case covers an item whose rarity was
            // left unset.
            if (rarity > ItemRarity.Common) item.SetRarity(rarity);
            return ItemDrop.DropItem(item, amount, Vector3.zero, Quaternion.identity);
        }

        [Fact]
        public void HoverTextShowsRarityColourLabelCustomNameAndStack()
        {
            Assert.NotNull(World.Player);
            Localization.instance.AddWord("item_sword_iron", "Iron sword");
            Localization.instance.AddWord("inventory_pickup", "Pick up");
            const string Pickup = "\n[<color=yellow><b>$KEY_Use</b></color>] Pick up";

            Assert.Equal("<color=#4090FF>Iron sword [Rare] x3</color>" + Pickup, Drop("SwordIron", 3, ItemRarity.Rare).GetHoverText());
            Assert.Equal("<color=#D9D8D2>Iron sword</color>" + Pickup, Drop("SwordIron", 1, ItemRarity.Common).GetHoverText());
            ItemDrop named = Drop("SwordIron", 1, ItemRarity.Legendary);
            named.m_itemData.SetCustomName("Oathkeeper");
            Assert.Equal("<color=#FFC640>Oathkeeper [Legendary]</color>" + Pickup, named.GetHoverText());
            // No word is registered for wood, so its token stays unlocalized. It also gets no
            // colour tag at Common, unlike the sword.
            Assert.Equal("$item_wood x3" + Pickup, Drop("Wood", 3, ItemRarity.Common).GetHoverText());
        }
    }
}
