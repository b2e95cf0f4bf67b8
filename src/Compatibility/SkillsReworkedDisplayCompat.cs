/*
 * Detects an optional external skills plugin and, when it is found, patches its static
 * skill-management predicate so that it answers false for the Runeforging skill only.
 * ResolvePresence caches whether the plugin is loaded and which assembly holds it. It checks the
 * BepInEx plugin table first and then scans loaded assembly names. Warmup needs a Harmony
 * instance: it finds the predicate by reflection and installs the prefix once, recording each
 * outcome as readable text in BindingStatus. IsActive can be read before Warmup, in which case it
 * resolves presence lazily.
 */
using System;
using QuanoTia.Runeforging;
using BepInEx.Bootstrap;
using HarmonyLib;

namespace QuanoTia.Compatibility
{
    /// <summary>
    ///     SkillsReworked owns optional attribute-overflow speed bonuses for managed skills. This narrow
    ///     override declines only the Runeforging skill to those systems. Runeforging keeps its
    ///     independent ItemRarity progression, and every other skill continues through SkillsReworked
    ///     unchanged. The prefix is installed only when the mod is actually present.
    /// </summary>
    internal static class SkillsReworkedDisplayCompat
    {
        internal const string PluginGuid = "M2Valheim.SkillsReworked";

        /// <summary>
        /// Set once presence has been checked, so IsActive reuses the cached s_isActive until
        /// Warmup forces a new check.
        /// </summary>
        private static bool s_presenceResolved;
        private static bool s_isActive;
        internal static bool IsActive
        {
            get
            {
                ResolvePresence();
                return s_isActive;
            }
        }

        /// <summary>
        /// Assembly searched for the predicate. It stays null when the table entry has no instance
        /// and no loaded assembly name matches.
        /// </summary>
        private static System.Reflection.Assembly s_assembly;
        /// <summary>
        /// Prevents patching the same target twice when Warmup runs more than once. Once set, later
        /// Warmup calls return early and the success status is kept.
        /// </summary>
        private static bool s_managementOverrideInstalled;
        private static string s_status = "not checked";

        internal static string BindingStatus
        {
            get { return s_status; }
        }

        internal static void Warmup(Harmony harmony)
        {
            ResolvePresence(true);
            if (!s_isActive)
            {
                s_status = "SkillsReworked not loaded";
                return;
            }

            if (harmony == null)
            {
                s_status = "SkillsReworked detected; Harmony unavailable";
                return;
            }

            if (s_managementOverrideInstalled) return;

            System.Reflection.MethodInfo target = FindIsManagedSkillMethod(s_assembly);
            if (target == null)
            {
                s_status = "SkillsReworked detected; IsManagedSkill capability not found";
                return;
            }

            System.Reflection.MethodInfo prefix = AccessTools.Method(typeof(SkillsReworkedDisplayCompat), nameof(SkillsReworkedIsManagedSkillPrefix));
            if (prefix == null)
            {
                s_status = "SkillsReworked detected; ownership prefix unavailable";
                return;
            }

            try
            {
                HarmonyMethod harmonyPrefix = new HarmonyMethod(prefix);
                // 800 equals Harmony's Priority.First, so this prefix is ordered ahead of
                // lower-priority prefixes on the same method.
                harmonyPrefix.priority = 800;
                harmony.Patch(target, prefix: harmonyPrefix);
                s_managementOverrideInstalled = true;
                s_status = "SkillsReworked display active; Runeforging progression remains ItemRarity-owned";
            }
            catch (Exception e)
            {
                s_status = "SkillsReworked detected; ownership override failed: " + e.GetBaseException().Message;
            }
        }

        /// <summary>
        /// __0 binds the patched method's first argument by position, so the parameter's name in
        /// the external assembly does not matter. For any other skill it returns true and the
        /// original predicate decides. For Runeforging the result is forced to false and the
        /// original body is skipped.
        /// </summary>
        private static bool SkillsReworkedIsManagedSkillPrefix(Skills.SkillType __0, ref bool __result)
        {
            if (!RuneforgingSkillSystem.IsRuneforging(__0)) return true;
            __result = false;
            return false;
        }

