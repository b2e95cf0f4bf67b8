/*
 * Manages a particle glow on one equipped item's visual object, held in a child root that is
 * created on demand and destroyed when hidden. SetItem forces a refresh when the item or its
 * rarity changes, and LateUpdate repeats an unforced refresh at a fixed interval. Each refresh
 * either hides the glow or builds it, measures the object's visual bounds without the glow itself,
 * and then places and shapes the emitter from a per-item-type profile. Hand-held types get a fixed
 * box, while armor types are sized from those bounds. Colour is written again only when forced or
 * when the rarity differs from _lastRarity.
 */
using UnityEngine;
using QuanoTia.Core;
using Unity.Profiling;

namespace QuanoTia.VFX
{
    public class RarityAttachedGlow : MonoBehaviour
    {
        /// <summary>
        /// Set only by SetItem; may be null, which makes ShouldShow fail.
        /// </summary>
        private ItemDrop.ItemData _item;

        /// <summary>
        /// Child object created by CreateGlow and destroyed by Hide; null whenever no glow is
        /// shown.
        /// </summary>
        private GameObject _root;
        private ParticleSystem _glow;
        private ParticleSystemRenderer _renderer;

        /// <summary>
        /// Starts at 0, so the first LateUpdate refreshes at once.
        /// </summary>
        private float _nextRefresh;
        /// <summary>
        /// Rarity whose colour was last applied; InvalidRarity means no colour is applied yet, and
        /// Hide resets it to that.
        /// </summary>
        private ItemRarity _lastRarity = RarityVisualSettings.InvalidRarity;
        /// <summary>
        /// Reused on every bounds query so refreshes do not allocate a new list; TryGetVisualBounds
        /// and Hide clear it.
        /// </summary>
        private readonly System.Collections.Generic.List<UnityEngine.Renderer> _boundsRenderers = new();

        /// <summary>
        /// Sphere is sized by radius, Box by the scaled bounds, and FlatBox by the bounds with the
        /// smallest axis cut to BoxThickness.
        /// </summary>
        private enum EquippedGlowShapeKind
        {
            Sphere,
            Box,
            FlatBox
        }

        /// <summary>
        /// Per-item-type placement; the radius fields are used only by Sphere, and
        /// BoxSizeMultiplier and BoxThickness only by the box shapes and the manual box.
        /// </summary>
        private struct EquippedGlowProfile
        {
            public EquippedGlowShapeKind ShapeKind;
            public Vector3 LocalOffset;
            public Vector3 LocalEulerAngles;
            public float RadiusMultiplier;
            public float RadiusExtra;
            public float MinRadius;
            public float MaxRadius;
            public float BoxSizeMultiplier;
            public float BoxThickness;
        }

        /// <summary>
        /// A refresh is forced when a different item reference arrives or the item's rarity no
        /// longer matches the last applied colour. The patch calls this on every scan, so an
        /// unchanged item is a no-op and only the periodic LateUpdate touches it.
        /// </summary>
        public void SetItem(ItemDrop.ItemData item)
        {
            var changed = _item != item || (item != null && RarityData.GetRarity(item) != _lastRarity);
            _item = item;
            if (changed) Refresh(true);
        }

        /// <summary>
        /// Destroys the glow while disabled; LateUpdate does not run then, and after re-enabling,
        /// the next interval tick rebuilds it.
        /// </summary>
        private void OnDisable() => Hide();

        private void OnDestroy() => Hide();

        private void LateUpdate()
        {
            if (Time.time < _nextRefresh) return;

            _nextRefresh = Time.time + RarityVisualSettings.EquippedRefreshInterval;
            Refresh(false);
        }

        /// <summary>
        /// force only affects whether colour is rewritten; placement and emission are redone on
        /// every call.
        /// </summary>
        private void Refresh(bool force)
        {
            using var scope = RarityProfiler.EquippedGlow.Auto();

            if (!ShouldShow())
            {
                Hide();
                return;
            }

            if (_root == null)
                CreateGlow();

            if (_root == null)
                return;

            // Passing _root excludes the glow's own renderers, so the glow cannot inflate the
            // bounds it is sized from. Without renderers, the bounds fall back to a 0.25 cube at
            // the object's position and hasBounds is false.
            var hasBounds = RarityVFXBounds.TryGetVisualBounds(transform, _root.transform, Vector3.one * 0.25f, out var bounds, _boundsRenderers);
            ApplyTransform(bounds, hasBounds);
            ApplyColorAndIntensity(RarityData.GetRarity(_item), force);

            // SetActive is called only when the root is inactive.
            if (!_root.activeSelf)
                _root.SetActive(true);
        }

