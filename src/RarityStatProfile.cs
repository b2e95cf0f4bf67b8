namespace QuanoTia
{
    /// <summary>
    /// The stat group a rarity tier scales for an item.
    /// </summary>
    public enum RarityStatProfile
    {
        Armor,
        Shield,
        Weapon,
        Utility
    }
}
