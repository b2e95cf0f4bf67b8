/*
 * Bridges an optional crafting-from-containers plugin into the Improve resource checks, reaching
 * it only through reflection and the loader's plugin table. EnsureResolved looks up the plugin's
 * nearby-container query, key gate and config fields, plus the player's four-argument
 * ConsumeResources, and caches them until Refresh clears them. IsUsable gates everything on the
 * plugin's enabled flag and key check. HasResources and TryGetAvailableAmount add the player's
 * stock to container stock; TryConsume hands a requirement array to ConsumeResources, then checks
 * before and after totals to confirm that exactly the requested amounts were removed. Diagnostics
 * pass through LogOnce, so a failure that repeats logs only once in a row.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using QuanoTia.UI;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace QuanoTia.Resources
{
    /// <summary>
    /// Optional compatibility bridge for the aedenthorn.CraftFromContainers plugin.
    /// The provider contributes resources only.
    /// </summary>
    internal static class UnderHeizCraftFromContainersBridge
    {
        /// <summary>
        /// Key into the Chainloader plugin table; a matching entry with a live Instance counts as
        /// loaded.
        /// </summary>
        internal const string PluginGuid = "aedenthorn.CraftFromContainers";

        /// <summary>
        /// The Player.ConsumeResources overload taking a requirement array and three ints; null
        /// until resolved or when not found.
        /// </summary>
        private static MethodInfo _consumeResources4Method;

        /// <summary>
        /// _resolved marks that resolution ran; _available holds its answer, returned unchanged
        /// until Refresh.
        /// </summary>
        private static bool _resolved;
        private static bool _available;
        private static Type _pluginType;
        private static MethodInfo _getNearbyContainers;
        private static MethodInfo _allowByKey;
        private static FieldInfo _modEnabled;
        private static FieldInfo _leaveOne;
        private static string _harmonyOwnerHint;
        /// <summary>
        /// Key of the last logged diagnostic; Refresh leaves it, so the same message right after a
        /// refresh stays quiet.
        /// </summary>
        private static string _lastDiagnostic;

        internal static bool IsPluginLoaded
        {
            get
            {
                PluginInfo pluginInfo;
                return Chainloader.PluginInfos.TryGetValue(PluginGuid, out pluginInfo) && pluginInfo != null && pluginInfo.Instance != null;
            }
        }

        internal static bool IsInstalled
        {
            // Being loaded is not enough: every required reflected member must also resolve.
            get { return IsPluginLoaded && EnsureResolved(); }
        }

        internal static string HarmonyOwnerHint
        {
            get
            {
                EnsureResolved();
                return _harmonyOwnerHint;
            }
        }

        internal static void Refresh()
        {
            // Clearing _resolved makes the next EnsureResolved call repeat the whole lookup.
            _resolved = false;
            _available = false;
            _pluginType = null;
            _getNearbyContainers = null;
            _allowByKey = null;
            _modEnabled = null;
            _leaveOne = null;
            _harmonyOwnerHint = null;
            _consumeResources4Method = null;
        }

        internal static bool IsUsable(Player player)
        {
            if (!EnsureResolved() || player == null || player.transform == null) return false;
            // A missing or unreadable enabled setting counts as on; AllowByKey must return an
            // actual true, and anything else counts as off.
            if (!ReadConfigBool(_modEnabled, true)) return false;

            try
            {
                object value = _allowByKey.Invoke(null, null);
                return value is bool && (bool)value;
            }
            catch (Exception ex)
            {
                LogOnce("ALLOW:" + ex.GetType().Name, "[ImproveResources] CraftFromContainers AllowByKey check failed; provider disabled for this Improve operation. " + Unwrap(ex), true);
                return false;
            }
        }

        internal static bool HasResources(Player player, IList<ImproveCostEntry> cost)
        {
            if (!IsUsable(player) || cost == null) return false;

            for (int i = 0; i < cost.Count; i++)
            {
                ImproveCostEntry entry = cost[i];
                // Entries with no item or a non-positive amount ask for nothing.
                if (entry == null || entry.Item == null || entry.Amount <= 0) continue;

                int amount;
                // Counts containers too, since IsUsable has already passed above.
                if (!TryGetAvailableAmountInternal(player, entry, true, out amount)) return false;
                if (amount < entry.Amount) return false;
            }

            return true;
        }

        internal static bool TryGetAvailableAmount(Player player, ImproveCostEntry entry, out int amount)
        {
            amount = 0;
            if (!EnsureResolved() || player == null || entry == null || entry.Item == null) return false;
            // When the plugin is not usable, only the player's own inventory is counted, and the
            // call still reports success.
            return TryGetAvailableAmountInternal(player, entry, IsUsable(player), out amount);
        }

        internal static bool TryConsume(Player player, IList<ImproveCostEntry> cost)
        {
            // Consumption needs the resolved ConsumeResources overload and full coverage of the
            // cost before anything is removed.
            if (!IsUsable(player) || cost == null || _consumeResources4Method == null) return false;
            if (!HasResources(player, cost)) return false;

            // The compatibility provider expects a vanilla-style Piece.Requirement array.
            // Snapshot before/after the ConsumeResources call to detect a drifting provider
            // before rarity mutation, so a failed validation does not silently upgrade the item.
            Dictionary<string, int> before = SnapshotPhysicalTotals(player, cost);
            Piece.Requirement[] requirements = BuildRequirements(cost);

            try
            {
                // Called on the player with the array followed by 1, 1, 1.
                _consumeResources4Method.Invoke(player, new object[] { requirements, 1, 1, 1 });
            }
            catch (Exception ex)
            {
                Debug.LogError("[ImproveResources] CraftFromContainers resource consumption threw; Improve aborted. " + Unwrap(ex));
                return false;
            }

            Dictionary<string, int> after = SnapshotPhysicalTotals(player, cost);
            for (int i = 0; i < cost.Count; i++)
            {
                ImproveCostEntry entry = cost[i];
                if (entry == null || entry.Item == null || entry.Item.m_itemData == null || entry.Item.m_itemData.m_shared == null || entry.Amount <= 0) continue;

                string sharedName = entry.Item.m_itemData.m_shared.m_name;
                int pre;
                int post;
                before.TryGetValue(sharedName, out pre);
                after.TryGetValue(sharedName, out post);
                // A cost of 5 with 12 before and 7 after removes 5 and passes; 12 and 9 removes 3
                // and aborts.
                int removed = pre - post;
                if (removed != entry.Amount)
                {
                    Debug.LogError("[ImproveResources] CraftFromContainers removed an unexpected amount of '" + sharedName + "' (expected " + entry.Amount + ", observed " + removed + "). Improve aborted before rarity mutation.");
                    return false;
                }
            }

            return true;
        }

        private static bool TryGetAvailableAmountInternal(Player player, ImproveCostEntry entry, bool includeContainers, out int amount)
        {
            amount = 0;
            if (player == null || entry == null || entry.Item == null || entry.Item.m_itemData == null || entry.Item.m_itemData.m_shared == null) return false;

            Inventory playerInventory = player.GetInventory();
            if (playerInventory == null) return false;

            string sharedName = entry.Item.m_itemData.m_shared.m_name;
            // Same counting call as SnapshotPhysicalTotals, so availability and the consumption
            // check count items alike.
            amount = playerInventory.CountItems(sharedName, -1, true);
            if (!includeContainers) return true;

            // The provider owns the nearby-container rules; this loop only asks the containers
            // it returns for their contents, honouring its leave-one setting.
            int reserve = ReadConfigBool(_leaveOne, false) ? 1 : 0;
            List<Container> nearby = GetNearbyContainers(player);
            for (int i = 0; i < nearby.Count; i++)
            {
                Container container = nearby[i];
                if (container == null) continue;
                try
                {
                    Inventory containerInventory = container.GetInventory();
                    if (containerInventory == null) continue;
                    int physical = containerInventory.CountItems(sharedName, -1, true);
                    // With leave-one on, each container holds one back: a chest with 4 adds 3, and
                    // one with 0 adds 0 rather than -1.
                    amount += Math.Max(0, physical - reserve);
                }
                catch
                {
                    // A removed/synchronizing container should never make an otherwise usable supplier throw.
                }
            }

            return true;
        }

        /// <summary>
        /// Totals per distinct item name across the player and every nearby container, without the
        /// leave-one reserve, so before minus after equals what was actually taken.
        /// </summary>
        private static Dictionary<string, int> SnapshotPhysicalTotals(Player player, IList<ImproveCostEntry> cost)
        {
            Dictionary<string, int> totals = new Dictionary<string, int>(StringComparer.Ordinal);
            if (player == null || cost == null) return totals;

            Inventory playerInventory = player.GetInventory();
            // The container list is fetched once and reused for every name.
            List<Container> nearby = GetNearbyContainers(player);

            for (int i = 0; i < cost.Count; i++)
            {
                ImproveCostEntry entry = cost[i];
                if (entry == null || entry.Item == null || entry.Item.m_itemData == null || entry.Item.m_itemData.m_shared == null) continue;
                string sharedName = entry.Item.m_itemData.m_shared.m_name;
                // Each name is counted once, even if several entries share it.
                if (string.IsNullOrEmpty(sharedName) || totals.ContainsKey(sharedName)) continue;

                int physical = playerInventory == null ? 0 : playerInventory.CountItems(sharedName, -1, true);
                for (int n = 0; n < nearby.Count; n++)
                {
                    Container container = nearby[n];
                    if (container == null) continue;
                    try
                    {
                        Inventory inventory = container.GetInventory();
                        if (inventory != null) physical += inventory.CountItems(sharedName, -1, true);
                    }
                    catch
                    {
                        // See TryGetAvailableAmountInternal: ignore a vanished/synchronizing container.
                    }
                }

                totals[sharedName] = physical;
            }

            return totals;
        }

        /// <summary>
        /// Returns an empty list, never null, when unresolved or on failure; results that are not
        /// Containers are dropped.
        /// </summary>
        private static List<Container> GetNearbyContainers(Player player)
        {
            List<Container> result = new List<Container>();
            if (!EnsureResolved() || player == null || player.transform == null) return result;

            try
            {
                // The query is centred on the player's current position.
                object raw = _getNearbyContainers.Invoke(null, new object[] { player.transform.position });
                IEnumerable enumerable = raw as IEnumerable;
                if (enumerable == null) return result;
                foreach (object item in enumerable)
                {
                    Container container = item as Container;
                    if (container != null) result.Add(container);
                }
            }
            catch (Exception ex)
            {
                LogOnce("NEARBY:" + ex.GetType().Name, "[ImproveResources] CraftFromContainers nearby-container query failed; provider disabled for this query. " + Unwrap(ex), true);
            }

            return result;
        }

        private static Piece.Requirement[] BuildRequirements(IList<ImproveCostEntry> cost)
        {
            List<Piece.Requirement> requirements = new List<Piece.Requirement>();
            // A null cost gives an empty array; entries with no item or a non-positive amount are
            // left out.
            if (cost == null) return requirements.ToArray();

            for (int i = 0; i < cost.Count; i++)
            {
                ImproveCostEntry entry = cost[i];
                if (entry == null || entry.Item == null || entry.Amount <= 0) continue;

                Piece.Requirement requirement = new Piece.Requirement();
                requirement.m_resItem = entry.Item;
                requirement.m_amount = entry.Amount;
                requirements.Add(requirement);
            }

            return requirements.ToArray();
        }

        private static bool EnsureResolved()
        {
            // Resolution runs at most once per Refresh; later calls return the cached result even
            // when it failed.
            if (_resolved) return _available;

            _resolved = true;
            _available = false;

            try
            {
                PluginInfo pluginInfo;
                if (!Chainloader.PluginInfos.TryGetValue(PluginGuid, out pluginInfo) || pluginInfo == null || pluginInfo.Instance == null) return false;

                _pluginType = pluginInfo.Instance.GetType();
                // Searches public and non-public static members; GetNearbyContainers must take
                // exactly one Vector3.
                _getNearbyContainers = _pluginType.GetMethod("GetNearbyContainers", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, new Type[] { typeof(Vector3) }, null);
                _allowByKey = _pluginType.GetMethod("AllowByKey", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                _modEnabled = _pluginType.GetField("modEnabled", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                _leaveOne = _pluginType.GetField("leaveOne", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                _consumeResources4Method = typeof(Player).GetMethod("ConsumeResources", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[] { typeof(Piece.Requirement[]), typeof(int), typeof(int), typeof(int) }, null);

                // Set before availability is decided, so the hint exists even when the API is
                // incomplete.
                _harmonyOwnerHint = _pluginType.Assembly.GetName().Name;
                // leaveOne is not required; when it is missing, ReadConfigBool falls back to no
                // reserve.
                _available = _getNearbyContainers != null && _allowByKey != null && _modEnabled != null && _consumeResources4Method != null;
                if (_available)
                {
                    LogOnce("READY:" + _harmonyOwnerHint, "[ImproveResources] UnderHeiz CraftFromContainers bridge active. Improve will use the provider's own nearby-container filtering and ConsumeResources pipeline.", false);
                }
                else
                {
                    LogOnce("INCOMPLETE", "[ImproveResources] CraftFromContainers was detected but its expected 4.0.x API surface is incomplete. Falling back to other Runeforging resource providers.", true);
                }
            }
            catch (Exception ex)
            {
                LogOnce("RESOLVE:" + ex.GetType().Name, "[ImproveResources] CraftFromContainers compatibility bridge could not initialize. " + Unwrap(ex), true);
                _available = false;
            }

            return _available;
        }

        private static bool ReadConfigBool(FieldInfo field, bool fallback)
        {
            // Reads the Value property of a static config-entry object through reflection; a
            // missing field, entry or property, a non-bool value or any exception gives the
            // fallback.
            if (field == null) return fallback;

            try
            {
                object entry = field.GetValue(null);
                if (entry == null) return fallback;

                PropertyInfo valueProperty = entry.GetType().GetProperty("Value", BindingFlags.Public | BindingFlags.Instance);
                if (valueProperty == null) return fallback;

                object value = valueProperty.GetValue(entry, null);
                return value is bool ? (bool)value : fallback;
            }
            catch
            {
                return fallback;
            }
        }

        private static void LogOnce(string key, string message, bool warning)
        {
            // Only back-to-back duplicates are suppressed: keys A, A, B, A log A, B, A.
            if (string.Equals(_lastDiagnostic, key, StringComparison.Ordinal)) return;
            _lastDiagnostic = key;
            if (warning) Debug.LogWarning(message);
            else Debug.Log(message);
        }

        private static string Unwrap(Exception ex)
        {
            // Invoke wraps the target's exception in TargetInvocationException, so the inner
            // message is the useful one.
            if (ex is TargetInvocationException && ex.InnerException != null) return ex.InnerException.Message;
            return ex.Message;
        }
    }
}
