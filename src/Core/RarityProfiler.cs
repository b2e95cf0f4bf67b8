/*
 * Holds six static Unity ProfilerMarker instances, each created once when the type initializes and
 * shared by every caller.
 */
using Unity.Profiling;

namespace QuanoTia.Core
{
    internal static class RarityProfiler
    {
        /// <summary>
        /// All six names share one prefix before the slash, so a single search in the profiler
        /// finds them together.
        /// </summary>
        internal static readonly ProfilerMarker InventoryIcons = new ProfilerMarker("BrivovelRarity/UI.InventoryGrid");
        internal static readonly ProfilerMarker HotbarIcons    = new ProfilerMarker("BrivovelRarity/UI.Hotbar");
        internal static readonly ProfilerMarker ImprovePanel   = new ProfilerMarker("BrivovelRarity/UI.ImprovePanel");
        internal static readonly ProfilerMarker UpgradePreview = new ProfilerMarker("BrivovelRarity/UI.UpgradePreview");
        internal static readonly ProfilerMarker WorldBounds    = new ProfilerMarker("BrivovelRarity/VFX.WorldBounds");
        internal static readonly ProfilerMarker EquippedGlow   = new ProfilerMarker("BrivovelRarity/VFX.EquippedGlow");
    }
}
