/*
 * Strips foreign Harmony patches from a fixed list of Runeforging Improve cost, UI and resource
 * methods. Apply reads each method's patch info and unpatches every owner other than this mod's
 * own Harmony id, on that method only. It counts removals per owner and logs one warning per owner
 * for the session. After unpatching it asks the resource service and the chest bridge to refresh.
 * IsBlockedOwner and HasDirectImprovePatches let other code check a Harmony id without changing
 * anything.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace QuanoTia.Core
{
    using Patches = HarmonyLib.Patches;

    /// <summary>
    ///   Removes external Harmony patches from the Runeforging Improve cost, UI and resource methods while
    ///   leaving unrelated patches from the same external plugin intact.
    /// </summary>
    internal static class LegacyCompatibilityGuard
    {
        // Harmony owner of a Craft From Containers compatibility shim; it is reported as such when removed.
        internal const string CraftingStorageCompatibilityGuid = "local.multicraft.azucraftyboxes.compatibility";

        /// <summary>
        /// Owners listed here are labelled as a compatibility shim in the warning. Apply removes
        /// every foreign owner from the protected methods whether it is listed or not.
        /// </summary>
        private static readonly HashSet<string> ExplicitLegacyOwners = new HashSet<string>(StringComparer.Ordinal)
        {
            CraftingStorageCompatibilityGuid
        };

        /// <summary>
        /// AccessTools.Method yields null for a method it cannot find, so every loop over this
        /// array skips null entries.
        /// </summary>
        private static readonly MethodBase[] ProtectedImproveMethods = new MethodBase[]
        {
            AccessTools.Method(typeof(UI.ImproveCost), "PlayerHasCost"),
            AccessTools.Method(typeof(UI.ImproveCost), "Consume"),
            AccessTools.Method(typeof(UI.ImproveUI), "SetupCostRequirement"),
            AccessTools.Method(typeof(Resources.ImproveResourceService), "HasResources"),
            AccessTools.Method(typeof(Resources.ImproveResourceService), "HasResource"),
            AccessTools.Method(typeof(Resources.ImproveResourceService), "TryConsume")
        };

        /// <summary>
        /// Kept across Apply calls, so repeated passes warn at most once per owner while still
        /// reporting owners seen for the first time.
        /// </summary>
        private static readonly HashSet<string> ReportedOwners = new HashSet<string>(StringComparer.Ordinal);

        internal static bool IsBlockedOwner(string owner)
        {
            return !string.IsNullOrEmpty(owner) && ExplicitLegacyOwners.Contains(owner);
        }

        /// <summary>
        /// True only when the id appears among the patch owners of at least one protected method. A
        /// null or empty id gives false.
        /// </summary>
        internal static bool HasDirectImprovePatches(string owner)
        {
            if (string.IsNullOrEmpty(owner)) return false;

            for (int m = 0; m < ProtectedImproveMethods.Length; m++)
            {
                MethodBase method = ProtectedImproveMethods[m];
                if (method == null) continue;

                Patches patches = Harmony.GetPatchInfo(method);
                if (patches != null && (patches.Owners ?? Enumerable.Empty<string>()).Contains(owner))
                    return true;
            }
            return false;
        }

        internal static void Apply()
        {
            if (Plugin.Harmony == null) return;

            Dictionary<string, int> unpatchedCounts = new Dictionary<string, int>(StringComparer.Ordinal);

            for (int m = 0; m < ProtectedImproveMethods.Length; m++)
            {
                MethodBase method = ProtectedImproveMethods[m];
                if (method == null) continue;

                Patches patches = Harmony.GetPatchInfo(method);
                if (patches == null) continue;

                // Own patches are excluded by comparing with Plugin.ModGuid. Distinct keeps one
                // Unpatch call per owner per method.
                string[] owners = (patches.Owners ?? Enumerable.Empty<string>())
                    .Where(owner => !string.IsNullOrEmpty(owner) && !string.Equals(owner, Plugin.ModGuid, StringComparison.Ordinal))
                    .Distinct(StringComparer.Ordinal)
                    .ToArray();

                for (int i = 0; i < owners.Length; i++)
                {
                    string owner = owners[i];
                    // Passing the owner id limits removal to the patches that owner placed on this
                    // one method; its patches on other methods stay.
                    Plugin.Harmony.Unpatch(method, HarmonyPatchType.All, owner);

                    int existing;
                    unpatchedCounts.TryGetValue(owner, out existing);
                    // Counts methods, not patches: an owner with two patches on one method and one
                    // on another ends at 2.
                    unpatchedCounts[owner] = existing + 1;
                }
            }

            foreach (KeyValuePair<string, int> entry in unpatchedCounts)
            {
                bool explicitCompatibility = ExplicitLegacyOwners.Contains(entry.Key);
                if (ReportedOwners.Add(entry.Key))
                {
                    // A single legacy owner can legitimately patch multiple protected methods. Report it
                    // once and keep discovering any unrelated additional owner on later late-load passes.
                    string severity = explicitCompatibility ? "Compatibility shim" : "External Harmony owner";
                    Debug.LogWarning("[Runeforging Compatibility] " + severity + " '" + entry.Key + "' patched Runeforging Improve internals directly. Those patches were removed from "
                        + entry.Value + " protected target(s). Runeforging 1.1.5+ owns its Improve transaction pipeline; Craft From Containers integration must use the vanilla Player requirement/consume contract instead. Unrelated patches owned by that plugin were left untouched.");
                }
            }

            // Runs even when nothing was removed, so both services re-evaluate after every pass.
            Resources.ImproveResourceService.RefreshExternalContract();
            Resources.MagicCraftChestBridge.Refresh();
        }

    }
}
