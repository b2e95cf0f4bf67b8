namespace QuanoTia.UI
{
    /// <summary>
    /// Names shown for a particular item in the recipe lists.
    /// </summary>
    public static class RarityTooltipUI
    {
        /// <summary>
        /// The item's display name, its custom name first, coloured by its rarity. Common stays
        /// uncoloured.
        /// </summary>
        public static string GetUpgradeListName(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null) return string.Empty;
            return RarityData.GetColoredDisplayName(item);
        }
    }
}
