/*
 * Attaches a rarity-coloured beam and particle glow to eligible dropped items. Every frame
 * LateUpdate moves the effect. Every WorldRefreshInterval seconds it rechecks the config toggle,
 * item data and eligibility, then builds the effect lazily or tears it down through Hide. Bounds
 * are resampled on the same interval, and between samples TrackMovingBeam shifts the world-space
 * beam by the item's movement. Harmony postfixes add the component when an ItemDrop awakes and
 * warm the factory materials when ObjectDB awakes or copies another database, skipping all of this
 * when ZNet reports a dedicated server.
 */
using System.Collections.Generic;
using QuanoTia.Core;
using HarmonyLib;
using Unity.Profiling;
using UnityEngine;

namespace QuanoTia.VFX;

/// <summary>
/// Every created object sits under _root, so destroying the root removes the whole effect.
/// </summary>
[RequireComponent(typeof(ItemDrop))]
public class RarityWorldVFX : MonoBehaviour
{
    private ItemDrop _itemDrop;
    private GameObject _root;
    private LineRenderer _beam;
    private ParticleSystem _glow;
    private ParticleSystemRenderer _glowRenderer;

    /// <summary>
    /// Next Time.time values for the state check and for the bounds sample.
    /// </summary>
    private float _nextSlowRefresh;
    private float _nextBoundsRefresh;
    /// <summary>
    /// The rarity last coloured. Hide resets it to the sentinel so that a rebuilt effect always
    /// gets its colours.
    /// </summary>
    private ItemRarity _lastRarity = RarityVisualSettings.InvalidRarity;
    private readonly List<Renderer> _boundsRenderers = new List<Renderer>();
    /// <summary>
    /// Snapshot from the last bounds sample, which TrackMovingBeam offsets.
    /// </summary>
    private Vector3 _beamBaseAtBounds;
    private Vector3 _itemPositionAtBounds;
    private float _beamHeightAtBounds;

    private void Awake()
    {
        _itemDrop = GetComponent<ItemDrop>();
    }

    /// <summary>
    /// Disabling or destroying the component tears the effect down; a re-enabled component rebuilds
    /// it at its next state refresh.
    /// </summary>
    private void OnDisable()
    {
        Hide();
    }

    private void OnDestroy()
    {
        Hide();
    }

    /// <summary>
    /// Transform work runs first on each frame; the state check, which may create or hide the
    /// effect, runs at most every 0.2 s.
    /// </summary>
    private void LateUpdate()
    {
        RefreshFastTransform();

        if (Time.time < _nextSlowRefresh) return;
        _nextSlowRefresh = Time.time + RarityVisualSettings.WorldRefreshInterval;

        RefreshState();
    }

    /// <summary>
    /// Each failed check destroys the effect rather than disabling it, so meeting the condition
    /// again rebuilds it from scratch. _lastRarity is written last because ApplyColorsAndIntensity
    /// needs the old value to detect a change.
    /// </summary>
    private void RefreshState()
    {
        if (Plugin.EnableLootBeams == null || !Plugin.EnableLootBeams.Value)
        {
            Hide();
            return;
        }

        if (_itemDrop == null || _itemDrop.m_itemData == null)
        {
            Hide();
            return;
        }

        ItemDrop.ItemData item = _itemDrop.m_itemData;
        if (!ItemFilters.IsRarityEligible(item))
        {
            Hide();
            return;
        }

        ItemRarity rarity = RarityData.GetRarity(item);

        if (_root == null)
            CreateVFX();

        if (_root == null) return;

        ApplyColorsAndIntensity(rarity);
        // Right after creation _nextBoundsRefresh is still 0, either by default or reset in Hide,
        // so this call samples bounds at once instead of waiting up to 0.2 s.
        RefreshFastTransform();

        if (!_root.activeSelf)
            _root.SetActive(true);

        _lastRarity = rarity;
    }

    /// <summary>
    /// Between samples this call only slides the beam. When no bounds are found, ApplyTransform
    /// uses the default centre, height and radius.
    /// </summary>
    private void RefreshFastTransform()
    {
        using ProfilerMarker.AutoScope profilerScope = RarityProfiler.WorldBounds.Auto();
        if (_root == null || _itemDrop == null || _itemDrop.m_itemData == null) return;

        if (Time.time < _nextBoundsRefresh)
        {
            TrackMovingBeam();
            return;
        }

        _nextBoundsRefresh = Time.time + RarityVisualSettings.WorldRefreshInterval;

        bool hasBounds = RarityVFXBounds.TryGetVisualBounds(
            transform,
            _root.transform,
            Vector3.one * 0.35f,
            out Bounds bounds,
            _boundsRenderers);

        ApplyTransform(bounds, hasBounds);
    }