        /// <summary>
        /// Mirrors the patch's add condition (eligible and above Common) and also requires the
        /// config switch and shared item data.
        /// </summary>
        private bool ShouldShow()
        {
            if (Plugin.EnableEquippedGlow == null || !Plugin.EnableEquippedGlow.Value)
                return false;

            if (_item == null || _item.m_shared == null)
                return false;

            if (!ItemFilters.IsRarityEligible(_item))
                return false;

            return RarityData.GetRarity(_item) > ItemRarity.Common;
        }

        /// <summary>
        /// The factory is initialized before use, and the root starts at an identity local
        /// transform so later offsets are relative to the item object.
        /// </summary>
        private void CreateGlow()
        {
            RarityVFXFactory.EnsureInitialized();

            _root = new GameObject(RarityVisualSettings.EquippedRootName);
            _root.transform.SetParent(transform, false);
            _root.transform.localPosition = Vector3.zero;
            _root.transform.localRotation = Quaternion.identity;
            _root.transform.localScale = Vector3.one;

            _glow = RarityVFXFactory.CreateGlow(_root.transform, "Glow", RarityVisualSettings.EquippedGlow, out _renderer);

            if (_glow != null)
            {
                var main = _glow.main;
                // In world simulation space, particles already emitted stay where they spawned
                // instead of moving with the item.
                main.simulationSpace = ParticleSystemSimulationSpace.World;
            }
        }

        /// <summary>
        /// Hand-held types use the fixed manual box and ignore bounds. Other types centre on the
        /// bounds centre plus the profile offset, and derive a radius or box from the bounds size.
        /// Without bounds, they use the bare offset, the default radius and a 0.4 cube.
        /// </summary>
        private void ApplyTransform(Bounds bounds, bool hasBounds)
        {
            if (_root == null)
                return;

            var profile = GetGlowProfile(_item);
            if (UseManualBoxProfile(_item))
            {
                ApplyManualBoxTransform(profile);
                return;
            }

            var localCenter = profile.LocalOffset;
            var radius = RarityVisualSettings.EquippedDefaultRadius;
            var boxSize = Vector3.one * 0.4f;

            if (hasBounds)
            {
                // Bounds are in world space; InverseTransformPoint turns the centre into this
                // object's local space, where _root is parented, before the local offset is added.
                localCenter = transform.InverseTransformPoint(bounds.center) + profile.LocalOffset;

                var extents = bounds.extents;
                var maxExtent = Mathf.Max(extents.x, Mathf.Max(extents.y, extents.z));
                // Example with the Legs profile: extents (0.3, 0.5, 0.2) give a max of 0.5, and
                // 0.5 × 0.55 + 0.02 = 0.295 falls inside [0.26, 0.35], so the radius is 0.295.
                radius = Mathf.Clamp(maxExtent * profile.RadiusMultiplier + profile.RadiusExtra, profile.MinRadius, profile.MaxRadius);
                boxSize = CalculateBoxSize(bounds.size, profile);
            }

            _root.transform.localPosition = localCenter;

            _root.transform.localRotation = Quaternion.Euler(profile.LocalEulerAngles);

            if (_glow == null)
                return;

            var shape = _glow.shape;

            // Shields have a FlatBox profile but take the manual path, so among the types given
            // profiles here only Shoulder reaches FlatBox.
            switch (profile.ShapeKind)
            {
                case EquippedGlowShapeKind.Box:
                    shape.shapeType = ParticleSystemShapeType.Box;
                    shape.scale = boxSize;
                    shape.radiusThickness = RarityVisualSettings.EquippedBoxRadiusThickness;
                    break;
                case EquippedGlowShapeKind.FlatBox:
                    shape.shapeType = ParticleSystemShapeType.Box;
                    shape.scale = FlattenSmallestAxis(boxSize, profile.BoxThickness);
                    shape.radiusThickness = RarityVisualSettings.EquippedBoxRadiusThickness;
                    break;
                default:
                    shape.shapeType = ParticleSystemShapeType.Sphere;
                    shape.radius = radius;
                    shape.radiusThickness = RarityVisualSettings.EquippedArmorSphereRadiusThickness;
                    break;
            }
        }

