/*
 * Holds the tuning values for the rarity visuals: refresh intervals, object names, UI and tooltip
 * gradient textures, world beam and glow sizing, per-slot equipped glow placement and particle
 * settings. GetTuning maps each rarity to per-layer alphas, emission rates and outline offsets.
 * GetVisualColor picks the colour for a rarity and layer, checking two static override
 * dictionaries before RarityConfig; the Set and Clear methods edit those dictionaries. The two
 * Calculate methods turn a vertical position into an eased gradient alpha.
 */
using System.Collections.Generic;
using QuanoTia.Core;
using UnityEngine;

namespace QuanoTia.VFX;

public static class RarityVisualSettings
{
    /// <summary>
    /// A cast of -999 that serves as the nothing-applied-yet value of RarityWorldVFX._lastRarity.
    /// It matches none of the cases in GetTuning, so it falls to the default case.
    /// </summary>
    public static readonly ItemRarity InvalidRarity = (ItemRarity)(-999);

    public static readonly Vector3 EquippedBowEulerAngles = new Vector3(0f, -20f, 0f);

    /// <summary>
    /// Seconds between refreshes. RarityWorldVFX uses WorldRefreshInterval both for its state check
    /// and for resampling bounds.
    /// </summary>
    public const float WorldRefreshInterval = 0.2f;
    public const float EquippedRefreshInterval = 0.15f;
    public const float PlayerEquippedPatchRefreshInterval = 0.2f;

    /// <summary>
    /// Names given to the root objects that hold the effects; RarityWorldVFX creates its root under
    /// WorldRootName.
    /// </summary>
    public const string WorldRootName = "Brivovel_RarityWorldVFX";
    public const string EquippedRootName = "Brivovel_AttachedRarityGlow";

    /// <summary>
    /// Pixel size and pixels per unit of the UI gradient texture. The alpha constants below feed
    /// CalculateUIGradientTextureAlpha.
    /// </summary>
    public const int UIGradientTextureWidth = 4;
    public const int UIGradientTextureHeight = 32;
    public const float UIGradientPixelsPerUnit = 64f;
    public const float UIGradientTextureAlphaTop = 0.95f;
    public const float UIGradientTextureAlphaBottom = 0.10f;
    public const float UIGradientTextureAlphaMultiplier = 1.0f;

    /// <summary>
    /// Traced: t = 0 gives eased 1 and alpha 0.95; t = 0.5 gives SmoothStep 0.5, eased 0.5 and
    /// alpha 0.525; t = 1 gives 0.10. Input outside 0..1 is clamped first, and the final clamp
    /// keeps the multiplier from pushing alpha past 1.
    /// </summary>
    public static float CalculateUIGradientTextureAlpha(float t)
    {
        t = Mathf.Clamp01(t);

        // t = 0 is the top end, t = 1 is the bottom end. Reverse it for curve control.
        float eased = 1f - Mathf.SmoothStep(0f, 1f, t);
        float alpha = Mathf.Lerp(UIGradientTextureAlphaBottom, UIGradientTextureAlphaTop, eased);
        alpha *= UIGradientTextureAlphaMultiplier;

        return Mathf.Clamp01(alpha);
    }

    /// <summary>
    /// Used by RarityWorldVFX.ApplyTransform. With bounds, the radius is clamp(max(extent x, extent
    /// z) + 0.20, 0.30, 0.90) and the beam height is clamp(bounds height + 4.0, 3.0, 6.5). Without
    /// bounds, the 0.18 centre offset, 3.5 height and 0.40 radius apply.
    /// </summary>
    public const float WorldDefaultCenterYOffset = 0.18f;
    public const float WorldBoundsCenterYOffset = 0.10f;
    public const float WorldBeamBaseYOffset = -0.10f;
    public const float WorldDefaultBeamHeight = 3.5f;
    public const float WorldMinBeamHeight = 3.0f;
    public const float WorldMaxBeamHeight = 6.5f;
    public const float WorldBeamHeightExtra = 4.0f;
    public const float WorldDefaultRadius = 0.40f;
    public const float WorldMinRadius = 0.30f;
    public const float WorldMaxRadius = 0.90f;
    public const float WorldRadiusExtra = 0.20f;
    /// <summary>
    /// Beam width is clamp(radius × 0.28, 0.10, 0.24). Radius 0.40 gives 0.112; radius 0.30 gives
    /// 0.084, raised to 0.10; radius 0.90 gives 0.252, cut to 0.24.
    /// </summary>
    public const float WorldBeamWidthRadiusMultiplier = 0.28f;
    public const float WorldBeamMinWidth = 0.10f;
    public const float WorldBeamMaxWidth = 0.24f;

