/*
 * Builds the materials and particle systems behind the rarity effects. A beam material and a
 * fallback particle material are created on first read from the first shader FindBestVFXShader
 * locates, then kept in static fields. CreateGlow makes a child object with a ParticleSystem and
 * stops it. It then lets ConfigureGlow copy a RarityParticleGlowSettings into the system's modules
 * and give the renderer its own material copy, and plays it. TrySetColor tints whichever colour
 * properties a material's shader exposes.
 */
using UnityEngine;

namespace QuanoTia.VFX;

public static class RarityVFXFactory
{
    /// <summary>
    /// Reading both properties builds the cached materials now instead of when the first drop
    /// appears; the getter side effect is the point.
    /// </summary>
    public static void EnsureInitialized()
    {
        _ = BeamMaterial;
        _ = FallbackParticleMaterial;
    }

    /// <summary>
    /// Unity's null check treats a destroyed material as null, so the getter rebuilds it in that
    /// case.
    /// </summary>
    private static Material _beamMaterial;

    /// <summary>
    /// Serves as a template: RarityWorldVFX copies it for each beam, so tinting a beam leaves this
    /// instance white.
    /// </summary>
    public static Material BeamMaterial
    {
        get
        {
            if (_beamMaterial != null) return _beamMaterial;

            var shader = FindBestVFXShader();
            _beamMaterial = new Material(shader);
            _beamMaterial.name = "Brivovel_Rarity_Beam_Material";
            TrySetColor(_beamMaterial, Color.white);
            return _beamMaterial;
        }
    }

    /// <summary>
    /// Copies Plugin.rarityGlowMaterial when it is set, else the fallback. Each call returns a new
    /// instance, so each renderer can be tinted on its own.
    /// </summary>
    public static Material GetParticleMaterialInstance()
    {
        Material source = Plugin.rarityGlowMaterial != null
            ? Plugin.rarityGlowMaterial
            : FallbackParticleMaterial;

        Material instance = new Material(source);
        instance.name = "Brivovel_Rarity_Glow_Material_Instance";
        return instance;
    }

    private static Material _fallbackParticleMaterial;

    private static Material FallbackParticleMaterial
    {
        get
        {
            if (_fallbackParticleMaterial != null) return _fallbackParticleMaterial;

            var shader = FindBestVFXShader();
            _fallbackParticleMaterial = new Material(shader);
            _fallbackParticleMaterial.name = "Brivovel_Rarity_Glow_Fallback_Material";
            TrySetColor(_fallbackParticleMaterial, Color.white);
            return _fallbackParticleMaterial;
        }
    }

    /// <summary>
    /// Returns the first shader that Shader.Find resolves, trying the names in the fixed order
    /// below; Standard is the last resort.
    /// </summary>
    private static Shader FindBestVFXShader()
    {
        Shader shader = Shader.Find("Sprites/Default");
        if (shader != null) return shader;
        shader = Shader.Find("Unlit/Color");
        if (shader != null) return shader;
        shader = Shader.Find("Particles/Standard Unlit");
        if (shader != null) return shader;
        shader = Shader.Find("Legacy Shaders/Particles/Additive");
        if (shader != null) return shader;
        return Shader.Find("Standard");
    }

    public static ParticleSystem CreateGlow(Transform parent, string name, RarityParticleGlowSettings settings, out ParticleSystemRenderer renderer)
    {
        GameObject glowObject = new GameObject(name);
        glowObject.transform.SetParent(parent, false);
        glowObject.transform.localPosition = Vector3.zero;
        glowObject.transform.localRotation = Quaternion.identity;
        glowObject.transform.localScale = Vector3.one;

        ParticleSystem glow = glowObject.AddComponent<ParticleSystem>();
        renderer = glowObject.GetComponent<ParticleSystemRenderer>();

        // A new system plays at once, and its duration can only be set while it is stopped.
        glow.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        ConfigureGlow(glow, renderer, settings);
        glow.Play();
        return glow;
    }

    /// <summary>
    /// Overwrites each setting it touches, so it also works on an existing system. A null glow is
    /// ignored, and a null renderer skips only the material step. Each call with a renderer makes
    /// and tracks a new material instance.
    /// </summary>
    public static void ConfigureGlow(ParticleSystem glow, ParticleSystemRenderer renderer, RarityParticleGlowSettings settings)
    {
        if (glow == null) return;

        var main = glow.main;
        main.loop = true;
        main.playOnAwake = true;
        main.duration = settings.Duration;
        main.startLifetime = new ParticleSystem.MinMaxCurve(settings.LifetimeMin, settings.LifetimeMax);
        main.startSpeed = new ParticleSystem.MinMaxCurve(settings.SpeedMin, settings.SpeedMax);
        main.startSize = new ParticleSystem.MinMaxCurve(settings.SizeMin, settings.SizeMax);
        main.gravityModifier = 0f;
        // World space leaves emitted particles where they spawned when the item moves.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.maxParticles = settings.MaxParticles;

        var emission = glow.emission;
        emission.enabled = true;
        emission.rateOverTime = settings.BaseEmission;

        var shape = glow.shape;
        shape.enabled = true;
        shape.shapeType = ParticleSystemShapeType.Sphere;
        shape.radius = settings.ShapeRadius;
        shape.radiusThickness = settings.ShapeRadiusThickness;

        var colorOverLifetime = glow.colorOverLifetime;
        colorOverLifetime.enabled = true;
        // Colour over lifetime multiplies the start colour, so the white keys keep the tint and
        // only the alpha fades.
        colorOverLifetime.color = CreateWhiteFadeGradient(settings.AlphaPeak, settings.AlphaPeakTime);

        var velocityOverLifetime = glow.velocityOverLifetime;
        velocityOverLifetime.enabled = false;

        if (renderer != null)
        {
            Material instance = GetParticleMaterialInstance();
            RarityOwnedMaterial.Track(renderer, instance);
            renderer.sharedMaterial = instance;
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.sortingFudge = settings.SortingFudge;
        }
    }

    /// <summary>
    /// Alpha goes from 0 at birth to alphaPeak at alphaPeakTime and back to 0 at death. With
    /// WorldGlow, a 1.0 s particle peaks at 0.55 alpha at 0.35 s.
    /// </summary>
    public static Gradient CreateWhiteFadeGradient(float alphaPeak, float alphaPeakTime)
    {
        Gradient gradient = new Gradient();
        gradient.SetKeys(
            new[]
            {
                new GradientColorKey(Color.white, 0f),
                new GradientColorKey(Color.white, 1f)
            },
            new[]
            {
                new GradientAlphaKey(0f, 0f),
                new GradientAlphaKey(alphaPeak, alphaPeakTime),
                new GradientAlphaKey(0f, 1f)
            });
        return gradient;
    }

    /// <summary>
    /// Sets only those of the four common colour properties that the shader has, so it works with
    /// whichever fallback shader was picked. A null material is ignored.
    /// </summary>
    public static void TrySetColor(Material material, Color color)
    {
        if (material == null) return;

        if (material.HasProperty("_TintColor")) material.SetColor("_TintColor", color);
        if (material.HasProperty("_Color")) material.SetColor("_Color", color);
        if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", color);
        if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", color);
    }
}