        /// <summary>
        /// Hand-held types whose glow uses a fixed box instead of renderer bounds.
        /// </summary>
        private static bool UseManualBoxProfile(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null)
                return false;

            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.Shield:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.Torch:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Places the emitter at the profile offset and rotation alone, so its size does not follow
        /// the item's mesh.
        /// </summary>
        private void ApplyManualBoxTransform(EquippedGlowProfile profile)
        {
            if (_root == null)
                return;

            _root.transform.localPosition = profile.LocalOffset;
            _root.transform.localRotation = Quaternion.Euler(profile.LocalEulerAngles);

            if (_glow == null)
                return;

            var shape = _glow.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = GetManualBoxSize(_item, profile);
            shape.radiusThickness = RarityVisualSettings.EquippedBoxRadiusThickness;
        }

        /// <summary>
        /// Thickness is kept at least 0.01, and the long axis is z, scaled by BoxSizeMultiplier.
        /// Shields are also wide on x. Example: a two-handed weapon with multiplier 1 and thickness
        /// 0.15 gives (0.15, 0.15, 1.45).
        /// </summary>
        private static Vector3 GetManualBoxSize(ItemDrop.ItemData item, EquippedGlowProfile profile)
        {
            var thickness = Mathf.Max(0.01f, profile.BoxThickness);
            if (item == null || item.m_shared == null)
                return new Vector3(thickness, thickness, 0.85f * profile.BoxSizeMultiplier);

            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Shield:
                    return new Vector3(0.72f * profile.BoxSizeMultiplier, thickness, 0.9f * profile.BoxSizeMultiplier);
                case ItemDrop.ItemData.ItemType.Bow:
                    return new Vector3(thickness, thickness, 1.25f * profile.BoxSizeMultiplier);
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    return new Vector3(thickness, thickness, 1.45f * profile.BoxSizeMultiplier);
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.Torch:
                    return new Vector3(thickness, thickness, 0.82f * profile.BoxSizeMultiplier);
                default:
                    return new Vector3(thickness, thickness, 0.85f * profile.BoxSizeMultiplier);
            }
        }

        /// <summary>
        /// Scales the bounds size and raises each axis to at least BoxThickness. Example: size
        /// (0.6, 0.05, 0.4) with multiplier 1 and thickness 0.15 gives (0.6, 0.15, 0.4).
        /// </summary>
        private static Vector3 CalculateBoxSize(Vector3 boundsSize, EquippedGlowProfile profile)
        {
            var size = boundsSize * profile.BoxSizeMultiplier;
            size.x = Mathf.Max(size.x, profile.BoxThickness);
            size.y = Mathf.Max(size.y, profile.BoxThickness);
            size.z = Mathf.Max(size.z, profile.BoxThickness);
            return size;
        }

        /// <summary>
        /// Ties go to x, then y. Example: (0.5, 0.8, 0.3) with thickness 0.05 sets z and gives
        /// (0.5, 0.8, 0.05). The closing Max calls raise any axis still below the thickness.
        /// </summary>
        private static Vector3 FlattenSmallestAxis(Vector3 size, float thickness)
        {
            if (size.x <= size.y && size.x <= size.z)
                size.x = thickness;
            else if (size.y <= size.x && size.y <= size.z)
                size.y = thickness;
            else
                size.z = thickness;

            size.x = Mathf.Max(size.x, thickness);
            size.y = Mathf.Max(size.y, thickness);
            size.z = Mathf.Max(size.z, thickness);
            return size;
        }

