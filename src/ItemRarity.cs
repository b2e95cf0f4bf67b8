namespace QuanoTia
{
    /// <summary>
    /// Rarity tiers in ascending order. The values are consecutive from 0, which the code relies on
    /// when it casts, counts and steps through the tiers.
    /// </summary>
    public enum ItemRarity
    {
        Common = 0,
        Uncommon = 1,
        Rare = 2,
        Epic = 3,
        Legendary = 4
    }
}
