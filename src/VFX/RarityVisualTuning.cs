using UnityEngine;

namespace QuanoTia.VFX
{
    /// <summary>
    /// One tier's alphas, distances and emission rates for the UI, world and equipped visuals.
    /// </summary>
    public sealed class RarityVisualTuning
    {
        public float UIGradientAlpha;
        public float UIOutlineAlpha;
        public Vector2 UIOutlineDistance;

        public float WorldBeamAlpha;
        public float WorldBeamEndAlphaMultiplier;
        public float WorldGlowAlpha;
        public float WorldGlowEmission;

        public float EquippedGlowAlpha;
        public float EquippedGlowEmission;
    }
}
