/*
 * Registers a custom skill type with the game's skill system and keeps it present and correctly
 * leveled, with or without the SkillsReworked plugin active. Entry points call
 * EnsureDefsInSkillsList and then EnsureSkillSeeded, so that the skill definition sits in the
 * Skills list and a backing Skill sits in the private m_skillData map before any read or write.
 * Level reads prefer RuneforgingSkillPersistence's authoritative level and fall back to the
 * backing Skill. Writes are bracketed by PrepareOwnedMutation and CaptureOwnedState. Harmony
 * patches apply the same rules to game calls, load order, the skills panel and the
 * raiseskill/resetskill console commands.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using QuanoTia.Compatibility;

namespace QuanoTia.Runeforging
{
/// <summary>
/// Static facade with no instance state of its own; the only shared mutable state here is the
/// ByAlias map, and the reflection handles are resolved once when the type initializes.
/// </summary>
public static class RuneforgingSkillSystem
{
    public static Skills.SkillType SkillType
    {
        // Read from the singleton on every access rather than cached, so it follows whatever value
        // RuneforgingSkill holds at call time.
        get { return RuneforgingSkill.Instance.SkillType; }
    }

    public static void Initialize()
    {
        // Clearing first lets Initialize run more than once without stale keys; AddAlias keeps the
        // first mapping for a key, so the list order decides which wins on collisions.
        ByAlias.Clear();
        AddAlias(RuneforgingSkill.InternalKey, SkillType);
        AddAlias("rune forging", SkillType);
        AddAlias("runeforge",    SkillType);

        // SanitizeKey strips the underscore, so a type value of 7 is stored as "skill7" and
        // matches both "skill_7" and "skill7" typed at the console.
        AddAlias("skill_" + ((int)SkillType).ToString(), SkillType);
        AddAlias(RuneforgingSkill.EnglishName, SkillType);

        Player player = Player.m_localPlayer;
        // The local player may not exist yet during early startup; in that case the definition is
        // added later by the Skills and Player Awake patches instead.
        if (player != null && player.GetSkills() != null)
            EnsureDefsInSkillsList(player.GetSkills(), forceRefresh: true);
    }

    public static bool IsRuneforging(Skills.SkillType type) => type == SkillType;

    /// <summary>
    /// Returns 0 for a missing player or Skills, otherwise 0 to 100; seeding runs first so the
    /// fallback lookup below has an entry to find.
    /// </summary>
    public static float GetSkillLevel(Player player)
    {
        if (player == null || player.GetSkills() == null)
            return 0f;

        var skills = player.GetSkills();
        EnsureDefsInSkillsList(skills, forceRefresh: true);
        EnsureSkillSeeded(skills, SkillType);

        // A persisted level takes precedence over the live backing value, matching what the
        // GetSkillLevel authority patch returns to game code.
        if (RuneforgingSkillPersistence.TryGetAuthoritativeLevel(player, out float persistedLevel))
            return persistedLevel;

        // Runeforging-specific fallback: direct backing lookup, no createIfMissing
        // side effects.
        return TryGetBackingSkill(skills, createIfMissing: false, out var backing) && backing != null
            ? Mathf.Clamp(backing.m_level, 0f, 100f)
            : 0f;
    }

    /// <summary>
    /// Linear mapping from level to factor, e.g. level 45 gives 0.45; levels outside 0..100 are
    /// clamped to 0 or 1.
    /// </summary>
    public static float GetSkillFactor(Player player)
    {
        return Mathf.Clamp01(GetSkillLevel(player) / 100f);
    }

    /// <summary>
    /// Non-positive amounts and missing skills are ignored; the amount is first scaled by
    /// status-effect modifiers and dropped if that yields zero.
    /// </summary>
    public static void Raise(Player player, float amount)
    {
        if (player == null || amount <= 0f)
            return;

        var skills = player.GetSkills();
        if (skills == null) return;

        EnsureDefsInSkillsList(skills, forceRefresh: true);
        EnsureSkillSeeded(skills, SkillType);

        float effectiveAmount = ApplyRaiseSkillModifiers(player, amount);
        if (effectiveAmount <= 0f)
            return;

        // Inactive path: keep native accumulator growth and level-up notifications.
        if (!SkillsReworkedDisplayCompat.IsActive)
        {
            // Goes through the game's own RaiseSkill; persistence is captured afterwards so the
            // stored state reflects the new level and accumulator.
            skills.RaiseSkill(SkillType, effectiveAmount);
            RuneforgingSkillPersistence.CaptureOwnedState(player);
            return;
        }

        // SkillsRework-active path: raise the RUNEFORGING backing skill directly.
        // Vanilla Skill.Raise() progresses accumulator/actual level, and Player is only notified here.
        RuneforgingSkillPersistence.PrepareOwnedMutation(player);

        // With createIfMissing the backing Skill is seeded if absent; if it still cannot be
        // obtained the raise is abandoned after PrepareOwnedMutation has already run.
        if (!TryGetBackingSkill(skills, createIfMissing: true, out var backingSkill) || backingSkill == null)
            return;

        // Capture happens whether or not a level was gained, so accumulator progress is stored
        // too; the level-up notification is sent only on a visible level change.
        bool leveled = RaiseBackingSkillDirect(backingSkill, effectiveAmount);
        RuneforgingSkillPersistence.CaptureOwnedState(player);
        if (leveled)
            NotifySkillLevelup(player, backingSkill.m_level);
    }

    /// <summary>
    /// Lets active status effects scale the gain through SEMan.ModifyRaiseSkill, starting from a
    /// neutral multiplier of 1; e.g. amount 2 with a modifier of 1.5 gives 3.
    /// </summary>
    private static float ApplyRaiseSkillModifiers(Player player, float amount)
    {
        if (player == null || amount <= 0f)
            return 0f;

        float modifier = 1f;

        try
        {
            var seMan = player.GetSEMan();
            seMan?.ModifyRaiseSkill(SkillType, ref modifier);
        }
        catch
        {
            // Any failure inside the status-effect code falls back to an unmodified gain instead
            // of aborting the raise.
            modifier = 1f;
        }

        if (float.IsNaN(modifier) || float.IsInfinity(modifier))
            modifier = 1f;

        // A NaN or infinite product returns the raw amount; a negative modifier, e.g. -1 on amount
        // 2, is floored to 0, which makes Raise return early.
        float result = amount * modifier;
        if (float.IsNaN(result) || float.IsInfinity(result))
            return amount;

        return Mathf.Max(0f, result);
    }

    /// <summary>
    /// Prefers the owner stored in the Skills' private m_player field; if that is unavailable, it
    /// returns the local player only when that player owns this exact Skills instance, otherwise
    /// null.
    /// </summary>
    internal static Player ResolvePlayer(Skills skills)
    {
        if (skills == null)
            return null;

        try
        {
            if (FI_Player != null && FI_Player.GetValue(skills) is Player owner && owner != null)
                return owner;
        }
        catch { }

        var local = Player.m_localPlayer;
        return local != null && local.GetSkills() == skills ? local : null;
    }

    internal static bool TryGetBackingSkill(Player player, bool createIfMissing, out Skills.Skill skill)
    {
        skill = null;
        if (player == null) return false;
        return TryGetBackingSkill(player.GetSkills(), createIfMissing, out skill);
    }

    /// <summary>
    /// Returns true only with a non-null Skill for this skill type; a missing or unreadable
    /// m_skillData map returns false without throwing.
    /// </summary>
    internal static bool TryGetBackingSkill(Skills skills, bool createIfMissing, out Skills.Skill skill)
    {
        skill = null;
        if (skills == null || FI_SkillData == null) return false;

        Dictionary<Skills.SkillType, Skills.Skill> map;
        try
        {
            map = FI_SkillData.GetValue(skills) as Dictionary<Skills.SkillType, Skills.Skill>;
        }
        catch
        {
            return false;
        }
        if (map == null) return false;

        if (map.TryGetValue(SkillType, out skill) && skill != null)
            return true;

        if (!createIfMissing)
            return false;

        // Seeding may add the entry through the game's GetSkill, so the map is read again
        // afterwards rather than reusing the earlier reference.
        EnsureDefsInSkillsList(skills, forceRefresh: true);
        EnsureSkillSeeded(skills, SkillType);

        try
        {
            map = FI_SkillData.GetValue(skills) as Dictionary<Skills.SkillType, Skills.Skill>;
        }
        catch
        {
            return false;
        }

        return map != null && map.TryGetValue(SkillType, out skill) && skill != null;
    }

    /// <summary>
    /// Calls the private Skill.Raise through reflection; a missing method, a non-bool result or an
    /// exception all count as no level-up.
    /// </summary>
    private static bool RaiseBackingSkillDirect(Skills.Skill skill, float amount)
    {
        if (skill == null || amount <= 0f)
            return false;

        if (MI_SkillRaise == null)
            return false;

        try
        {
            // Returns true when the actual (integer) level visibly leveled this frame.
            object result = MI_SkillRaise.Invoke(skill, new object[] { amount });
            return result is bool b && b;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// OnSkillLevelup is looked up by name only, so its parameters are checked here and the call is
    /// skipped unless it takes exactly (SkillType, float).
    /// </summary>
    private static void NotifySkillLevelup(Player player, float level)
    {
        if (player == null || MI_PlayerOnSkillLevelup == null)
            return;

        try
        {
            var pars = MI_PlayerOnSkillLevelup.GetParameters();
            if (pars.Length == 2 &&
                pars[0].ParameterType == typeof(Skills.SkillType) &&
                pars[1].ParameterType == typeof(float))
            {
                MI_PlayerOnSkillLevelup.Invoke(player, new object[] { SkillType, level });
            }
        }
        catch { }
    }

    // -------------------------------------------------------------------------
    // Internals
    // -------------------------------------------------------------------------

    private static readonly Dictionary<string, Skills.SkillType> ByAlias = new Dictionary<string, Skills.SkillType>();

    /// <summary>
    /// Each handle is null if the member cannot be found, and every user checks for null before
    /// use, so a missing member disables that path instead of throwing at type load.
    /// </summary>
    private static readonly FieldInfo  FI_SkillData = AccessTools.Field(typeof(Skills),       "m_skillData");
    private static readonly FieldInfo  FI_Player    = AccessTools.Field(typeof(Skills),       "m_player");
    private static readonly MethodInfo MI_GetSkill  = AccessTools.Method(typeof(Skills),       "GetSkill",          new Type[] { typeof(Skills.SkillType) });
    private static readonly MethodInfo MI_SkillRaise = AccessTools.Method(typeof(Skills.Skill), "Raise",             new Type[] { typeof(float) });
    private static readonly MethodInfo MI_PlayerOnSkillLevelup = AccessTools.Method(typeof(Player), "OnSkillLevelup");

    /// <summary>
    /// Blank or empty keys after sanitizing are dropped; a duplicate key keeps its first skill
    /// type.
    /// </summary>
    private static void AddAlias(string raw, Skills.SkillType type)
    {
        string key = SanitizeKey(raw);
        if (string.IsNullOrEmpty(key)) return;
        if (!ByAlias.ContainsKey(key))
            ByAlias.Add(key, type);
    }

    /// <summary>
    /// Normalizes console input so spacing, case, '$', '-' and '_' do not matter, e.g. "
    /// Rune-Forging " becomes "runeforging".
    /// </summary>
    private static string SanitizeKey(string value)
    {
        if (string.IsNullOrEmpty(value)) return string.Empty;
        value = value.Trim().ToLowerInvariant();
        value = value.Replace("$", string.Empty);
        value = value.Replace(" ", string.Empty);
        value = value.Replace("-", string.Empty);
        value = value.Replace("_", string.Empty);
        return value;
    }

    /// <summary>
    /// A missing definition is appended already filled in and the method returns; an existing one
    /// is overwritten with current values only when forceRefresh is set.
    /// </summary>
    private static void EnsureDefsInSkillsList(Skills skills, bool forceRefresh = false)
    {
        if (skills == null || skills.m_skills == null)
            return;

        var existing = FindRuneforgingSkillDef(skills);
        if (existing == null)
        {
            skills.m_skills.Add(CreateRuneforgingSkillDef());
            return;
        }

        if (forceRefresh)
            ApplyRuneforgingSkillDef(existing);
    }

    /// <summary>
    /// Linear scan that returns the first definition for this skill type, skipping null entries.
    /// </summary>
    private static Skills.SkillDef FindRuneforgingSkillDef(Skills skills)
    {
        if (skills == null || skills.m_skills == null)
            return null;

        for (int i = 0; i < skills.m_skills.Count; i++)
        {
            var def = skills.m_skills[i];
            if (def != null && def.m_skill == SkillType)
                return def;
        }
        return null;
    }

    private static Skills.SkillDef CreateRuneforgingSkillDef()
    {
        var def = new Skills.SkillDef();
        ApplyRuneforgingSkillDef(def);
        return def;
    }

    /// <summary>
    /// Also called on definitions the game already holds, so each refresh rewrites the type, icon,
    /// description token and increase step in place.
    /// </summary>
    private static void ApplyRuneforgingSkillDef(Skills.SkillDef def)
    {
        if (def == null)
            return;

        var skill = RuneforgingSkill.Instance;
        def.m_skill = skill.SkillType;
        def.m_icon = skill.Icon;
        def.m_description = RuneforgingSkill.DescToken;
        // The increment is read from the live runtime step on every call,
        // never a creation-time constant.
        def.m_increseStep = RarityProgression.RuntimeSkillIncreaseStep;
    }

    /// <summary>
    /// Does nothing when the map already has the type. Otherwise it adds the definition and then
    /// lets the game's GetSkill create the entry, using a direct map write only if that method
    /// cannot be found.
    /// </summary>
    private static void EnsureSkillSeeded(Skills skills, Skills.SkillType type)
    {
        if (skills == null || FI_SkillData == null)
            return;

        var map = FI_SkillData.GetValue(skills) as Dictionary<Skills.SkillType, Skills.Skill>;
        if (map == null) return;
        if (map.ContainsKey(type)) return;

        EnsureDefsInSkillsList(skills, forceRefresh: true);

        if (MI_GetSkill != null)
        {
            MI_GetSkill.Invoke(skills, new object[] { type });
            return;
        }

        // The map is a reference held by Skills, so the SetValue call writes back the same
        // instance.
        map[type] = new Skills.Skill(CreateRuneforgingSkillDef());
        FI_SkillData.SetValue(skills, map);
    }

    /// <summary>
    /// Same define-then-seed sequence used elsewhere, bundled for the Player.Load postfix.
    /// </summary>
    private static void EnsureAllSeeded(Player player)
    {
        if (player == null) return;
        var skills = player.GetSkills();
        if (skills == null) return;
        EnsureDefsInSkillsList(skills, forceRefresh: true);
        EnsureSkillSeeded(skills, SkillType);
    }

    private static TMP_Text FindSkillNameText(GameObject element)
    {
        if (element == null) return null;
        // Rows are searched depth-first for children named "name" and "icon"; a row lacking either
        // yields null and is left alone by the dialog patch.
        var nameT = Utils.FindChild(element.transform, "name", Utils.IterativeSearchType.DepthFirst);
        return nameT == null ? null : nameT.GetComponent<TMP_Text>();
    }

    private static Image FindSkillIcon(GameObject element)
    {
        if (element == null) return null;
        var iconT = Utils.FindChild(element.transform, "icon", Utils.IterativeSearchType.DepthFirst);
        return iconT == null ? null : iconT.GetComponent<Image>();
    }

    /// <summary>
    /// Matches a row whose text contains the numeric skill type, the internal key or the lowercased
    /// English name, i.e. a row the game could not label on its own.
    /// </summary>
    private static bool IsRuneforgingSkillRow(string text)
    {
        if (string.IsNullOrEmpty(text)) return false;
        string lower = text.ToLowerInvariant();
        return lower.Contains(((int)SkillType).ToString()) ||
               lower.Contains(RuneforgingSkill.InternalKey) ||
               lower.Contains(RuneforgingSkill.EnglishName.ToLowerInvariant());
    }

    // =========================================================================
    // Harmony patches
    // =========================================================================

    [HarmonyPatch(typeof(Skills), "IsSkillValid")]
    private static class Skills_IsSkillValid_Patch
    {
        /// <summary>
        /// Reports the custom type as valid so game code that checks IsSkillValid accepts it; all
        /// other types go to the original.
        /// </summary>
        private static bool Prefix(Skills.SkillType type, ref bool __result)
        {
            if (!IsRuneforging(type))
                return true;

            __result = true;
            return false;
        }
    }

    [HarmonyPatch(typeof(Skills), "GetSkillDef")]
    private static class Skills_GetSkillDef_Patch
    {
        /// <summary>
        /// If the game has no definition for the custom type, a new one is returned instead of
        /// null; either way it is refreshed and the list is made to contain one.
        /// </summary>
        private static void Postfix(Skills __instance, Skills.SkillType type, ref Skills.SkillDef __result)
        {
            if (!IsRuneforging(type))
                return;

            if (__result == null)
                __result = CreateRuneforgingSkillDef();

            ApplyRuneforgingSkillDef(__result);
            EnsureDefsInSkillsList(__instance, forceRefresh: true);
        }
    }

    [HarmonyPatch(typeof(Skills), nameof(Skills.GetSkillLevel), new Type[] { typeof(Skills.SkillType) })]
    // Runs at elevated priority before SkillsReworked: when the owner's authoritative
    // level resolves, it is written to __result and the remaining prefixes and the
    // original are skipped, so nothing can overwrite it.
    private static class Skills_GetSkillLevel_RuneforgingAuthority_Patch
    {
        [HarmonyPrefix]
        [HarmonyPriority(Priority.VeryHigh)]
        private static bool Prefix(Skills __instance, Skills.SkillType skillType, ref float __result)
        {
            // Other skill types fall through to the normal prefix chain untouched.
            if (!IsRuneforging(skillType))
                return true;

            var player = ResolvePlayer(__instance);
            if (player == null || !RuneforgingSkillPersistence.TryGetAuthoritativeLevel(player, out var level))
                return true; // can't resolve owner/backing -> let SR + native proceed normally.

            __result = level;         // native backing value, written FIRST...
            return false;             // ...and SR is skipped entirely: nothing can overwrite it.
        }
    }

    [HarmonyPatch(typeof(Skills), nameof(Skills.GetSkillFactor), new Type[] { typeof(Skills.SkillType) })]
    // Same elevated-priority authority for GetSkillFactor.
    private static class Skills_GetSkillFactor_RuneforgingAuthority_Patch
    {
        [HarmonyPrefix]
        [HarmonyPriority(Priority.VeryHigh)]
        private static bool Prefix(Skills __instance, Skills.SkillType skillType, ref float __result)
        {
            if (!IsRuneforging(skillType))
                return true;

            var player = ResolvePlayer(__instance);
            if (player == null || !RuneforgingSkillPersistence.TryGetAuthoritativeLevel(player, out var level))
                return true;

            // Same level-to-factor mapping as GetSkillFactor above, based on the authoritative
            // level.
            __result = Mathf.Clamp01(level / 100f);
            return false;
        }
    }

    [HarmonyPatch(typeof(Skills), "Awake")]
    private static class Skills_Awake_Patch
    {
        /// <summary>
        /// Adds the definition as soon as a Skills component exists, before any load or level
        /// query.
        /// </summary>
        private static void Postfix(Skills __instance)
        {
            EnsureDefsInSkillsList(__instance, forceRefresh: true);
        }
    }

        // Skills Reworked guard:
        // Our snapshot is taken right after the native load, before SkillsReworked's own handling.
        [HarmonyPatch(typeof(Skills), nameof(Skills.Load), new Type[] { typeof(ZPackage) })]
        [HarmonyBefore(SkillsReworkedDisplayCompat.PluginGuid)]
        private static class Skills_Load_Patch
        {
            [HarmonyPostfix]
            [HarmonyPriority(Priority.VeryHigh)]
            private static void Postfix(Skills __instance)
            {
                // Seeding happens right after loading so the backing Skill exists before the
                // snapshot reads it.
                EnsureDefsInSkillsList(__instance, forceRefresh: true);
                EnsureSkillSeeded(__instance, SkillType);

                var player = ResolvePlayer(__instance);
                // Snapshot the SR-visible level + XP before Player.Load can run SkillsReworked
                // rebalance callbacks. The Player.Load postfix restores it later.
                if (player != null)
                    RuneforgingSkillPersistence.CaptureNativeLoadSnapshot(player);
            }
        }

        [HarmonyPatch(typeof(Player), "Awake")]
    private static class Player_Awake_Patch
    {
        /// <summary>
        /// Covers a Player whose Skills component already exists before Skills.Awake has added the
        /// definition.
        /// </summary>
        private static void Postfix(Player __instance)
        {
            if (__instance == null) return;
            var skills = __instance.GetSkills();
            if (skills == null) return;
            EnsureDefsInSkillsList(skills, forceRefresh: true);
        }
    }

        // Skills Reworked guard:
        // SkillsReworked may rebind/rebalance after Player.Load. Priority 0 lets their
        // rebalance settle first; then the RUNEFORGING state is restored.
        [HarmonyPatch(typeof(Player), nameof(Player.Load))]
        [HarmonyAfter(SkillsReworkedDisplayCompat.PluginGuid)]
        private static class Player_Load_Patch
        {
            [HarmonyPostfix]
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(Player __instance)
            {
                // Reseeds before restoring, so the restore has a backing Skill to write into even
                // if a rebind after load removed it.
                EnsureAllSeeded(__instance);

                RuneforgingSkillPersistence.RestoreAfterPlayerLoad(__instance);
            }
        }

    /// <summary>
    /// Gives the RUNEFORGING row in the vanilla Skills panel its localized name and icon.
    /// </summary>
    [HarmonyPatch(typeof(SkillsDialog), nameof(SkillsDialog.Setup))]
    private static class SkillsDialog_Setup_Patch
    {
        /// <summary>
        /// Skipped when SkillsReworked is active because that plugin renders its own skill list.
        /// </summary>
        private static void Postfix(SkillsDialog __instance)
        {
            if (SkillsReworkedDisplayCompat.IsActive) return;

            try
            {
                // The private element list is looked up on each call; inactive rows and rows not
                // recognized as this skill are left unchanged.
                var f = AccessTools.Field(typeof(SkillsDialog), "m_elements");
                if (f == null) return;
                var list = f.GetValue(__instance) as System.Collections.Generic.List<GameObject>;
                if (list == null) return;

                for (int i = 0; i < list.Count; i++)
                {
                    var el = list[i];
                    if (el == null || !el.activeInHierarchy) continue;

                    var nt = FindSkillNameText(el);
                    if (nt == null || !IsRuneforgingSkillRow(nt.text)) continue;

                    nt.text = QuanoTia.LocalizationSystem.TranslationTool.Localize(RuneforgingSkill.NameToken);
                    var icon = FindSkillIcon(el);
                    if (icon != null) icon.sprite = RuneforgingSkill.Instance.Icon;
                }
            }
            catch { }
        }
    }

    // ----------------------------------------------------------------
    // console raiseskill / resetskill aliases
    // ----------------------------------------------------------------
    [HarmonyPatch(typeof(Skills), nameof(Skills.CheatRaiseSkill))]
    private static class Skills_CheatRaiseSkill_Patch
    {
        [HarmonyPrefix]
        [HarmonyPriority(Priority.VeryHigh)]
        [HarmonyBefore(SkillsReworkedDisplayCompat.PluginGuid)]
        private static bool Prefix(Skills __instance, string name, float value, bool showMessage)
        {
            try
            {
                if (string.IsNullOrEmpty(name)) return true;
                if (!ByAlias.TryGetValue(SanitizeKey(name), out var st))
                    return true;
                if (!IsRuneforging(st)) return true;

                EnsureDefsInSkillsList(__instance, forceRefresh: true);
                EnsureSkillSeeded(__instance, st);
                var player = ResolvePlayer(__instance);
                if (player != null) RuneforgingSkillPersistence.PrepareOwnedMutation(player);

                // Returning false here consumes the command even though nothing changed.
                if (!TryGetBackingSkill(__instance, createIfMissing: true, out var s) || s == null)
                    return false;
                // Direct set instead of Raise: the value is added to the level and clamped, e.g.
                // 95 + 10 gives 100 and 20 - 30 gives 0, and progress toward the next level is
                // cleared.
                s.m_level       = Mathf.Clamp(s.m_level + value, 0f, 100f);
                s.m_accumulator = 0f;
                if (player != null) RuneforgingSkillPersistence.CaptureOwnedState(player);

                if (showMessage && player != null)
                {
                    player.Message(MessageHud.MessageType.TopLeft,
                        QuanoTia.LocalizationSystem.TranslationTool.Format("$brivovel_skill_increased", QuanoTia.LocalizationSystem.TranslationTool.Localize(RuneforgingSkill.NameToken), ((int)s.m_level).ToString()),
                        0, RuneforgingSkill.Instance.Icon);
                }
                if (Console.instance != null)
                    Console.instance.Print(QuanoTia.LocalizationSystem.TranslationTool.Format("$brivovel_skill_console_value", QuanoTia.LocalizationSystem.TranslationTool.Localize(RuneforgingSkill.NameToken), ((int)s.m_level).ToString()));
                return false;
            }
            catch { return true; }
        }
    }

    [HarmonyPatch(typeof(Skills), nameof(Skills.CheatResetSkill))]
    private static class Skills_CheatResetSkill_Patch
    {
        [HarmonyPrefix]
        [HarmonyPriority(Priority.VeryHigh)]
        [HarmonyBefore(SkillsReworkedDisplayCompat.PluginGuid)]
        private static bool Prefix(Skills __instance, string name)
        {
            try
            {
                if (string.IsNullOrEmpty(name)) return true;
                if (!ByAlias.TryGetValue(SanitizeKey(name), out var st))
                    return true;
                if (!IsRuneforging(st)) return true;

                EnsureDefsInSkillsList(__instance, forceRefresh: true);
                EnsureSkillSeeded(__instance, st);
                var player = ResolvePlayer(__instance);
                if (player != null) RuneforgingSkillPersistence.PrepareOwnedMutation(player);

                // Without a backing Skill nothing is reset, but the reset message is still printed
                // and the command is consumed.
                if (TryGetBackingSkill(__instance, createIfMissing: true, out var s) && s != null)
                {
                    s.m_level       = 0f;
                    s.m_accumulator = 0f;
                    if (player != null) RuneforgingSkillPersistence.CaptureOwnedState(player);
                }

                if (Console.instance != null)
                    Console.instance.Print(QuanoTia.LocalizationSystem.TranslationTool.Format("$brivovel_skill_console_reset", QuanoTia.LocalizationSystem.TranslationTool.Localize(RuneforgingSkill.NameToken)));
                return false;
            }
            catch { return true; }
        }
    }
}
}
