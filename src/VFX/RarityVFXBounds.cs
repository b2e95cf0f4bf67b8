/*
 * Computes world-space bounds around an object's active, enabled renderers, skipping those under
 * the caller's VFX root and all particle and line renderers. The result starts as a box of the
 * given size at the owner's position. It returns true only when at least one renderer contributed.
 * The public overload allocates a new list, while the internal one reuses the caller's list.
 */
using System.Collections.Generic;
using UnityEngine;

namespace QuanoTia.VFX
{
    /// <summary>
    /// Calculates visual bounds of an object while ignoring our own VFX renderers.
    /// </summary>
    public static class RarityVFXBounds
    {
        public static bool TryGetVisualBounds(Transform owner, Transform ownVFXRoot, Vector3 fallbackSize, out Bounds bounds)
        {
            return TryGetVisualBounds(owner, ownVFXRoot, fallbackSize, out bounds, new List<Renderer>());
        }

        internal static bool TryGetVisualBounds(
            Transform owner,
            Transform ownVFXRoot,
            Vector3 fallbackSize,
            out Bounds bounds,
            List<Renderer> renderers)
        {
            // The fallback is assigned first, so the out value is set on every return path; a null
            // owner centres it at the origin.
            var fallbackCenter = owner != null ? owner.position : Vector3.zero;
            bounds = new Bounds(fallbackCenter, fallbackSize);

            if (owner == null)
                return false;

            var hasBounds = false;
            renderers.Clear();
            // Passing false leaves out renderers on inactive objects.
            owner.GetComponentsInChildren(false, renderers);

            for (var i = 0; i < renderers.Count; i++)
            {
                var renderer = renderers[i];
                if (renderer == null || !renderer.enabled)
                    continue;

                // Skip renderers that belong to our own VFX.
                if (IsOwnVFX(renderer.transform, ownVFXRoot))
                    continue;

                if (renderer is ParticleSystemRenderer)
                    continue;

                if (renderer is LineRenderer)
                    continue;

                // The first renderer replaces the fallback box instead of being merged with it, so
                // the fallback size never enlarges a measured result.
                if (!hasBounds)
                {
                    bounds = renderer.bounds;
                    hasBounds = true;
                }
                else
                {
                    bounds.Encapsulate(renderer.bounds);
                }
            }

            return hasBounds;
        }

        /// <summary>
        /// True when the transform is the VFX root or lies under it; false if either argument is
        /// null.
        /// </summary>
        public static bool IsOwnVFX(Transform transformToCheck, Transform ownVFXRoot)
        {
            if (transformToCheck == null || ownVFXRoot == null)
                return false;

            return transformToCheck == ownVFXRoot
                || transformToCheck.IsChildOf(ownVFXRoot);
        }
    }
}