    /// <summary>
    /// The beam uses world space, so it does not follow its parent. For example, an item that has
    /// fallen 0.5 since the last sample moves both beam ends down 0.5, while the height stays
    /// fixed.
    /// </summary>
    private void TrackMovingBeam()
    {
        if (_beam == null) return;

        Vector3 worldDelta = transform.position - _itemPositionAtBounds;
        Vector3 baseWorld = _beamBaseAtBounds + worldDelta;

        _beam.SetPosition(0, baseWorld);
        _beam.SetPosition(1, baseWorld + Vector3.up * _beamHeightAtBounds);
    }

    private void CreateVFX()
    {
        _root = new GameObject(RarityVisualSettings.WorldRootName);
        _root.transform.SetParent(transform, false);
        _root.transform.localPosition = Vector3.zero;
        _root.transform.localRotation = Quaternion.identity;
        _root.transform.localScale = Vector3.one;

        CreateBeam();
        CreateGlow();
    }

    /// <summary>
    /// The beam gets its own copy of the factory's beam material, so tinting it leaves the cached
    /// template untouched.
    /// </summary>
    private void CreateBeam()
    {
        GameObject beamObject = new GameObject("Beam");
        beamObject.transform.SetParent(_root.transform, false);

        _beam = beamObject.AddComponent<LineRenderer>();
        _beam.useWorldSpace = true;
        _beam.loop = false;
        _beam.positionCount = 2;
        _beam.alignment = LineAlignment.View;
        _beam.textureMode = LineTextureMode.Stretch;
        _beam.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        _beam.receiveShadows = false;
        _beam.sharedMaterial = new Material(RarityVFXFactory.BeamMaterial);
        RarityOwnedMaterial.Track(_beam, _beam.sharedMaterial);
        _beam.widthMultiplier = 0.14f;
    }

    private void CreateGlow()
    {
        _glow = RarityVFXFactory.CreateGlow(
            _root.transform,
            "AmbientGlow",
            RarityVisualSettings.WorldGlow,
            out _glowRenderer);
    }

    /// <summary>
    /// Worked example: bounds extents (0.25, 0.1, 0.40) give radius 0.60 and beam width 0.168, and
    /// a bounds height of 0.2 gives beam height 4.2. The root is placed in local space, while the
    /// beam ends and the glow position are set in world space.
    /// </summary>
    private void ApplyTransform(Bounds bounds, bool hasBounds)
    {
        if (_root == null) return;

        Vector3 beamCenterWorld = transform.position + Vector3.up * RarityVisualSettings.WorldDefaultCenterYOffset;
        Vector3 beamCenterLocal = Vector3.up * RarityVisualSettings.WorldDefaultCenterYOffset;
        float beamHeight = RarityVisualSettings.WorldDefaultBeamHeight;
        float radius = RarityVisualSettings.WorldDefaultRadius;

        if (hasBounds)
        {
            beamCenterWorld = bounds.center + Vector3.up * RarityVisualSettings.WorldBoundsCenterYOffset;
            beamCenterLocal = transform.InverseTransformPoint(beamCenterWorld);

            Vector3 extents = bounds.extents;
            radius = Mathf.Clamp(
                Mathf.Max(extents.x, extents.z) + RarityVisualSettings.WorldRadiusExtra,
                RarityVisualSettings.WorldMinRadius,
                RarityVisualSettings.WorldMaxRadius);

            beamHeight = Mathf.Clamp(
                bounds.size.y + RarityVisualSettings.WorldBeamHeightExtra,
                RarityVisualSettings.WorldMinBeamHeight,
                RarityVisualSettings.WorldMaxBeamHeight);
        }

        _root.transform.localPosition = beamCenterLocal;
        _root.transform.localRotation = Quaternion.identity;

        if (_beam != null)
        {
            Vector3 baseWorld = beamCenterWorld + Vector3.up * RarityVisualSettings.WorldBeamBaseYOffset;
            _beamBaseAtBounds = baseWorld;
            _itemPositionAtBounds = transform.position;
            _beamHeightAtBounds = beamHeight;
            _beam.SetPosition(0, baseWorld);
            _beam.SetPosition(1, baseWorld + Vector3.up * beamHeight);
            _beam.widthMultiplier = Mathf.Clamp(
                radius * RarityVisualSettings.WorldBeamWidthRadiusMultiplier,
                RarityVisualSettings.WorldBeamMinWidth,
                RarityVisualSettings.WorldBeamMaxWidth);
        }

        if (_glow != null)
        {
            ParticleSystem.ShapeModule shape = _glow.shape;
            shape.radius = radius;
            _glow.transform.position = beamCenterWorld;
        }
    }