        /// <summary>
        /// Starts from the default sphere profile; a null item, missing shared data or an item type
        /// without a case keeps those defaults.
        /// </summary>
        private static EquippedGlowProfile GetGlowProfile(ItemDrop.ItemData item)
        {
            var profile = new EquippedGlowProfile
            {
                ShapeKind = EquippedGlowShapeKind.Sphere,
                LocalOffset = Vector3.zero,
                LocalEulerAngles = Vector3.zero,
                RadiusMultiplier = RarityVisualSettings.EquippedRadiusMultiplier,
                RadiusExtra = RarityVisualSettings.EquippedRadiusExtra,
                MinRadius = RarityVisualSettings.EquippedMinRadius,
                MaxRadius = RarityVisualSettings.EquippedMaxRadius,
                BoxSizeMultiplier = 1f,
                BoxThickness = 0.15f
            };

            if (item == null || item.m_shared == null)
                return profile;

            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Helmet:
                    profile.ShapeKind = EquippedGlowShapeKind.Sphere;
                    profile.LocalOffset = new Vector3(0f, RarityVisualSettings.EquippedHelmetYOffset, RarityVisualSettings.EquippedHelmetForwardOffset);
                    profile.RadiusMultiplier = RarityVisualSettings.EquippedHelmetRadiusMultiplier;
                    profile.RadiusExtra = RarityVisualSettings.EquippedHelmetRadiusExtra;
                    profile.MinRadius = RarityVisualSettings.EquippedHelmetMinRadius;
                    profile.MaxRadius = RarityVisualSettings.EquippedHelmetMaxRadius;
                    break;

                case ItemDrop.ItemData.ItemType.Chest:
                    profile.ShapeKind = EquippedGlowShapeKind.Sphere;
                    profile.LocalOffset = new Vector3(0f, RarityVisualSettings.EquippedChestYOffset, 0f);
                    profile.RadiusMultiplier = RarityVisualSettings.EquippedChestRadiusMultiplier;
                    profile.RadiusExtra = RarityVisualSettings.EquippedChestRadiusExtra;
                    profile.MinRadius = 0.34f;
                    profile.MaxRadius = RarityVisualSettings.EquippedChestMaxRadius;
                    break;

                case ItemDrop.ItemData.ItemType.Legs:
                    profile.ShapeKind = EquippedGlowShapeKind.Sphere;
                    profile.LocalOffset = new Vector3(0f, -0.32f, 0f);
                    profile.RadiusMultiplier = 0.55f;
                    profile.RadiusExtra = 0.02f;
                    profile.MinRadius = 0.26f;
                    profile.MaxRadius = 0.35f;
                    break;

                case ItemDrop.ItemData.ItemType.Shoulder:
                    profile.ShapeKind = EquippedGlowShapeKind.FlatBox;
                    profile.LocalOffset = new Vector3(0f, RarityVisualSettings.EquippedCapeYOffset, RarityVisualSettings.EquippedCapeBackOffset);
                    profile.BoxSizeMultiplier = RarityVisualSettings.EquippedCapeBoxSizeMultiplier;
                    profile.BoxThickness = RarityVisualSettings.EquippedCapeBoxThickness;
                    profile.RadiusMultiplier = RarityVisualSettings.EquippedCapeRadiusMultiplier;
                    profile.RadiusExtra = RarityVisualSettings.EquippedCapeRadiusExtra;
                    profile.MinRadius = RarityVisualSettings.EquippedCapeMinRadius;
                    profile.MaxRadius = RarityVisualSettings.EquippedCapeMaxRadius;
                    break;

                case ItemDrop.ItemData.ItemType.Shield:
                    profile.ShapeKind = EquippedGlowShapeKind.FlatBox;
                    profile.LocalOffset = new Vector3(0f, RarityVisualSettings.EquippedShieldYOffset, RarityVisualSettings.EquippedShieldForwardOffset);
                    profile.LocalEulerAngles = new Vector3(90f, 0f, 0f);
                    profile.BoxSizeMultiplier = RarityVisualSettings.EquippedShieldBoxSizeMultiplier;
                    profile.BoxThickness = RarityVisualSettings.EquippedShieldBoxThickness;
                    profile.RadiusMultiplier = RarityVisualSettings.EquippedShieldRadiusMultiplier;
                    profile.RadiusExtra = RarityVisualSettings.EquippedShieldRadiusExtra;
                    profile.MinRadius = RarityVisualSettings.EquippedShieldMinRadius;
                    profile.MaxRadius = RarityVisualSettings.EquippedShieldMaxRadius;
                    break;

                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.Torch:
                    profile.LocalEulerAngles = Vector3.zero;
                    profile.ShapeKind = EquippedGlowShapeKind.Box;
                    profile.LocalOffset = new Vector3(0f, RarityVisualSettings.EquippedWeaponYOffset, RarityVisualSettings.EquippedWeaponForwardOffset);
                    profile.BoxSizeMultiplier = RarityVisualSettings.EquippedWeaponBoxSizeMultiplier;
                    profile.BoxThickness = RarityVisualSettings.EquippedWeaponBoxThickness;
                    profile.RadiusMultiplier = RarityVisualSettings.EquippedWeaponRadiusMultiplier;
                    profile.RadiusExtra = RarityVisualSettings.EquippedWeaponRadiusExtra;
                    profile.MinRadius = RarityVisualSettings.EquippedWeaponMinRadius;
                    profile.MaxRadius = RarityVisualSettings.EquippedWeaponMaxRadius;
                    break;

                case ItemDrop.ItemData.ItemType.Bow:
                    profile.ShapeKind = EquippedGlowShapeKind.Box;
                    profile.LocalOffset = new Vector3(0f, RarityVisualSettings.EquippedBowYOffset, RarityVisualSettings.EquippedBowForwardOffset);
                    profile.LocalEulerAngles = RarityVisualSettings.EquippedBowEulerAngles;
                    profile.BoxSizeMultiplier = RarityVisualSettings.EquippedBowBoxSizeMultiplier;
                    profile.BoxThickness = RarityVisualSettings.EquippedBowBoxThickness;
                    profile.RadiusMultiplier = RarityVisualSettings.EquippedWeaponRadiusMultiplier;
                    profile.RadiusExtra = RarityVisualSettings.EquippedWeaponRadiusExtra;
                    profile.MinRadius = RarityVisualSettings.EquippedWeaponMinRadius;
                    profile.MaxRadius = RarityVisualSettings.EquippedWeaponMaxRadius;
                    break;

                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    profile.LocalEulerAngles = Vector3.zero;
                    profile.ShapeKind = EquippedGlowShapeKind.Box;
                    // Two-handed clubs, swords and axes use the head-heavy offset and box values;
                    // other two-handed skills use the one-handed weapon values.
                    if (item.m_shared.m_skillType == Skills.SkillType.Clubs
                        || item.m_shared.m_skillType == Skills.SkillType.Swords
                        || item.m_shared.m_skillType == Skills.SkillType.Axes)
                    {
                        profile.LocalOffset = new Vector3(0f, RarityVisualSettings.EquippedTwoHandedHeadHeavyYOffset, RarityVisualSettings.EquippedTwoHandedHeadHeavyForwardOffset);
                        profile.BoxSizeMultiplier = RarityVisualSettings.EquippedTwoHandedHeadHeavyBoxSizeMultiplier;
                        profile.BoxThickness = RarityVisualSettings.EquippedTwoHandedHeadHeavyBoxThickness;
                    }
                    else 
                    {
                        profile.LocalOffset = new Vector3(0f, RarityVisualSettings.EquippedWeaponYOffset, RarityVisualSettings.EquippedWeaponForwardOffset);
                        profile.BoxSizeMultiplier = RarityVisualSettings.EquippedWeaponBoxSizeMultiplier;
                        profile.BoxThickness = RarityVisualSettings.EquippedWeaponBoxThickness;
                    }
                    profile.RadiusMultiplier = RarityVisualSettings.EquippedWeaponRadiusMultiplier;
                    profile.RadiusExtra = RarityVisualSettings.EquippedWeaponRadiusExtra;
                    profile.MinRadius = RarityVisualSettings.EquippedWeaponMinRadius;
                    profile.MaxRadius = RarityVisualSettings.EquippedWeaponMaxRadius;
                    break;
            }

