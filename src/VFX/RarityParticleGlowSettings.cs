/*
 * Plain data with public fields and no logic: every field stays zero until set, and nothing here
 * checks that each Min is at most its Max or that values lie in any range.
 */
namespace QuanoTia.VFX
{
    /// <summary>
    /// Particle settings for one kind of glow, applied by RarityVFXFactory.ConfigureGlow.
    /// </summary>
    public sealed class RarityParticleGlowSettings
    {
        public float Duration;
        public float LifetimeMin;
        public float LifetimeMax;
        public float SpeedMin;
        public float SpeedMax;
        public float SizeMin;
        public float SizeMax;
        public int MaxParticles;
        public float BaseEmission;
        public float ShapeRadius;
        public float ShapeRadiusThickness;
        public float AlphaPeak;
        public float AlphaPeakTime;
        public float SortingFudge;
    }
}
