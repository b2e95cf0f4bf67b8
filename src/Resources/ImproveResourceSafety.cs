/*
 * Decides whether a player can pay an improve cost, and removes it. Sources are tried in a fixed
 * order: the player's own inventory, UnderHeizCraftFromContainersBridge, a provider that patches
 * Player's vanilla requirement and consume methods (found through Harmony patch owners), and then
 * MagicCraftChestBridge. HasResources and TryConsume walk the same order, so a cost that passes
 * the check is charged to the first source that said it could cover all of it. Both first merge
 * the cost into one entry per item name with Normalize. The external provider and the
 * MagicCraftChestBridge binding are each found once by reflection and cached until their refresh
 * methods clear them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using QuanoTia.Core;
using QuanoTia.UI;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace QuanoTia.Resources
{
    using Patches = HarmonyLib.Patches;

    /// <summary>
    /// Keeps static caches: the reflected Player methods, the resolved external contract, one
    /// reused synthetic Recipe and the last diagnostic key. Nothing here synchronizes access to
    /// these fields.
    /// </summary>
    public static class ImproveResourceService
    {
        /// <summary>
        /// Compared against Harmony patch owners so that this plugin's own patches are never taken
        /// for an external provider.
        /// </summary>
        private const string OwnPluginGuid = Plugin.ModGuid;

        /// <summary>
        /// Set on the first call to ResolvePlayerContractMethods and never cleared in this file, so
        /// the four Player MethodInfo fields are looked up once per process, even across
        /// RefreshExternalContract.
        /// </summary>
        private static bool _playerContractMethodsResolved;
        private static MethodInfo _haveRequirementsMethod;
        private static MethodInfo _haveRecipeRequirementsMethod;
        /// <summary>
        /// A single Recipe reused for every recipe-shaped requirement check. BuildSyntheticRecipe
        /// overwrites its fields on each call, and Shutdown destroys it.
        /// </summary>
        private static Recipe _syntheticRecipe;
        /// <summary>
        /// The two- and four-parameter ConsumeResources overloads. Either stays null if Player has
        /// no method with that exact parameter list.
        /// </summary>
        private static MethodInfo _consumeResources2Method;
        private static MethodInfo _consumeResources4Method;

        /// <summary>
        /// Pairs one Harmony owner with the requirement check and consume method it patches.
        /// HaveAcceptsRecipe tells ExternalHasRequirements whether to pass a Recipe or a
        /// Requirement array.
        /// </summary>
        private sealed class ExternalContract
        {
            internal string Owner;
            internal MethodInfo HaveMethod;
            internal MethodInfo ConsumeMethod;
            internal bool HaveAcceptsRecipe;
        }

        private static ExternalContract _externalContract;
        /// <summary>
        /// If this is true while _externalContract is null, the last resolution found no usable or
        /// unambiguous provider. That null is returned without rescanning until
        /// RefreshExternalContract runs.
        /// </summary>
        private static bool _externalContractResolved;
        /// <summary>
        /// Key of the last contract message written. It stops the same outcome from being logged
        /// again on every re-resolution.
        /// </summary>
        private static string _lastContractDiagnostic;

        /// <summary>
        /// Clears only the cached contract, so the next HasResources or TryConsume call re-reads
        /// Harmony owners. The reflected Player methods stay cached.
        /// </summary>
        public static void RefreshExternalContract()
        {
            _externalContract = null;
            _externalContractResolved = false;
            UnderHeizCraftFromContainersBridge.Refresh();
        }

        /// <summary>
        /// Returns true as soon as one source reports that it can cover the whole normalized cost.
        /// This method never adds amounts from different sources itself. targetItem is used only
        /// when the external provider's check takes a Recipe.
        /// </summary>
        public static bool HasResources(Player player, IList<ImproveCostEntry> cost,
            ItemDrop.ItemData targetItem = null)
        {
            // The free check comes before the null check. This is harmless because IsFree returns
            // false for a null player.
            if (IsFree(player)) return true;
            if (!player || cost == null) return false;
            List<ImproveCostEntry> normalized = Normalize(cost);
            // A cost with nothing valid left after Normalize counts as affordable. For example, a
            // list whose only entry has Amount 0 returns true here.
            if (normalized.Count == 0) return true;
            if (PlayerInventoryHas(player, normalized)) return true;
            if (UnderHeizCraftFromContainersBridge.IsPluginLoaded
                && UnderHeizCraftFromContainersBridge.IsUsable(player)
                && UnderHeizCraftFromContainersBridge.HasResources(player, normalized))
                return true;

            ExternalContract externalContract = ResolveExternalContract();
            if (externalContract != null && ExternalHasRequirements(
                player, normalized, externalContract, targetItem)) return true;

            // Magic Craft Chest is only useful inside its reach. Its fail-closed
            // provider hook is reached after player and ordinary containers.
            return MagicCraftChestBridge.IsPluginLoaded
                && MagicCraftChestBridge.HasResources(player, normalized);
        }

        /// <summary>
        /// Rejects an entry with Amount 0 or less and returns false. The same entry passed through
        /// HasResources would be dropped by Normalize and yield true.
        /// </summary>
        public static bool HasResource(Player player, ImproveCostEntry entry)
        {
            if (IsFree(player)) return true;
            if (!player || entry == null || entry.Item == null || entry.Amount <= 0)
                return false;
            List<ImproveCostEntry> one = new List<ImproveCostEntry>(1) { entry };
            return HasResources(player, one);
        }

        /// <summary>
        /// Only UnderHeizCraftFromContainersBridge can report a count here. If that plugin is not
        /// loaded or declines, the result is false with amount 0; the player inventory is not
        /// counted, and free mode is not consulted.
        /// </summary>
        public static bool TryGetAvailableAmount(Player player, ImproveCostEntry entry,
            out int amount)
        {
            amount = 0;
            if (!player || entry == null || entry.Item == null || entry.Amount <= 0)
                return false;
            if (UnderHeizCraftFromContainersBridge.IsPluginLoaded
                && UnderHeizCraftFromContainersBridge.TryGetAvailableAmount(
                    player, entry, out amount))
                return true;
            return false;
        }

        /// <summary>
        /// Walks the same order as HasResources. The first source whose check passes is the only
        /// one charged, and its result is returned as is, so a failed removal does not fall through
        /// to later sources.
        /// </summary>
        public static bool TryConsume(Player player, IList<ImproveCostEntry> cost,
            ItemDrop.ItemData targetItem = null)
        {
            if (IsFree(player)) return true;
            if (!player || cost == null) return false;
            List<ImproveCostEntry> normalized = Normalize(cost);
            if (normalized.Count == 0) return true;

            // ConsumePlayerInventory checks again before it removes anything, so the check here
            // costs one extra count per entry.
            if (PlayerInventoryHas(player, normalized))
                return ConsumePlayerInventory(player, normalized);

            if (UnderHeizCraftFromContainersBridge.IsPluginLoaded
                && UnderHeizCraftFromContainersBridge.IsUsable(player)
                && UnderHeizCraftFromContainersBridge.HasResources(player, normalized))
            {
                return UnderHeizCraftFromContainersBridge.TryConsume(player, normalized);
            }

            // Resolved lazily here as well, so a TryConsume with no earlier HasResources call
            // still picks up the provider.
            ExternalContract externalContract = ResolveExternalContract();
            if (externalContract != null && ExternalHasRequirements(
                player, normalized, externalContract, targetItem))
            {
                return ExternalConsume(player, normalized, externalContract);
            }

            // Filled by MagicCraftChestBridge.TryConsume from the out argument of the
            // transaction's TryBegin. It is read only when the transaction was not committed.
            bool playerOnlyNow;
            if (MagicCraftChestBridge.IsPluginLoaded)
            {
                if (MagicCraftChestBridge.TryConsume(player, normalized, out playerOnlyNow))
                    return true;
                if (playerOnlyNow)
                {
                    // The provider switched to player-inventory-only; retry
                    // from the player inventory alone.
                    return PlayerInventoryHas(player, normalized)
                        && ConsumePlayerInventory(player, normalized);
                }
            }

            // No source could cover the cost. This method has removed nothing in this case.
            return false;
        }

        // ---- External runtime contracts ----

        private static ExternalContract ResolveExternalContract()
        {
            // The flag is set before any lookup, so every early null return below is cached as "no
            // provider".
            if (_externalContractResolved) return _externalContract;
            _externalContractResolved = true;
            _externalContract = null;

            ResolvePlayerContractMethods();
            if (_haveRequirementsMethod == null && _haveRecipeRequirementsMethod == null)
                return null;

            // Maps each owner to the first requirement check it was found patching. The
            // Requirement[] overload is collected first and ContainsKey keeps the first entry, so
            // an owner that patches both overloads is bound to the Requirement[] form.
            Dictionary<string, MethodInfo> requirementOwners =
                new Dictionary<string, MethodInfo>(StringComparer.Ordinal);
            CollectRequirementOwners(_haveRequirementsMethod, requirementOwners);
            CollectRequirementOwners(_haveRecipeRequirementsMethod, requirementOwners);
            if (requirementOwners.Count == 0) return null;

            // Owners that patch a requirement check and at least one consume overload.
            HashSet<string> haveOwners = new HashSet<string>(
                requirementOwners.Keys, StringComparer.Ordinal);
            var consumeCandidates =
                new Dictionary<string, List<MethodInfo>>(StringComparer.Ordinal);
            CollectSymmetricOwners(_consumeResources4Method, haveOwners,
                consumeCandidates);
            CollectSymmetricOwners(_consumeResources2Method, haveOwners,
                consumeCandidates);
            if (consumeCandidates.Count == 0) return null;

            if (consumeCandidates.Count > 1 || UnderHeizCraftFromContainersBridge.IsPluginLoaded)
            {
                // UnderHeiz and a symmetric CFC-resource provider can stack
                // in either order. There is no safe way to remove the same
                // component once from every shared chest; fail closed rather
                // than risk double-consuming a resource chain.
                string names = string.Join(", ",
                    consumeCandidates.Keys.OrderBy(x => x).ToArray());
                // The key holds the sorted owner names and the loaded flag, so the same ambiguous
                // set is warned about once, until the set or the flag changes.
                LogContractDiagnostic("AMBIGUOUS:" + names + ":"
                        + UnderHeizCraftFromContainersBridge.IsPluginLoaded,
                    "[ImproveResources] Overlapping craft-from-containers consumers "
                    + "were detected (" + names + "). Improve will not route materials "
                    + "through an ambiguous provider chain; use one container-crafting mod.",
                    true);
                return null;
            }

            // Exactly one candidate owner is left at this point. If that owner patched the
            // four-parameter ConsumeResources it is used; otherwise its only collected overload is
            // used.
            var selected = consumeCandidates.First();
            MethodInfo consumeMethod = selected.Value.FirstOrDefault(
                m => m == _consumeResources4Method) ?? selected.Value[0];
            MethodInfo haveMethod = requirementOwners[selected.Key];
            _externalContract = new ExternalContract
            {
                Owner = selected.Key,
                HaveMethod = haveMethod,
                ConsumeMethod = consumeMethod,
                HaveAcceptsRecipe = haveMethod == _haveRecipeRequirementsMethod
            };
            // The key includes the owner and the consume arity, so a rebinding to a different
            // overload is logged again.
            LogContractDiagnostic("OK:" + selected.Key + ":" + consumeMethod.GetParameters().Length,
                "[ImproveResources] Symmetric external craft-resource provider detected "
                + "via Harmony owner '" + selected.Key + "'. Runeforging will use the "
                + "vanilla Player.HaveRequirements/ConsumeResources contract for compatibility.",
                false);
            return _externalContract;
        }

        /// <summary>
        /// Adds each Harmony owner of method to owners. Empty names, this plugin, and owners that
        /// LegacyCompatibilityGuard blocks or reports as patching improve directly are skipped. A
        /// null method or an unpatched method changes nothing.
        /// </summary>
        private static void CollectRequirementOwners(MethodInfo method,
            Dictionary<string, MethodInfo> owners)
        {
            if (method == null) return;
            Patches patchInfo = Harmony.GetPatchInfo(method);
            if (patchInfo == null) return;
            foreach (string owner in patchInfo.Owners ?? Enumerable.Empty<string>())
            {
                if (string.IsNullOrEmpty(owner) || owner == OwnPluginGuid
                    || LegacyCompatibilityGuard.IsBlockedOwner(owner)
                    || LegacyCompatibilityGuard.HasDirectImprovePatches(owner))
                    continue;
                if (!owners.ContainsKey(owner)) owners.Add(owner, method);
            }
        }

        /// <summary>
        /// Uses exact parameter lists. GetMethod returns null when no overload matches, and callers
        /// treat that null as "this overload does not exist".
        /// </summary>
        private static void ResolvePlayerContractMethods()
        {
            if (_playerContractMethodsResolved) return;
            _playerContractMethodsResolved = true;
            Type playerType = typeof(Player);
            _haveRequirementsMethod = playerType.GetMethod("HaveRequirements",
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null,
                new Type[] { typeof(Piece.Requirement[]), typeof(bool), typeof(int) }, null);
            _haveRecipeRequirementsMethod = playerType.GetMethod("HaveRequirements",
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null,
                new Type[] { typeof(Recipe), typeof(bool), typeof(int) }, null);
            _consumeResources2Method = playerType.GetMethod("ConsumeResources",
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null,
                new Type[] { typeof(Piece.Requirement[]), typeof(int) }, null);
            _consumeResources4Method = playerType.GetMethod("ConsumeResources",
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null,
                new Type[] { typeof(Piece.Requirement[]), typeof(int), typeof(int), typeof(int) }, null);
        }

        /// <summary>
        /// Keeps only owners that also patch a requirement check, so a provider that changes
        /// consumption without changing the check is never chosen. Each consume method is listed at
        /// most once per owner, and the same skip rules as CollectRequirementOwners apply.
        /// </summary>
        private static void CollectSymmetricOwners(MethodInfo consumeMethod,
            HashSet<string> haveOwners,
            Dictionary<string, List<MethodInfo>> candidates)
        {
            if (consumeMethod == null || haveOwners == null || candidates == null) return;
            Patches patchInfo = Harmony.GetPatchInfo(consumeMethod);
            if (patchInfo == null) return;
            foreach (string owner in patchInfo.Owners ?? Enumerable.Empty<string>())
            {
                if (string.IsNullOrEmpty(owner)) continue;
                if (string.Equals(owner, OwnPluginGuid, StringComparison.Ordinal)) continue;
                if (!haveOwners.Contains(owner)) continue;
                if (LegacyCompatibilityGuard.IsBlockedOwner(owner)) continue;
                if (LegacyCompatibilityGuard.HasDirectImprovePatches(owner)) continue;

                List<MethodInfo> methods;
                if (!candidates.TryGetValue(owner, out methods))
                {
                    methods = new List<MethodInfo>();
                    candidates.Add(owner, methods);
                }
                if (!methods.Contains(consumeMethod)) methods.Add(consumeMethod);
            }
        }

        /// <summary>
        /// Calls the provider's HaveRequirements with the argument, false and 1, and counts only a
        /// boxed true as success. Any exception, including one thrown inside the target, is logged
        /// and treated as "not available".
        /// </summary>
        private static bool ExternalHasRequirements(Player player,
            IList<ImproveCostEntry> normalized, ExternalContract contract,
            ItemDrop.ItemData targetItem)
        {
            if (!player || contract == null || contract.HaveMethod == null) return false;
            Piece.Requirement[] requirements = BuildRequirements(normalized);
            try
            {
                object argument = contract.HaveAcceptsRecipe
                    ? BuildSyntheticRecipe(requirements, targetItem) : requirements;
                if (argument == null) return false;
                object ok = contract.HaveMethod.Invoke(player, new object[] { argument, false, 1 });
                return ok is bool && (bool)ok;
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[ImproveResources] External requirement check failed for '"
                    + contract.Owner + "': " + Unwrap(ex));
                return false;
            }
        }

        /// <summary>
        /// Success means only that the invoke did not throw, because ConsumeResources' return value
        /// is not read. The count argument is 1, and the four-parameter overload also gets 1 for
        /// each extra int.
        /// </summary>
        private static bool ExternalConsume(Player player, IList<ImproveCostEntry> normalized,
            ExternalContract contract)
        {
            if (!player || contract == null || contract.ConsumeMethod == null) return false;
            Piece.Requirement[] requirements = BuildRequirements(normalized);
            try
            {
                int parameters = contract.ConsumeMethod.GetParameters().Length;
                if (parameters == 2)
                {
                    contract.ConsumeMethod.Invoke(player, new object[] { requirements, 1 });
                    return true;
                }
                if (parameters == 4)
                {
                    contract.ConsumeMethod.Invoke(player,
                        new object[] { requirements, 1, 1, 1 });
                    return true;
                }
                // Reached only if the contract holds an overload of another arity.
                // ResolvePlayerContractMethods only binds arities 2 and 4.
                Debug.LogError("[ImproveResources] Unsupported ConsumeResources overload for "
                    + "provider '" + contract.Owner + "'. Improve aborted.");
                return false;
            }
            catch (Exception ex)
            {
                Debug.LogError("[ImproveResources] External resource consume failed for '"
                    + contract.Owner + "'; Improve aborted. " + Unwrap(ex));
                return false;
            }
        }

        /// <summary>
        /// Creates the Recipe once with HideAndDontSave, so Unity neither shows nor saves it and
        /// unused-asset unloading leaves it alone. m_item and m_craftingStation are copied from the
        /// target's ObjectDB recipe when one exists, else they are null, and m_resources is
        /// replaced on each call. The returned object is therefore only valid until the next call.
        /// </summary>
        private static Recipe BuildSyntheticRecipe(Piece.Requirement[] requirements,
            ItemDrop.ItemData targetItem)
        {
            if (_syntheticRecipe == null)
            {
                _syntheticRecipe = ScriptableObject.CreateInstance<Recipe>();
                _syntheticRecipe.name = "Brivovel_Runeforging_Improve_Requirements";
                _syntheticRecipe.hideFlags = HideFlags.HideAndDontSave;
            }

            Recipe source = targetItem != null && ObjectDB.instance != null
                ? ObjectDB.instance.GetRecipe(targetItem) : null;
            _syntheticRecipe.m_item = source != null ? source.m_item : null;
            _syntheticRecipe.m_craftingStation = source != null ? source.m_craftingStation : null;
            _syntheticRecipe.m_resources = requirements;
            return _syntheticRecipe;
        }

        // ---- Provider-independent helpers ----

        internal static void Shutdown()
        {
            if (_syntheticRecipe != null)
            {
                UnityEngine.Object.Destroy(_syntheticRecipe);
                _syntheticRecipe = null;
            }
        }

        /// <summary>
        /// Turns entries into Piece.Requirement objects that set only m_resItem and m_amount,
        /// leaving every other field at its default. Null or non-positive entries are skipped, and
        /// a null list gives an empty array.
        /// </summary>
        private static Piece.Requirement[] BuildRequirements(IList<ImproveCostEntry> normalized)
        {
            List<Piece.Requirement> result = new List<Piece.Requirement>();
            if (normalized == null) return result.ToArray();
            for (int i = 0; i < normalized.Count; i++)
            {
                ImproveCostEntry entry = normalized[i];
                if (entry == null || entry.Item == null || entry.Amount <= 0) continue;
                Piece.Requirement requirement = new Piece.Requirement();
                requirement.m_resItem = entry.Item;
                requirement.m_amount = entry.Amount;
                result.Add(requirement);
            }
            return result.ToArray();
        }

        /// <summary>
        /// Returns one valid entry per item name, with the key being m_shared.m_name. A List that
        /// is already valid and has distinct names is returned as the same object after a pairwise
        /// name scan. Anything else, including any IList that is not a List, is rebuilt into new
        /// copies, so the caller's entries are never changed. For example, [Wood 5, Stone 2, Wood
        /// 3] becomes [Wood 8, Stone 2], and an entry with Amount 0 or a null item is dropped.
        /// </summary>
        private static List<ImproveCostEntry> Normalize(IList<ImproveCostEntry> cost)
        {
            if (cost == null) return new List<ImproveCostEntry>(0);
            List<ImproveCostEntry> list = cost as List<ImproveCostEntry>;
            if (list != null)
            {
                bool uniqueAndValid = true;
                for (int i = 0; i < list.Count && uniqueAndValid; i++)
                {
                    ImproveCostEntry entry = list[i];
                    if (entry == null || entry.Item == null || entry.Item.m_itemData == null
                        || entry.Item.m_itemData.m_shared == null || entry.Amount <= 0
                        || string.IsNullOrEmpty(entry.Item.m_itemData.m_shared.m_name))
                    { uniqueAndValid = false; break; }
                    // A duplicate name anywhere in the list sends the whole list to the merge path
                    // below.
                    for (int previous = 0; previous < i; previous++)
                        if (string.Equals(entry.Item.m_itemData.m_shared.m_name,
                            list[previous].Item.m_itemData.m_shared.m_name,
                            StringComparison.Ordinal))
                        { uniqueAndValid = false; break; }
                }
                if (uniqueAndValid) return list;
            }

            List<ImproveCostEntry> result = new List<ImproveCostEntry>();
            Dictionary<string, ImproveCostEntry> byPrefab =
                new Dictionary<string, ImproveCostEntry>(StringComparer.Ordinal);
            for (int i = 0; i < cost.Count; i++)
            {
                ImproveCostEntry source = cost[i];
                if (source == null || source.Item == null || source.Item.m_itemData == null
                    || source.Item.m_itemData.m_shared == null || source.Amount <= 0) continue;
                string prefab = source.Item.m_itemData.m_shared.m_name;
                if (string.IsNullOrEmpty(prefab)) continue;
                ImproveCostEntry existing;
                if (byPrefab.TryGetValue(prefab, out existing)) existing.Amount += source.Amount;
                else
                {
                    ImproveCostEntry copy = new ImproveCostEntry
                    { Item = source.Item, Amount = source.Amount };
                    byPrefab.Add(prefab, copy);
                    result.Add(copy);
                }
            }
            return result;
        }

        /// <summary>
        /// Depends on Normalize having removed null items and shared data, so it dereferences
        /// without checks. Each entry must be fully covered on its own; the first entry that falls
        /// short returns false.
        /// </summary>
        private static bool PlayerInventoryHas(Player player, IList<ImproveCostEntry> normalized)
        {
            if (!player || normalized == null) return false;
            Inventory inventory = player.GetInventory();
            if (inventory == null) return false;
            for (int i = 0; i < normalized.Count; i++)
            {
                ImproveCostEntry entry = normalized[i];
                string prefab = entry.Item.m_itemData.m_shared.m_name;
                if (inventory.CountItems(prefab, -1, true) < entry.Amount) return false;
            }
            return true;
        }

        /// <summary>
        /// Removes entry by entry and confirms that the count dropped by exactly the amount. For
        /// example, 10 before, remove 4, 6 after gives 4, which matches. On a mismatch it returns
        /// false, and entries already removed earlier in the loop are not put back.
        /// </summary>
        private static bool ConsumePlayerInventory(Player player, IList<ImproveCostEntry> normalized)
        {
            if (!PlayerInventoryHas(player, normalized)) return false;
            Inventory inventory = player.GetInventory();
            for (int i = 0; i < normalized.Count; i++)
            {
                ImproveCostEntry entry = normalized[i];
                string prefab = entry.Item.m_itemData.m_shared.m_name;
                int before = inventory.CountItems(prefab, -1, true);
                inventory.RemoveItem(prefab, entry.Amount, -1, true);
                int after = inventory.CountItems(prefab, -1, true);
                if (before - after != entry.Amount)
                {
                    Debug.LogError("[ImproveResources] Exact player-inventory removal failed for '"
                        + prefab + "'. Improve aborted.");
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Free when the player has the no-cost cheat on or the world has the NoCraftCost global
        /// key. ZoneSystem.instance is checked because it can be null.
        /// </summary>
        private static bool IsFree(Player player)
        {
            return player != null && (player.NoCostCheat()
                || (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost)));
        }

        /// <summary>
        /// Suppresses only a repeat of the immediately previous key. A different message in between
        /// lets the earlier one log again.
        /// </summary>
        private static void LogContractDiagnostic(string key, string message, bool warning)
        {
            if (string.Equals(_lastContractDiagnostic, key, StringComparison.Ordinal)) return;
            _lastContractDiagnostic = key;
            if (warning) Debug.LogWarning(message); else Debug.Log(message);
        }

        /// <summary>
        /// Reflection's Invoke wraps exceptions thrown by the target in TargetInvocationException,
        /// so the inner message is reported when there is one.
        /// </summary>
        private static string Unwrap(Exception ex)
        {
            return ex is TargetInvocationException && ex.InnerException != null
                ? ex.InnerException.Message : ex.Message;
        }
    }

    /// <summary>
    /// Talks to another plugin purely through reflection. That plugin's types are found by name in
    /// its assembly, and requirement lists and transactions are built and invoked as plain objects.
    /// </summary>
    internal static class MagicCraftChestBridge
    {
        private const string PluginGuid = "brivovel.beldevio.BrivovelMagicCraftChest";

        /// <summary>
        /// _resolved and _available cache the binding outcome until Refresh. _loggedFailure limits
        /// binding-failure logs to one.
        /// </summary>
        private static bool _resolved;
        private static bool _available;
        private static bool _loggedFailure;
        private static Type _requirementType;
        private static Type _transactionType;
        private static Type _configType;
        private static ConstructorInfo _requirementCtor;
        private static MethodInfo _hasCombinedMaterials;
        private static MethodInfo _tryBegin;
        private static MethodInfo _commit;
        private static MethodInfo _rollback;
        private static PropertyInfo _configuredRange;
        private static PropertyInfo _isEnabled;
        private static Type _requirementListType;

        /// <summary>
        /// Read on every call rather than cached. A plugin entry without a live Instance counts as
        /// not loaded.
        /// </summary>
        internal static bool IsPluginLoaded
        {
            get
            {
                PluginInfo info;
                return Chainloader.PluginInfos.TryGetValue(PluginGuid, out info)
                    && info != null && info.Instance != null;
            }
        }

        /// <summary>
        /// Forces EnsureResolved to bind again on next use, and lets a binding failure be logged
        /// again.
        /// </summary>
        internal static void Refresh()
        {
            _resolved = false;
            _available = false;
            _loggedFailure = false;
        }

        /// <summary>
        /// Needs a current crafting station and asks the plugin whether materials within GetRange
        /// of that station's position cover the list. Disabled config, binding failure, no station
        /// or any exception all yield false.
        /// </summary>
        internal static bool HasResources(Player player, IList<ImproveCostEntry> cost)
        {
            if (!player || cost == null || cost.Count == 0) return false;
            if (!EnsureResolved() || !IsEnabled()) return false;
            CraftingStation station = player.GetCurrentCraftingStation();
            if (station == null) return false;
            object requirements = BuildRequirementList(cost);
            if (requirements == null) return false;
            try
            {
                object available = _hasCombinedMaterials.Invoke(null,
                    new object[] { player, station.transform.position, GetRange(), requirements });
                return available is bool && (bool)available;
            }
            catch (Exception ex)
            {
                LogFailure("availability", ex);
                return false;
            }
        }

        /// <summary>
        /// Opens a transaction with seven arguments. Indexes 5 and 6 are output parameters that
        /// reflection writes back into the arguments array, so they are read only after the call. A
        /// null transaction means rejection: it returns false, and playerOnlyNow tells the caller
        /// to retry from the player inventory.
        /// </summary>
        internal static bool TryConsume(Player player, IList<ImproveCostEntry> cost,
            out bool playerOnlyNow)
        {
            playerOnlyNow = false;
            if (!player || cost == null || cost.Count == 0) return false;
            if (!EnsureResolved() || !IsEnabled()) return false;
            CraftingStation station = player.GetCurrentCraftingStation();
            if (station == null) return false;
            object requirements = BuildRequirementList(cost);
            if (requirements == null) return false;

            object transaction = null;
            try
            {
                object[] arguments = { player, station.transform.position, GetRange(),
                    requirements, station, false, null };
                transaction = _tryBegin.Invoke(null, arguments);
                playerOnlyNow = arguments[5] is bool && (bool)arguments[5];
                if (transaction == null)
                {
                    string reason = arguments[6] as string;
                    // A rejection reason is logged only when the plugin did not fall back to
                    // player-only mode.
                    if (!playerOnlyNow && !string.IsNullOrEmpty(reason))
                        Debug.LogWarning("[ImproveResources] Magic Craft Chest transaction rejected: " + reason);
                    return false;
                }
                // If Commit throws, the catch below rolls back the transaction that TryBegin
                // returned.
                _commit.Invoke(transaction, null);
                return true;
            }
            catch (Exception ex)
            {
                // Rollback runs only when a transaction was actually begun. A rollback failure is
                // logged separately, and the method still returns false.
                if (transaction != null && _rollback != null)
                {
                    try { _rollback.Invoke(transaction, null); }
                    catch (Exception rollbackEx)
                    {
                        Debug.LogError("[ImproveResources] Magic Craft Chest rollback failed after Runeforging transaction error: "
                            + Unwrap(rollbackEx));
                    }
                }
                LogFailure("consume", ex);
                return false;
            }
        }

        /// <summary>
        /// Binds once per Refresh. A missing type or member throws MissingMemberException into the
        /// catch, so a partial binding leaves _available false and nothing else uses the fields.
        /// </summary>
        private static bool EnsureResolved()
        {
            if (_resolved) return _available;
            _resolved = true;
            _available = false;

            PluginInfo info;
            if (!Chainloader.PluginInfos.TryGetValue(PluginGuid, out info)
                || info == null || info.Instance == null) return false;

            try
            {
                Assembly assembly = info.Instance.GetType().Assembly;
                _requirementType = assembly.GetType("BrivovelMagicCraftChest.MaterialRequirement", false);
                _transactionType = assembly.GetType("BrivovelMagicCraftChest.MaterialTransaction", false);
                _configType = assembly.GetType("BrivovelMagicCraftChest.MagicCraftConfig", false);
                if (_requirementType == null || _transactionType == null || _configType == null)
                    throw new MissingMemberException("MagicCraftChest transaction types were not found.");

                BindingFlags staticFlags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
                BindingFlags instanceFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                _requirementCtor = _requirementType.GetConstructor(instanceFlags,
                    null, new Type[] { typeof(string), typeof(int) }, null);
                // The requirement type is known only at runtime, so its List<T> is built by
                // reflection for BuildRequirementList.
                _requirementListType = typeof(List<>).MakeGenericType(_requirementType);
                // Looked up by name only. If the plugin has more than one overload with a name,
                // GetMethod throws AmbiguousMatchException, which the catch logs as a binding
                // failure.
                _hasCombinedMaterials = _transactionType.GetMethod("HasCombinedMaterials", staticFlags);
                _tryBegin = _transactionType.GetMethod("TryBegin", staticFlags);
                _commit = _transactionType.GetMethod("Commit", instanceFlags);
                _rollback = _transactionType.GetMethod("Rollback", instanceFlags);
                _configuredRange = _configType.GetProperty("ConfiguredRange", staticFlags);
                _isEnabled = _configType.GetProperty("IsEnabled", staticFlags);

                if (_requirementCtor == null || _hasCombinedMaterials == null || _tryBegin == null
                    || _commit == null || _rollback == null || _configuredRange == null || _isEnabled == null)
                    throw new MissingMemberException("MagicCraftChest transaction contract is incomplete.");

                _available = true;
                Debug.Log("[ImproveResources] BrivovelMagicCraftChest transaction provider detected. "
                    + "Runeforging will use its native safe transaction engine.");
                return true;
            }
            catch (Exception ex)
            {
                LogFailure("binding", ex);
                return false;
            }
        }

        /// <summary>
        /// Uses the same validity filter as Normalize and passes each item name and amount to the
        /// plugin's constructor. If every entry is invalid, it returns an empty list, not null.
        /// </summary>
        private static object BuildRequirementList(IList<ImproveCostEntry> cost)
        {
            IList target = Activator.CreateInstance(_requirementListType) as IList;
            if (target == null) return null;
            for (int i = 0; i < cost.Count; i++)
            {
                ImproveCostEntry entry = cost[i];
                if (entry == null || entry.Item == null || entry.Item.m_itemData == null
                    || entry.Item.m_itemData.m_shared == null || entry.Amount <= 0) continue;
                string prefabName = entry.Item.m_itemData.m_shared.m_name;
                if (string.IsNullOrEmpty(prefabName)) continue;
                target.Add(_requirementCtor.Invoke(new object[] { prefabName, entry.Amount }));
            }
            return target;
        }

        /// <summary>
        /// A value that is not a bool counts as enabled, while a getter that throws counts as
        /// disabled.
        /// </summary>
        private static bool IsEnabled()
        {
            try
            {
                object value = _isEnabled.GetValue(null, null);
                return !(value is bool) || (bool)value;
            }
            catch { return false; }
        }

        /// <summary>
        /// Accepts a float or double setting. Any other type or an exception falls back to 20.
        /// </summary>
        private static float GetRange()
        {
            try
            {
                object value = _configuredRange.GetValue(null, null);
                if (value is float) return (float)value;
                if (value is double) return (float)(double)value;
            }
            catch { }
            return 20f;
        }

        /// <summary>
        /// Binding failures are logged once until Refresh; availability and consume failures are
        /// logged every time.
        /// </summary>
        private static void LogFailure(string phase, Exception ex)
        {
            if (_loggedFailure && string.Equals(phase, "binding", StringComparison.Ordinal)) return;
            if (string.Equals(phase, "binding", StringComparison.Ordinal)) _loggedFailure = true;
            Debug.LogError("[ImproveResources] Magic Craft Chest " + phase
                + " integration failed closed: " + Unwrap(ex));
        }

        private static string Unwrap(Exception ex)
        {
            return ex is TargetInvocationException && ex.InnerException != null
                ? ex.InnerException.Message : ex.Message;
        }
    }
}