    /// <summary>
    /// Colours are reapplied only when the rarity has changed or a part is missing, so an override
    /// set later shows on an existing effect only after a rebuild or a rarity change. Intensity is
    /// applied on every refresh.
    /// </summary>
    private void ApplyColorsAndIntensity(ItemRarity rarity)
    {
        RarityVisualTuning tuning = RarityVisualSettings.GetTuning(rarity);

        if (_lastRarity != rarity || _beam == null || _glow == null)
        {
            ApplyBeamColor(rarity, tuning);
            ApplyGlowColor(rarity, tuning);
        }

        ApplyGlowIntensity(tuning);
    }

    private void ApplyBeamColor(ItemRarity rarity, RarityVisualTuning tuning)
    {
        if (_beam == null) return;

        Color startColor = RarityVisualSettings.GetVisualColor(
            rarity,
            RarityVisualLayer.WorldBeam,
            tuning.WorldBeamAlpha);

        _beam.startColor = startColor;

        Color endColor = startColor;
        // The beam fades along its length. For Rare, the start alpha is 0.33 and the end alpha is
        // 0.33 × 0.05 = 0.0165.
        endColor.a *= tuning.WorldBeamEndAlphaMultiplier;
        _beam.endColor = endColor;

        if (_beam.sharedMaterial != null)
            RarityVFXFactory.TrySetColor(_beam.sharedMaterial, startColor);
    }

    private void ApplyGlowColor(ItemRarity rarity, RarityVisualTuning tuning)
    {
        if (_glow == null) return;

        Color glowColor = RarityVisualSettings.GetVisualColor(
            rarity,
            RarityVisualLayer.WorldGlow,
            tuning.WorldGlowAlpha);

        ParticleSystem.MainModule main = _glow.main;
        main.startColor = glowColor;

        if (_glowRenderer != null && _glowRenderer.sharedMaterial != null)
            RarityVFXFactory.TrySetColor(_glowRenderer.sharedMaterial, glowColor);
    }

    private void ApplyGlowIntensity(RarityVisualTuning tuning)
    {
        if (_glow == null) return;

        // Zero emission, as for Common, deactivates the glow object so that it draws nothing.
        _glow.gameObject.SetActive(tuning.WorldGlowEmission > 0f);

        ParticleSystem.EmissionModule emission = _glow.emission;
        emission.rateOverTime = tuning.WorldGlowEmission;
    }

    /// <summary>
    /// Can run repeatedly; with no root it only resets fields. Resetting _nextBoundsRefresh makes
    /// the next rebuilt effect sample bounds at once.
    /// </summary>
    private void Hide()
    {
        _boundsRenderers.Clear();
        if (_root != null)
        {
            Destroy(_root);
            _root = null;
        }

        _beam = null;
        _glow = null;
        _glowRenderer = null;
        _lastRarity = RarityVisualSettings.InvalidRarity;
        _nextBoundsRefresh = 0f;
    }
}

/// <summary>
/// Adds the component once per ItemDrop. An item with no data yet still gets the component;
/// RefreshState hides the effect until the data is present and eligible.
/// </summary>
[HarmonyPatch(typeof(ItemDrop), "Awake")]
public static class AddRarityWorldVFXPatch
{
    private static void Postfix(ItemDrop __instance)
    {
        if (__instance == null) return;
        if (ZNet.instance != null && ZNet.instance.IsDedicated()) return;
        if (__instance.m_itemData != null && !ItemFilters.IsRarityEligible(__instance.m_itemData)) return;
        if (__instance.GetComponent<RarityWorldVFX>() != null) return;

        __instance.gameObject.AddComponent<RarityWorldVFX>();
    }
}

/// <summary>
/// Builds the factory's cached materials early, so the first drop skips the shader lookup; the
/// CopyOtherDB postfix below does the same.
/// </summary>
[HarmonyPatch(typeof(ObjectDB), "Awake")]
public static class ObjectDB_RarityVFX_Init_Patch
{
    private static void Postfix()
    {
        if (ZNet.instance != null && ZNet.instance.IsDedicated()) return;
        RarityVFXFactory.EnsureInitialized();
    }
}

[HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
public static class ObjectDB_CopyOtherDB_RarityVFX_Init_Patch
{
    private static void Postfix()
    {
        if (ZNet.instance != null && ZNet.instance.IsDedicated()) return;
        RarityVFXFactory.EnsureInitialized();
    }
}
