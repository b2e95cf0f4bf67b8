namespace QuanoTia.VFX
{
    /// <summary>
    /// The visual layers whose colour can be overridden per layer or per rarity and layer.
    /// </summary>
    public enum RarityVisualLayer
    {
        WorldBeam,
        WorldGlow,
        EquippedGlow,
        TooltipBorder,
        UIGradient,
        UIOutline
    }
}
