/*
 * Decides which Valheim items can carry a rarity and which stat profile governs their scaling.
 * IsRarityEligible accepts ten weapon, shield and armor item types unless the primary attack
 * consumes the item. GetProfile sorts the same ten types into Armor, Shield or Weapon and puts
 * everything else under Utility. A type added to IsRarityEligible but not to GetProfile would be
 * eligible yet scaled as Utility.
 */
namespace QuanoTia
{
    public static class ItemFilters
    {
        public static bool IsRarityEligible(ItemDrop.ItemData item)
        {
            // A null item or null shared data counts as ineligible instead of throwing.
            if (item == null || item.m_shared == null)
                return false;

            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.Shield:
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Hands:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.Shoulder:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    // Returns false when the primary attack consumes the item, so such an item of
                    // these types never gets a rarity.
                    return !item.m_shared.m_attack.m_consumeItem;

                default:
                    return false;
            }
        }

        public static RarityStatProfile GetProfile(ItemDrop.ItemData item)
        {
            // A null item or null shared data maps to Utility instead of throwing.
            if (item == null || item.m_shared == null)
                return RarityStatProfile.Utility;

            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Hands:
                case ItemDrop.ItemData.ItemType.Shoulder:
                    return RarityStatProfile.Armor;
                case ItemDrop.ItemData.ItemType.Shield:
                    return RarityStatProfile.Shield;
                // GetProfile does not check m_consumeItem, so a consumable weapon still maps to
                // Weapon here even though IsRarityEligible rejects it.
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    return RarityStatProfile.Weapon;
                default:
                    return RarityStatProfile.Utility;
            }
        }
    }
}
