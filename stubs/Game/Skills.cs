// Stand-in for the game's skills (global namespace): skill definitions, per-player skill levels
// that rise through Skill.Raise and the definition's increase step, save and load, the console's
// raise and reset cheats, and the skills dialog with one row per skill.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None,
        Swords,
        Knives,
        Clubs,
        Polearms,
        Spears,
        Blocking,
        Axes,
        Bows,
        ElementalMagic,
        BloodMagic,
        Unarmed,
        Pickaxes,
        WoodCutting,
        Crossbows,
        Jump,
        Sneak,
        Run,
        Swim,
        Fishing,
        Crafting,
        All
    }

    [Serializable]
    public class SkillDef
    {
        public SkillType m_skill = SkillType.Swords;
        public Sprite m_icon;
        public string m_description = string.Empty;
        public float m_increseStep = 1f;
    }

    public class Skill
    {
        public SkillDef m_info;
        public float m_level;
        public float m_accumulator;

        public Skill(SkillDef info) { m_info = info; }

        /// <summary>Adds the definition's step times the factor; a full level's worth raises the level. True on a level-up.</summary>
        public bool Raise(float factor)
        {
            if (m_level >= 100f) return false;
            // Unlike the game, which also multiplies this gain by its global skill gain rate, this
            // stub adds only the definition's step times the factor.
            m_accumulator += m_info.m_increseStep * factor;
            // The requirement in this stub is a flat floor(level) + 1. The game's requirement
            // grows as (floor(level) + 1)^1.5 × 0.5 + 0.5, so levels come faster here than in the
            // game at higher levels.
            if (m_accumulator < GetNextLevelRequirement()) return false;
            // On a level-up this stub carries the excess progress into the next level. The game
            // sets the accumulator back to 0 instead.
            m_accumulator -= GetNextLevelRequirement();
            m_level = Mathf.Clamp(m_level + 1f, 0f, 100f);
            return true;
        }

        /// <summary>Each level needs one more point than the one before.</summary>
        public float GetNextLevelRequirement() => Mathf.Floor(m_level) + 1f;
    }

    public List<SkillDef> m_skills = new List<SkillDef>();
    private Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();
    private Player m_player;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_player = GetComponent<Player>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsSkillValid(SkillType type) => type != SkillType.None && GetSkillDef(type) != null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public SkillDef GetSkillDef(SkillType type) => m_skills.Find(def => def.m_skill == type);

    /// <summary>The skill's entry, created the first time it is asked for.</summary>
    private Skill GetSkill(SkillType skillType)
    {
        if (m_skillData.TryGetValue(skillType, out Skill skill)) return skill;
        skill = new Skill(GetSkillDef(skillType) ?? new SkillDef { m_skill = skillType });
        m_skillData.Add(skillType, skill);
        return skill;
    }

    public List<Skill> GetSkillList() => new List<Skill>(m_skillData.Values);

    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        if (!IsSkillValid(skillType)) return;
        Skill skill = GetSkill(skillType);
        if (skill.Raise(factor) && m_player != null) m_player.OnSkillLevelup(skillType, skill.m_level);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetSkillLevel(SkillType skillType) => m_skillData.TryGetValue(skillType, out Skill skill) ? skill.m_level : 0f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetSkillFactor(SkillType skillType) => Mathf.Clamp01(GetSkillLevel(skillType) / 100f);

    public void Save(ZPackage pkg)
    {
        pkg.Write(m_skillData.Count);
        foreach (KeyValuePair<SkillType, Skill> pair in m_skillData)
        {
            pkg.Write((int)pair.Key);
            pkg.Write(pair.Value.m_level);
            pkg.Write(pair.Value.m_accumulator);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(ZPackage pkg)
    {
        m_skillData.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            SkillType type = (SkillType)pkg.ReadInt();
            float level = pkg.ReadSingle();
            float accumulator = pkg.ReadSingle();
            if (!IsSkillValid(type)) continue;
            Skill skill = GetSkill(type);
            skill.m_level = level;
            skill.m_accumulator = accumulator;
        }
    }

    /// <summary>On death every skill loses the factor's share of its level and its progress.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LowerAllSkills(float factor)
    {
        foreach (Skill skill in m_skillData.Values)
        {
            skill.m_level -= skill.m_level * factor;
            skill.m_accumulator = 0f;
        }
    }

    /// <summary>Sets the skill back to level 0 with no progress.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetSkill(SkillType skillType)
    {
        if (!m_skillData.TryGetValue(skillType, out Skill skill)) return;
        skill.m_level = 0f;
        skill.m_accumulator = 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheatRaiseSkill(string name, float value, bool showMessage = true)
    {
        if (!Enum.TryParse(name, true, out SkillType type) || !IsSkillValid(type))
        {
            Console.instance?.Print("Skill not found " + name);
            return;
        }
        Skill skill = GetSkill(type);
        skill.m_level = Mathf.Clamp(skill.m_level + value, 0f, 100f);
        if (showMessage) m_player?.Message(MessageHud.MessageType.TopLeft, "Skill increased $skill_" + type.ToString().ToLowerInvariant() + ": " + (int)skill.m_level);
        Console.instance?.Print("Skill " + type + " = " + skill.m_level);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheatResetSkill(string name)
    {
        if (!Enum.TryParse(name, true, out SkillType type) || !IsSkillValid(type))
        {
            Console.instance?.Print("Skill not found " + name);
            return;
        }
        ResetSkill(type);
        Console.instance?.Print("Skill " + type + " reset");
    }
}

/// <summary>The skills dialog: one row per skill the player has, with "name" and "icon" children.</summary>
public class SkillsDialog : MonoBehaviour
{
    private List<GameObject> m_elements = new List<GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Player player)
    {
        foreach (GameObject element in m_elements) Destroy(element);
        m_elements.Clear();
        foreach (Skills.Skill skill in player.GetSkills().GetSkillList())
        {
            GameObject row = new GameObject("SkillElement");
            row.transform.SetParent(transform, false);
            GameObject name = new GameObject("name");
            name.transform.SetParent(row.transform, false);
            name.AddComponent<TextMeshProUGUI>().text = Localization.instance.Localize("$skill_" + skill.m_info.m_skill.ToString().ToLowerInvariant());
            GameObject icon = new GameObject("icon");
            icon.transform.SetParent(row.transform, false);
            icon.AddComponent<Image>().sprite = skill.m_info.m_icon;
            GameObject level = new GameObject("leveltext");
            level.transform.SetParent(row.transform, false);
            level.AddComponent<TextMeshProUGUI>().text = ((int)skill.m_level).ToString();
            m_elements.Add(row);
        }
    }
}
