/*
 * Keeps the Runeforging level and accumulator as one string in the player's m_customData and
 * reconciles it with the native backing skill. During loading, CaptureNativeLoadSnapshot records
 * the native values per Player. RestoreAfterPlayerLoad then seeds the stored state from that
 * snapshot, or from the current native skill, when no state can be read. It then drops the
 * snapshot and copies the stored state into the native skill. Harmony patches on Player.Save,
 * Skills.LowerAllSkills and Skills.ResetSkill choose a direction. When
 * SkillsReworkedDisplayCompat.IsActive, stored state is pushed into the native skill; otherwise
 * the native values are captured into storage.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using QuanoTia.Compatibility;
using HarmonyLib;
using UnityEngine;

namespace QuanoTia.Runeforging
{
    internal static class RuneforgingSkillPersistence
    {
        /// <summary>
        /// The stored value has the form "level|accumulator", with both floats written round-trip
        /// in the invariant culture, e.g. "42.5|3.25".
        /// </summary>
        private const string StateKey = "BRIVOVEL_RUNEFORGING_SKILL_STATE_V1";
        /// <summary>
        /// Looked up once; if the field is absent, GetCustomData returns null and every read and
        /// write here does nothing.
        /// </summary>
        private static readonly FieldInfo FI_PlayerCustomData = AccessTools.Field(typeof(Player), "m_customData");

        /// <summary>
        /// Native skill values captured for one Player before its saved
        /// extension value is loaded.
        /// </summary>
        private struct NativeLoadSnapshot
        {
            internal float Level;
            internal float Accumulator;
        }

        /// <summary>
        /// Pending pre-load snapshots, removed once the player finishes loading.
        /// </summary>
        private static readonly Dictionary<Player, NativeLoadSnapshot> PendingNativeLoad = new Dictionary<Player, NativeLoadSnapshot>();


        /// <summary>
        /// Reads the stored level clamped to 0..100 without touching the native skill; returns
        /// false with level 0 when no valid state is stored.
        /// </summary>
        internal static bool TryGetAuthoritativeLevel(Player player, out float level)
        {
            level = 0f;
            float unusedAccumulator;
            if (!TryReadState(player, out level, out unusedAccumulator))
                return false;

            level = Mathf.Clamp(level, 0f, 100f);
            return true;
        }

        /// <summary>
        /// Capture the native skill values before the saved extension value is read.
        /// </summary>
        internal static void CaptureNativeLoadSnapshot(Player player)
        {
            if (player == null)
                return;

            // A second capture for the same player before restore overwrites the first snapshot.
            if (!RuneforgingSkillSystem.TryGetBackingSkill(player, createIfMissing: true, out Skills.Skill native) ||
                native == null)
                return;

            PendingNativeLoad[player] = new NativeLoadSnapshot
            {
                Level = native.m_level,
                Accumulator = native.m_accumulator
            };
        }

        /// <summary>
        /// Seeds storage from the current native values only when no readable state exists, so a
        /// valid stored state is never overwritten here.
        /// </summary>
        internal static void AdoptNativeIfMissing(Player player)
        {
            if (player == null)
                return;

            if (TryReadState(player, out float ignoredLevel, out float ignoredAccumulator))
                return;

            if (!RuneforgingSkillSystem.TryGetBackingSkill(player, createIfMissing: true, out Skills.Skill native) ||
                native == null)
                return;

            WriteState(player, native.m_level, native.m_accumulator);
        }


        /// <summary>
        /// Final player-load policy.
        ///
        /// If no readable extension value exists, the captured native snapshot
        /// (or the current native skill) is written as the state. The stored
        /// state is then applied to the native skill.
        /// </summary>
        internal static void RestoreAfterPlayerLoad(Player player)
        {
            if (player == null)
                return;

            bool loaded = TryReadState(player, out float level, out float accumulator);
            if (!loaded)
            {
                // When both exist, the snapshot taken before loading is used in preference to the
                // native skill's current values.
                if (PendingNativeLoad.TryGetValue(player, out NativeLoadSnapshot native))
                {
                    WriteState(player, native.Level, native.Accumulator);
                }
                else
                {
                    AdoptNativeIfMissing(player);
                }
            }

            // Removed whether or not it was used, so each snapshot serves at most one load.
            PendingNativeLoad.Remove(player);
            RestoreAuthoritativeToNative(player);
        }

        /// <summary>
        /// Call before changing the skill: storage is seeded if empty, then the native skill is set
        /// to match it, so the change starts from the stored values.
        /// </summary>
        internal static void PrepareOwnedMutation(Player player)
        {
            if (player == null)
                return;

            AdoptNativeIfMissing(player);
            RestoreAuthoritativeToNative(player);
        }

        /// <summary>
        /// Copies native values into storage, the reverse of RestoreAuthoritativeToNative; with
        /// createIfMissing false, nothing is written when the backing skill can't be found.
        /// </summary>
        internal static void CaptureOwnedState(Player player)
        {
            if (player == null)
                return;

            if (!RuneforgingSkillSystem.TryGetBackingSkill(player, createIfMissing: false, out Skills.Skill skill) ||
                skill == null)
                return;

            WriteState(player, skill.m_level, skill.m_accumulator);
        }

        /// <summary>
        /// Applies the stored extension state to the native backing skill.
        /// </summary>
        internal static void RestoreAuthoritativeToNative(Player player)
        {
            if (player == null)
                return;

            if (!TryReadState(player, out float level, out float accumulator))
                return;

            if (!RuneforgingSkillSystem.TryGetBackingSkill(player, createIfMissing: true, out Skills.Skill native) ||
                native == null)
                return;

            // Clamped on apply whatever the stored text held; e.g. a stored "120|-5" parses fine
            // and becomes level 100 with accumulator 0.
            native.m_level = Mathf.Clamp(level, 0f, 100f);
            native.m_accumulator = Mathf.Max(0f, accumulator);
        }

        // --- Reflection-level access to Player.m_customData ---

        private static IDictionary GetCustomData(Player player)
        {
            if (player == null || FI_PlayerCustomData == null)
                return null;
            // A reflection failure or a value that is not an IDictionary counts as no storage.
            try { return FI_PlayerCustomData.GetValue(player) as IDictionary; }
            catch { return null; }
        }

        private static void WriteState(Player player, float level, float accumulator)
        {
            // A non-finite level cancels the whole write and keeps any earlier state, while a
            // non-finite accumulator is written as 0.
            if (float.IsNaN(level) || float.IsInfinity(level))
                return;

            if (float.IsNaN(accumulator) || float.IsInfinity(accumulator))
                accumulator = 0f;

            IDictionary customData = GetCustomData(player);
            if (customData == null)
                return;

            // Example: level 150 and accumulator -2 are stored as "100|0".
            customData[StateKey] = Mathf.Clamp(level, 0f, 100f)
                .ToString("R", CultureInfo.InvariantCulture) + "|" +
                Mathf.Max(0f, accumulator)
                .ToString("R", CultureInfo.InvariantCulture);
        }

        private static bool TryReadState(Player player, out float level, out float accumulator)
        {
            level = 0f;
            accumulator = 0f;

            IDictionary customData = GetCustomData(player);
            if (customData == null)
                return false;

            object raw;
            // A lookup that throws is treated as no stored state.
            try { raw = customData[StateKey]; }
            catch { return false; }

            if (raw == null)
                return false;

            string value = raw.ToString();
            if (string.IsNullOrEmpty(value))
                return false;

            int separatorIndex = value.IndexOf('|');
            // There must be text on both sides of the first '|': "|5" and "5|" are both rejected.
            if (separatorIndex <= 0 || separatorIndex >= value.Length - 1)
                return false;

            if (!float.TryParse(value.Substring(0, separatorIndex),
                NumberStyles.Float, CultureInfo.InvariantCulture, out float parsedLevel))
                return false;

            if (!float.TryParse(value.Substring(separatorIndex + 1),
                NumberStyles.Float, CultureInfo.InvariantCulture, out float parsedAccumulator))
                return false;

            // NumberStyles.Float accepts the NaN and Infinity symbols, so a non-finite level
            // rejects the state, while a non-finite accumulator is kept as 0.
            if (float.IsNaN(parsedLevel) || float.IsInfinity(parsedLevel))
                return false;

            if (float.IsNaN(parsedAccumulator) || float.IsInfinity(parsedAccumulator))
                parsedAccumulator = 0f;

            level = parsedLevel;
            accumulator = parsedAccumulator;
        return true;
    }

    // --- Pre-save state sync ---

        [HarmonyPatch(typeof(Player), nameof(Player.Save), typeof(ZPackage))]
        private static class Player_Save_RuneforgingState_Patch
        {
            /// <summary>
            /// High priority runs this before lower-priority Save prefixes, so storage and the
            /// native skill agree before the player data is written.
            /// </summary>
            [HarmonyPrefix]
            [HarmonyPriority(Priority.High)]
            private static void Prefix(Player __instance)
            {
                if (SkillsReworkedDisplayCompat.IsActive)
                {
                    RuneforgingSkillPersistence.AdoptNativeIfMissing(__instance);
                    RuneforgingSkillPersistence.RestoreAuthoritativeToNative(__instance);
                }
                else
                {
                    RuneforgingSkillPersistence.CaptureOwnedState(__instance);
                }
            }
        }

        /// <summary>
        /// Keeps the stored state and the native skill in step after
        /// Skills.LowerAllSkills.
        /// </summary>
        [HarmonyPatch(typeof(Skills), nameof(Skills.LowerAllSkills), typeof(float))]
    private static class Skills_LowerAllSkills_RuneforgingState_Patch
    {
        /// <summary>
        /// Priority.Last runs after other postfixes. With the compat flag set, this puts the stored
        /// values back into the native skill after the lowering; otherwise the lowered native
        /// values become the stored state.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(Skills __instance)
        {
            Player player = RuneforgingSkillSystem.ResolvePlayer(__instance);
            if (player == null)
                return;

            if (SkillsReworkedDisplayCompat.IsActive)
            {
                RuneforgingSkillPersistence.RestoreAuthoritativeToNative(player);
            }
            else
            {
                RuneforgingSkillPersistence.CaptureOwnedState(player);
            }
        }
    }

        [HarmonyPatch(typeof(Skills), nameof(Skills.ResetSkill), typeof(Skills.SkillType))]
        private static class Skills_ResetSkill_RuneforgingState_Patch
        {
            [HarmonyPostfix]
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(Skills __instance, Skills.SkillType skillType)
            {
                // Resets of any other skill type are left alone.
                if (!RuneforgingSkillSystem.IsRuneforging(skillType))
                    return;

                Player player = RuneforgingSkillSystem.ResolvePlayer(__instance);
                if (player == null)
                    return;

                if (SkillsReworkedDisplayCompat.IsActive)
                {
                    RuneforgingSkillPersistence.RestoreAuthoritativeToNative(player);
                }
                else
                {
                    RuneforgingSkillPersistence.CaptureOwnedState(player);
                }
            }
        }
    }
}