            return profile;
        }

        /// <summary>
        /// Colour is written when forced, when the rarity changed, or when there is no emitter.
        /// Emission is set on every call, so tuning changes reach an existing glow at the next
        /// periodic refresh.
        /// </summary>
        private void ApplyColorAndIntensity(ItemRarity rarity, bool force)
        {
            var tuning = RarityVisualSettings.GetTuning(rarity);

            if (force || _lastRarity != rarity || _glow == null)
            {
                var color = RarityVisualSettings.GetVisualColor(rarity, RarityVisualLayer.EquippedGlow, tuning.EquippedGlowAlpha);

                if (_glow != null)
                {
                    var main = _glow.main;
                    main.startColor = color;
                }

                // The colour is also pushed into the renderer's shared material, beside the
                // particle start colour.
                if (_renderer != null && _renderer.sharedMaterial != null)
                    RarityVFXFactory.TrySetColor(_renderer.sharedMaterial, color);

                _lastRarity = rarity;
            }

            if (_glow != null)
            {
                var emission = _glow.emission;
                emission.rateOverTime = tuning.EquippedGlowEmission;
            }
        }

        /// <summary>
        /// Destroying the root takes the particle system and its renderer with it. The cached
        /// references and _lastRarity are reset, so the next shown glow is rebuilt and recoloured
        /// from scratch.
        /// </summary>
        private void Hide()
        {
            _boundsRenderers.Clear();
            if (_root != null)
            {
                Destroy(_root);
                _root = null;
            }

            _glow = null;
            _renderer = null;
            _lastRarity = RarityVisualSettings.InvalidRarity;
        }
    }
}
