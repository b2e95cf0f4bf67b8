namespace QuanoTia
{
    /// <summary>
    /// Crafting chance per tier, each a percentage of 100.
    /// </summary>
    public sealed class RarityCraftChances
    {
        public float Common;
        public float Uncommon;
        public float Rare;
        public float Epic;
        public float Legendary;
    }
}
