/*
 * Covers what legendary rarity changes: the stamina, movement, block and eitr-regen modifiers read
 * from the player, and renaming at the forge. At the forge, UseItem opens a text prompt only for
 * the creator of a legendary item who is in range. Every item comes from a helper that gives it,
 * marks it legendary and makes the world's player its creator. A frame is run after equipping and
 * before any modifier is read.
 */
using System.Linq;
using HarmonyLib;
using QuanoTia;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>J7 and J9: legendary equipment modifiers and the legendary rename at a crafting station.</summary>
    public class LegendaryTests : WorldTest
    {
        private ItemDrop.ItemData Legendary(string prefab)
        {
            ItemDrop.ItemData item = World.Give(prefab);
            item.SetRarity(ItemRarity.Legendary);
            item.SetCreator(World.Player);
            return item;
        }

        [Fact]
        public void EquippedLegendaryHelmetAndChestLowerDodgeAndAttackStamina()
        {
            Player player = World.Player;
            World.Frames(1);
            // This is read before anything is equipped, so the later values come from the two
            // items alone.
            Assert.Equal(0f, player.GetEquipmentDodgeStaminaModifier());

            player.EquipItem(Legendary("HelmetBronze"));
            player.EquipItem(Legendary("ArmorBronzeChest"));
            World.Frames(1);
            Assert.Equal(-0.02f, player.GetEquipmentDodgeStaminaModifier(), 4);
            Assert.Equal(-0.02f, player.GetEquipmentAttackStaminaModifier(), 4);
            // The chest's -0.02 movement penalty is lifted by 0.01.
            Assert.Equal(-0.01f, player.GetEquipmentMovementModifier(), 4);
            // Run stamina stays at zero with both legendary pieces on.
            Assert.Equal(0f, player.GetEquipmentRunStaminaModifier());
        }

        [Theory]
        [InlineData("ShieldWood", 0f, -0.05f, 0f)]
        [InlineData("ShieldIronTower", 0f, 0f, 0f)]
        [InlineData("StaffFireball", 0f, 0f, 0.06f)]
        [InlineData("SwordIron", 0f, -0.02f, 0f)]
        [InlineData("SwordIron", 3f, -0.02f, 0.03f)]
        public void TowerShieldsGetNoBlockBonusAndEitrAttacksAddRegen(string prefab, float secondaryEitr, float block, float eitr)
        {
            ItemDrop.ItemData item = Legendary(prefab);
            // This is set before equipping. The two sword rows differ only here: the sword gains
            // 0.03 regen once its secondary attack costs eitr.
            item.m_shared.m_secondaryAttack.m_attackEitr = secondaryEitr;
            World.Player.EquipItem(item);
            World.Frames(1);
            Assert.Equal(block, World.Player.GetEquipmentBlockStaminaModifier(), 4);
            Assert.Equal(eitr, World.Player.GetEquipmentEitrRegenModifier(), 4);
        }

        [Fact]
        public void CreatorRenamesLegendaryAtStationOthersAreRefused()
        {
            CraftingStation forge = World.Forge;
            Assert.Contains("Rename item : Legendary", forge.GetHoverText());

            World.Gui.Show(null);
            // Keeps a recipe row from the open crafting panel. After the rename it must compare
            // false, which is Unity's test for a destroyed object.
            GameObject row = Traverse.Create(World.Gui).Field("m_availableRecipes").GetValue<System.Collections.IList>()
                .Cast<InventoryGui.RecipeDataPair>().First().InterfaceElement;
            ItemDrop.ItemData mine = Legendary("SwordIron");
            Assert.True(forge.UseItem(World.Player, mine));
            Assert.True(World.TextInput.IsVisible());
            Assert.Equal(Plugin.LegendaryNameLimit, World.TextInput.m_charLimit);
            // The surrounding spaces are trimmed before the name is stored.
            World.TextInput.TypeAndConfirm("  Oathkeeper  ");
            Assert.Equal("Oathkeeper", mine.GetCustomName());
            Assert.False(row, "the crafting panel was redrawn");
            Assert.True(forge.UseItem(World.Player, mine));
            // Confirming an empty name removes the stored key instead of storing an empty name.
            World.TextInput.TypeAndConfirm("");
            Assert.False(mine.m_customData.ContainsKey(RarityData.KeyCustomName));

            ItemDrop.ItemData theirs = Legendary("HelmetBronze");
            // A creator id that differs from the player's marks the item as someone else's.
            theirs.m_customData[RarityData.KeyCreatorId] = "2002";
            Assert.True(forge.UseItem(World.Player, theirs));
            Assert.Equal("Only the creator can rename this legendary item", World.MessageHud.m_shown.Last());
            Assert.False(World.TextInput.IsVisible());

            // A non-legendary piece of equipment is still taken by UseItem and answered with a
            // refusal. Plain wood is not taken at all.
            Assert.True(forge.UseItem(World.Player, World.Give("ShieldWood")));
            Assert.Equal("Only legendary items can be renamed", World.MessageHud.m_shown.Last());
            Assert.False(forge.UseItem(World.Player, World.Give("Wood")));

            // Ten units away, the forge refuses the rename and drops the prompt from its hover
            // text.
            World.Player.transform.position = new Vector3(0f, 0f, 10f);
            Assert.False(forge.UseItem(World.Player, mine));
            Assert.DoesNotContain("Rename item", forge.GetHoverText());
        }
    }
}