    /// <summary>
    /// Particle settings for the world glow, passed to RarityVFXFactory.CreateGlow. BaseEmission is
    /// only the starting rate: RarityWorldVFX replaces it with the tuning's WorldGlowEmission on
    /// each refresh.
    /// </summary>
    public static readonly RarityParticleGlowSettings WorldGlow = new RarityParticleGlowSettings
    {
        LifetimeMin = 0.65f,
        LifetimeMax = 1.15f,
        SpeedMin = 0.001f,
        SpeedMax = 0.008f,
        SizeMin = 0.18f,
        SizeMax = 0.42f,
        MaxParticles = 90,
        BaseEmission = 32f,
        ShapeRadius = 0.28f,
        ShapeRadiusThickness = 0.65f,
        AlphaPeak = 0.55f,
        AlphaPeakTime = 0.35f,
        SortingFudge = 1f
    };

    /// <summary>
    /// Equipped glow radius limits, grouped by slot (helmet, chest, legs, cape, weapon, shield).
    /// Each slot has its own offsets, multiplier, extra and min/max bounds.
    /// </summary>
    public const float EquippedDefaultRadius = 0.40f;
    public const float EquippedMinRadius = 0.30f;
    public const float EquippedMaxRadius = 0.50f;
    public const float EquippedRadiusMultiplier = 0.40f;
    public const float EquippedRadiusExtra = 0.02f;

    public const float EquippedHelmetYOffset = 0f;
    public const float EquippedHelmetForwardOffset = 0.02f;
    public const float EquippedHelmetRadiusMultiplier = 0.75f;
    public const float EquippedHelmetRadiusExtra = 0.08f;
    public const float EquippedHelmetMinRadius = 0.10f;
    public const float EquippedHelmetMaxRadius = 0.30f;

    public const float EquippedChestYOffset = 0.08f;
    public const float EquippedChestRadiusMultiplier = 0.95f;
    public const float EquippedChestRadiusExtra = 0.16f;
    public const float EquippedChestMinRadius = 0.44f;
    public const float EquippedChestMaxRadius = 0.62f;

    public const float EquippedLegsYOffset = -0.25f;
    public const float EquippedLegsRadiusMultiplier = 0.80f;
    public const float EquippedLegsRadiusExtra = 0.10f;
    public const float EquippedLegsMaxRadius = 0.45f;
    public const float EquippedLegsMinRadius = 0.35f;

    public const float EquippedCapeYOffset = 0.10f;
    public const float EquippedCapeRadiusMultiplier = 0.90f;
    public const float EquippedCapeRadiusExtra = 0.18f;
    public const float EquippedCapeMinRadius = 0.20f;
    public const float EquippedCapeMaxRadius = 0.50f;

    public const float EquippedWeaponRadiusMultiplier = 0.22f;
    public const float EquippedWeaponRadiusExtra = 0f;
    public const float EquippedWeaponMinRadius = 0.04f;
    public const float EquippedWeaponMaxRadius = 0.08f;

    public const float EquippedShieldRadiusMultiplier = 0.90f;
    public const float EquippedShieldRadiusExtra = 0.10f;
    public const float EquippedShieldMinRadius = 0.20f;
    public const float EquippedShieldMaxRadius = 0.50f;

    public const float EquippedGlowRadiusThickness = 0.22f;

    /// <summary>
    /// Particle settings for equipped glows: shorter lifetimes, smaller sizes, a lower rate and a
    /// lower particle cap than WorldGlow, with a tighter 0.22 shape radius and thickness.
    /// </summary>
    public static readonly RarityParticleGlowSettings EquippedGlow = new RarityParticleGlowSettings
    {
        Duration = 1.0f,
        LifetimeMin = 0.40f,
        LifetimeMax = 0.80f,
        SpeedMin = 0.001f,
        SpeedMax = 0.008f,
        SizeMin = 0.15f,
        SizeMax = 0.25f,
        MaxParticles = 66,
        BaseEmission = 20f,
        ShapeRadius = 0.22f,
        ShapeRadiusThickness = 0.22f,
        AlphaPeak = 0.55f,
        AlphaPeakTime = 0.45f,
        SortingFudge = 1f
    };

    public const float TooltipBackgroundAlpha = 0.82f;
    public const float TooltipBorderAlpha = 0.85f;
    public const float TooltipBorderSize = 1.5f;

    /// <summary>
    /// The tooltip gradient texture is 4 by 64 pixels at 100 per unit. Its alpha runs from 0.65 at
    /// the top to 0.04 at the bottom through CalculateTooltipGradientTextureAlpha.
    /// </summary>
    public const int TooltipGradientTextureWidth = 4;
    public const int TooltipGradientTextureHeight = 64;
    public const float TooltipGradientPixelsPerUnit = 100f;
    public const float TooltipGradientTextureAlphaTop = 0.65f;
    public const float TooltipGradientTextureAlphaBottom = 0.04f;