        private static void ResolvePresence(bool force = false)
        {
            if (s_presenceResolved && !force) return;

            s_presenceResolved = true;
            // State is reset before searching, so a forced re-check that finds nothing reports
            // inactive instead of keeping an earlier result.
            s_isActive = false;
            s_assembly = null;
            try
            {
                // A table entry alone marks the plugin active. Its assembly is taken from the
                // running instance when there is one; otherwise the name scan below still runs.
                if (Chainloader.PluginInfos.TryGetValue(PluginGuid, out BepInEx.PluginInfo info) && info != null)
                {
                    s_isActive = true;
                    if (info.Instance != null) s_assembly = info.Instance.GetType().Assembly;
                }

                if (s_assembly == null)
                {
                    System.Reflection.Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
                    for (int i = 0; i < assemblies.Length; i++)
                    {
                        System.Reflection.Assembly assembly = assemblies[i];
                        if (assembly == null)
                        {
                            continue;
                        }

                        string name = string.Empty;
                        try { name = assembly.GetName().Name ?? string.Empty; } catch { }
                        // Any loaded assembly whose name contains this text, ignoring case, counts
                        // as the plugin and sets s_isActive even without a table entry. The first
                        // match wins.
                        if (name.IndexOf("SkillsReworked", StringComparison.OrdinalIgnoreCase) < 0)
                        {
                            continue;
                        }

                        s_assembly = assembly;
                        s_isActive = true;
                        break;
                    }
                }
            }
            catch
            {
                // Absence or a reflection failure means no external coordination capability is present.
            }
        }

        /// <summary>
        /// Finds the service type by its full name, or else any type with the same simple name. It
        /// then returns the first static method, trying the names in expectedNames order, whose
        /// shape is bool (SkillType). Returns null on a null assembly, a missing type or method, or
        /// a reflection failure.
        /// </summary>
        private static System.Reflection.MethodInfo FindIsManagedSkillMethod(System.Reflection.Assembly assembly)
        {
            if (assembly == null) return null;

            Type serviceType = null;
            try
            {
                serviceType = assembly.GetType("SkillsReworked.Systems.Attributes.AttributeMappingService", false);
                if (serviceType == null)
                {
                    Type[] assemblyTypes = assembly.GetTypes();
                    for (int i = 0; i < assemblyTypes.Length; i++)
                    {
                        Type candidate = assemblyTypes[i];
                        if (candidate == null) continue;
                        if (!string.Equals(candidate.Name, "AttributeMappingService", StringComparison.Ordinal)) continue;
                        serviceType = candidate;
                        break;
                    }
                }
            }
            catch (System.Reflection.ReflectionTypeLoadException ex)
            {
                // The exception still carries the types that did load, with null in place of the
                // failed ones, so the search continues over those.
                Type[] loadable = ex.Types;
                if (loadable != null)
                {
                    for (int i = 0; i < loadable.Length; i++)
                    {
                        Type candidate = loadable[i];
                        if (candidate == null || !string.Equals(candidate.Name, "AttributeMappingService", StringComparison.Ordinal)) continue;
                        serviceType = candidate;
                        break;
                    }
                }
            }
            catch
            {
                return null;
            }
            if (serviceType == null) return null;

            const System.Reflection.BindingFlags Flags = System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;
            string[] expectedNames = { "IsManagedSkill", "IsManaged", "ManagesSkill" };
            for (int n = 0; n < expectedNames.Length; n++)
            {
                System.Reflection.MethodInfo[] methods;
                try
                {
                    methods = serviceType.GetMethods(Flags);
                }
                catch
                {
                    return null;
                }

                for (int m = 0; m < methods.Length; m++)
                {
                    System.Reflection.MethodInfo candidate = methods[m];
                    if (candidate == null || candidate.Name != expectedNames[n] || candidate.ReturnType != typeof(bool)) continue;
                    System.Reflection.ParameterInfo[] parameters = candidate.GetParameters();
                    // The overflow-routing predicate receives the SkillType and no mutable skill instance.
                    if (parameters.Length == 1 && parameters[0].ParameterType == typeof(Skills.SkillType)) return candidate;
                }
            }

            return null;
        }
    }
}