    /// <summary>
    /// Per-kind placement for weapon, two-handed, bow, shield and cape glows: up/forward or back
    /// offsets, a size multiplier and a thickness.
    /// </summary>
    public const float EquippedWeaponYOffset = -0.05f;
    public const float EquippedWeaponForwardOffset = 0.15f;
    public const float EquippedWeaponBoxSizeMultiplier = 1.10f;
    public const float EquippedWeaponBoxThickness = 0.018f;

    public const float EquippedTwoHandedHeadHeavyYOffset = -0.05f;
    public const float EquippedTwoHandedHeadHeavyForwardOffset = 0.38f;
    public const float EquippedTwoHandedHeadHeavyBoxSizeMultiplier = 0.90f;
    public const float EquippedTwoHandedHeadHeavyBoxThickness = 0.030f;

    public const float EquippedBowYOffset = 0f;
    public const float EquippedBowForwardOffset = 0.12f;
    public const float EquippedBowBoxSizeMultiplier = 1.05f;
    public const float EquippedBowBoxThickness = 0.018f;

    public const float EquippedShieldYOffset = -0.01f;
    public const float EquippedShieldForwardOffset = 0.03f;
    public const float EquippedShieldBoxSizeMultiplier = 1.10f;
    public const float EquippedShieldBoxThickness = 0.50f;

    public const float EquippedCapeBoxSizeMultiplier = 0.72f;
    public const float EquippedCapeBoxThickness = 0.06f;
    public const float EquippedCapeBackOffset = -0.01f;

    public const float EquippedArmorSphereRadiusThickness = 0.18f;
    public const float EquippedBoxRadiusThickness = 1.0f;

    /// <summary>
    /// Builds a new tuning value on each call. Across rarities, the outline offset grows by 0.20
    /// per step from 0.45 to 1.25, and the beam end alpha multiplier grows by 0.01 from 0.03 to
    /// 0.07. Legendary also raises beam alpha to 0.44 and outline alpha to 0.78. Any other value,
    /// including InvalidRarity, gets zero alphas and zero emission.
    /// </summary>
    public static RarityVisualTuning GetTuning(ItemRarity rarity)
    {
        switch (rarity)
        {
            // Common keeps the beam but has zero glow emission, so RarityWorldVFX deactivates its
            // glow object.
            case ItemRarity.Common:
                return new RarityVisualTuning
                {
                    UIGradientAlpha = 0.010f,
                    UIOutlineAlpha = 0.08f,
                    UIOutlineDistance = new Vector2(0.45f, -0.45f),

                    WorldBeamAlpha = 0.33f,
                    WorldBeamEndAlphaMultiplier = 0.03f,
                    WorldGlowAlpha = 0f,
                    WorldGlowEmission = 0f,

                    EquippedGlowAlpha = 0f,
                    EquippedGlowEmission = 0f
                };

            case ItemRarity.Uncommon:
                return new RarityVisualTuning
                {
                    UIGradientAlpha = 0.135f,
                    UIOutlineAlpha = 0.62f,
                    UIOutlineDistance = new Vector2(0.65f, -0.65f),

                    WorldBeamAlpha = 0.33f,
                    WorldBeamEndAlphaMultiplier = 0.04f,
                    WorldGlowAlpha = 0.72f,
                    WorldGlowEmission = 20f,

                    EquippedGlowAlpha = 0.76f,
                    EquippedGlowEmission = 15f
                };

            case ItemRarity.Rare:
                return new RarityVisualTuning
                {
                    UIGradientAlpha = 0.135f,
                    UIOutlineAlpha = 0.62f,
                    UIOutlineDistance = new Vector2(0.85f, -0.85f),

                    WorldBeamAlpha = 0.33f,
                    WorldBeamEndAlphaMultiplier = 0.05f,
                    WorldGlowAlpha = 0.72f,
                    WorldGlowEmission = 20f,

                    EquippedGlowAlpha = 0.76f,
                    EquippedGlowEmission = 15f
                };

            case ItemRarity.Epic:
                return new RarityVisualTuning
                {
                    UIGradientAlpha = 0.135f,
                    UIOutlineAlpha = 0.62f,
                    UIOutlineDistance = new Vector2(1.05f, -1.05f),

                    WorldBeamAlpha = 0.33f,
                    WorldBeamEndAlphaMultiplier = 0.06f,
                    WorldGlowAlpha = 0.72f,
                    WorldGlowEmission = 20f,

                    EquippedGlowAlpha = 0.76f,
                    EquippedGlowEmission = 15f
                };

            case ItemRarity.Legendary:
                return new RarityVisualTuning
                {
                    UIGradientAlpha = 0.135f,
                    UIOutlineAlpha = 0.78f,
                    UIOutlineDistance = new Vector2(1.25f, -1.25f),

                    WorldBeamAlpha = 0.44f,
                    WorldBeamEndAlphaMultiplier = 0.07f,
                    WorldGlowAlpha = 0.72f,
                    WorldGlowEmission = 20f,

                    EquippedGlowAlpha = 0.76f,
                    EquippedGlowEmission = 15f
                };

            default:
                return new RarityVisualTuning
                {
                    UIGradientAlpha = 0f,
                    UIOutlineAlpha = 0f,
                    UIOutlineDistance = Vector2.zero,
                    WorldBeamAlpha = 0f,
                    WorldBeamEndAlphaMultiplier = 0.05f,
                    WorldGlowAlpha = 0f,
                    WorldGlowEmission = 0f,
                    EquippedGlowAlpha = 0f,
                    EquippedGlowEmission = 0f
                };
        }
    }

    /// <summary>
    /// Whichever colour wins, its alpha is replaced by the argument, so overrides supply only RGB.
    /// For example, a layer override of (1, 0, 0, 1) with alpha 0.33 returns (1, 0, 0, 0.33).
    /// </summary>
    public static Color GetVisualColor(ItemRarity rarity, RarityVisualLayer layer, float alpha)
    {
        // Per-rarity per-layer overrides take priority over
        // both the per-layer overrides and the original rarity colour.
        if (!RarityLayerColorOverrides.TryGetValue(GetRarityLayerKey(rarity, layer), out Color color))
        {
            if (!LayerColorOverrides.TryGetValue(layer, out color))
                color = RarityConfig.Get(rarity).Color;
        }
        color.a = alpha;
        return color;
    }

    // ---- Color overrides ----

    private static readonly Dictionary<RarityVisualLayer, Color> LayerColorOverrides
        = new Dictionary<RarityVisualLayer, Color>();

    /// <summary>
    /// Keyed by GetRarityLayerKey so that one long holds both the rarity and the layer. Both
    /// override tables are static, so every caller shares them.
    /// </summary>
    private static readonly Dictionary<long, Color> RarityLayerColorOverrides
        = new Dictionary<long, Color>();

    /// <summary>
    /// Adds or replaces the entry; it takes effect on the next GetVisualColor call.
    /// </summary>
    public static void SetLayerColorOverride(RarityVisualLayer layer, Color color)
    {
        LayerColorOverrides[layer] = color;
    }

    public static void SetRarityLayerColorOverride(ItemRarity rarity, RarityVisualLayer layer, Color color)
    {
        RarityLayerColorOverrides[GetRarityLayerKey(rarity, layer)] = color;
    }

    /// <summary>
    /// Removing an absent key leaves the table unchanged.
    /// </summary>
    public static void ClearLayerColorOverride(RarityVisualLayer layer)
    {
        if (LayerColorOverrides.ContainsKey(layer))
            LayerColorOverrides.Remove(layer);
    }

    public static void ClearRarityLayerColorOverride(ItemRarity rarity, RarityVisualLayer layer)
    {
        long key = GetRarityLayerKey(rarity, layer);
        if (RarityLayerColorOverrides.ContainsKey(key))
            RarityLayerColorOverrides.Remove(key);
    }

    /// <summary>
    /// Empties both tables, so every colour falls back to RarityConfig.
    /// </summary>
    public static void ClearAllColorOverrides()
    {
        LayerColorOverrides.Clear();
        RarityLayerColorOverrides.Clear();
    }

    /// <summary>
    /// The rarity goes in the upper 32 bits and the layer in the lower 32. The uint cast stops a
    /// negative layer from sign-extending over the rarity bits. For example, rarity 2 and layer 1
    /// give 0x0000000200000001.
    /// </summary>
    private static long GetRarityLayerKey(ItemRarity rarity, RarityVisualLayer layer)
    {
        return ((long)(int)rarity << 32) | (uint)(int)layer;
    }

    /// <summary>
    /// Uses the same eased curve as the UI version, without a multiplier: t = 0 gives 0.65, t = 0.5
    /// gives 0.345 and t = 1 gives 0.04.
    /// </summary>
    public static float CalculateTooltipGradientTextureAlpha(float t)
    {
        t = Mathf.Clamp01(t);
        float eased = 1f - Mathf.SmoothStep(0f, 1f, t);
        return Mathf.Clamp01(
            Mathf.Lerp(
                TooltipGradientTextureAlphaBottom,
                TooltipGradientTextureAlphaTop,
                eased));
    }
}
