// Stand-in for the game's characters (global namespace): characters with their status effects,
// humanoids with an inventory, equipment slots, sheathed hand items and the visuals of what they
// wear, and the player with its skills, custom data, known recipes, crafting requirements,
// equipment modifiers, messages and save/load.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>A status effect; one that raises a skill faster adds its modifier to the raise factor.</summary>
public class StatusEffect
{
    public string m_name = string.Empty;
    public Skills.SkillType m_raiseSkill = Skills.SkillType.None;
    public float m_raiseSkillModifier;

    public virtual void ModifyRaiseSkill(Skills.SkillType skill, ref float value)
    {
        if (m_raiseSkill == Skills.SkillType.All || m_raiseSkill == skill) value += m_raiseSkillModifier;
    }
}

/// <summary>The status effects on one character.</summary>
public class SEMan
{
    public readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public void AddStatusEffect(StatusEffect statusEffect) => m_statusEffects.Add(statusEffect);

    public void ModifyRaiseSkill(Skills.SkillType skill, ref float multiplier)
    {
        foreach (StatusEffect statusEffect in m_statusEffects) statusEffect.ModifyRaiseSkill(skill, ref multiplier);
    }
}

public class Character : MonoBehaviour
{
    public string m_name = string.Empty;
    public float m_health = 25f;
    protected SEMan m_seman = new SEMan();

    public bool IsDead() => m_health <= 0f;
    public SEMan GetSEMan() => m_seman;
}

/// <summary>The visual objects of what a humanoid has equipped, each a model with a renderer.</summary>
public class VisEquipment : MonoBehaviour
{
    public GameObject m_rightItemInstance;
    public GameObject m_leftItemInstance;
    public GameObject m_rightBackItemInstance;
    public GameObject m_leftBackItemInstance;
    public GameObject m_helmetItemInstance;
    public List<GameObject> m_chestItemInstances;
    public List<GameObject> m_legItemInstances;
    public List<GameObject> m_shoulderItemInstances;
    public List<GameObject> m_utilityItemInstances;
    public List<GameObject> m_trinketItemInstances;

    /// <summary>Rebuilds each slot's visual whose item changed, from the item's drop prefab model.</summary>
    public void UpdateEquipmentVisuals(Humanoid owner)
    {
        m_rightItemInstance = Single(m_rightItemInstance, owner.m_rightItem);
        m_leftItemInstance = Single(m_leftItemInstance, owner.m_leftItem);
        m_rightBackItemInstance = Single(m_rightBackItemInstance, owner.m_hiddenRightItem);
        m_leftBackItemInstance = Single(m_leftBackItemInstance, owner.m_hiddenLeftItem);
        m_helmetItemInstance = Single(m_helmetItemInstance, owner.m_helmetItem);
        m_chestItemInstances = Many(m_chestItemInstances, owner.m_chestItem);
        m_legItemInstances = Many(m_legItemInstances, owner.m_legItem);
        m_shoulderItemInstances = Many(m_shoulderItemInstances, owner.m_shoulderItem);
        m_utilityItemInstances = Many(m_utilityItemInstances, owner.m_utilityItem);
        m_trinketItemInstances = Many(m_trinketItemInstances, owner.m_trinketItem);
    }

    private GameObject Single(GameObject current, ItemDrop.ItemData item)
    {
        string wanted = item != null && item.m_dropPrefab != null ? item.m_dropPrefab.name : null;
        if (current != null && current.name == wanted) return current;
        if (current != null) Destroy(current);
        return wanted == null ? null : CreateVisual(item);
    }

    private List<GameObject> Many(List<GameObject> current, ItemDrop.ItemData item)
    {
        GameObject kept = Single(current != null && current.Count > 0 ? current[0] : null, item);
        return kept == null ? null : new List<GameObject> { kept };
    }

    /// <summary>
    /// Here the visual is a bare child named after the drop prefab, with a renderer given the
    /// bounds of that prefab's model, whereas the game's VisEquipment instantiates the item's own
    /// attach model on the character's joints.
    /// </summary>
    private GameObject CreateVisual(ItemDrop.ItemData item)
    {
        GameObject visual = new GameObject(item.m_dropPrefab.name);
        visual.transform.SetParent(transform, false);
        MeshRenderer renderer = visual.AddComponent<MeshRenderer>();
        Renderer model = item.m_dropPrefab.GetComponentInChildren<Renderer>(true);
        renderer.localBounds = model != null ? model.localBounds : new Bounds(Vector3.zero, Vector3.one * 0.5f);
        return visual;
    }
}

public class Humanoid : Character
{
    protected Inventory m_inventory;
    public ItemDrop.ItemData m_rightItem;
    public ItemDrop.ItemData m_leftItem;
    public ItemDrop.ItemData m_hiddenRightItem;
    public ItemDrop.ItemData m_hiddenLeftItem;
    public ItemDrop.ItemData m_helmetItem;
    public ItemDrop.ItemData m_chestItem;
    public ItemDrop.ItemData m_legItem;
    public ItemDrop.ItemData m_shoulderItem;
    public ItemDrop.ItemData m_utilityItem;
    public ItemDrop.ItemData m_trinketItem;
    protected VisEquipment m_visEquipment;

    protected virtual void Awake()
    {
        m_inventory = new Inventory("Inventory", null, 8, 4);
        m_visEquipment = GetComponent<VisEquipment>();
    }

    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetRightItem() => m_rightItem;
    public ItemDrop.ItemData GetLeftItem() => m_leftItem;

    /// <summary>Puts the item into the slot its type wears it in, replacing what was there; a hand item clears what was sheathed.</summary>
    public bool EquipItem(ItemDrop.ItemData item)
    {
        if (item.IsWeapon() || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield)
        {
            m_hiddenRightItem = null;
            m_hiddenLeftItem = null;
        }
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Torch:
                Replace(ref m_rightItem, item);
                break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                Replace(ref m_rightItem, item);
                Replace(ref m_leftItem, null);
                break;
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                Replace(ref m_leftItem, item);
                Replace(ref m_rightItem, null);
                break;
            case ItemDrop.ItemData.ItemType.Shield:
                Replace(ref m_leftItem, item);
                break;
            case ItemDrop.ItemData.ItemType.Helmet:
                Replace(ref m_helmetItem, item);
                break;
            case ItemDrop.ItemData.ItemType.Chest:
                Replace(ref m_chestItem, item);
                break;
            case ItemDrop.ItemData.ItemType.Legs:
                Replace(ref m_legItem, item);
                break;
            case ItemDrop.ItemData.ItemType.Shoulder:
                Replace(ref m_shoulderItem, item);
                break;
            case ItemDrop.ItemData.ItemType.Utility:
                Replace(ref m_utilityItem, item);
                break;
            case ItemDrop.ItemData.ItemType.Trinket:
                Replace(ref m_trinketItem, item);
                break;
            default:
                return false;
        }
        if (m_visEquipment != null) m_visEquipment.UpdateEquipmentVisuals(this);
        return true;
    }

    /// <summary>Sheathes the hand items: they leave the hands and are shown on the back.</summary>
    public void HideHandItems()
    {
        ItemDrop.ItemData right = m_rightItem, left = m_leftItem;
        UnequipItem(right);
        UnequipItem(left);
        m_hiddenRightItem = right;
        m_hiddenLeftItem = left;
        if (m_visEquipment != null) m_visEquipment.UpdateEquipmentVisuals(this);
    }

    public void UnequipItem(ItemDrop.ItemData item)
    {
        if (item == null) return;
        if (m_rightItem == item) Replace(ref m_rightItem, null);
        if (m_leftItem == item) Replace(ref m_leftItem, null);
        if (m_helmetItem == item) Replace(ref m_helmetItem, null);
        if (m_chestItem == item) Replace(ref m_chestItem, null);
        if (m_legItem == item) Replace(ref m_legItem, null);
        if (m_shoulderItem == item) Replace(ref m_shoulderItem, null);
        if (m_utilityItem == item) Replace(ref m_utilityItem, null);
        if (m_trinketItem == item) Replace(ref m_trinketItem, null);
        if (m_visEquipment != null) m_visEquipment.UpdateEquipmentVisuals(this);
    }

    private static void Replace(ref ItemDrop.ItemData slot, ItemDrop.ItemData item)
    {
        if (slot != null) slot.m_equipped = false;
        slot = item;
        if (item != null) item.m_equipped = true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public static bool m_debugMode;

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public readonly HashSet<string> m_knownRecipes = new HashSet<string>();
    public long m_playerID;
    public string m_playerName = string.Empty;
    public bool m_noPlacementCost;
    private Skills m_skills;
    private CraftingStation m_currentStation;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Awake()
    {
        base.Awake();
        m_skills = GetComponent<Skills>();
    }

    /// <summary>
    /// Empty here, while the game's Player.Update drives the local player's input and state every
    /// frame.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
    }

    public void SetLocalPlayer() => m_localPlayer = this;
    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;
    public Skills GetSkills() => m_skills;
    public float GetSkillFactor(Skills.SkillType skill) => m_skills.GetSkillFactor(skill);
    public bool NoCostCheat() => m_noPlacementCost;
    public void SetCraftingStation(CraftingStation station) => m_currentStation = station;
    public CraftingStation GetCurrentCraftingStation() => m_currentStation;

    /// <summary>Shows (prints) a message through the message HUD.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool addToLog = false)
    {
        if (MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    internal void OnSkillLevelup(Skills.SkillType skill, float level)
    {
        Message(MessageHud.MessageType.TopLeft, "$msg_skillup $skill_" + skill.ToString().ToLowerInvariant() + ": " + (int)level, 0, m_skills.GetSkillDef(skill)?.m_icon);
    }

    /// <summary>The known recipes that are enabled, in the database's order.</summary>
    public void GetAvailableRecipes(ref List<Recipe> available)
    {
        // Only enabled, known recipes are listed here, while the game also checks the required
        // crafting station and the requirements in discover mode, so here a recipe is listed with
        // no station near.
        if (ObjectDB.instance == null) return;
        foreach (Recipe recipe in ObjectDB.instance.m_recipes)
            if (recipe.m_enabled && recipe.m_item != null && m_knownRecipes.Contains(recipe.m_item.m_itemData.m_shared.m_name)) available.Add(recipe);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Piece.Requirement[] resources, bool discover, int qualityLevel)
    {
        // discover is ignored here and the inventory is always counted, while the game, with
        // discover set, only checks that each material has been seen.
        if (NoCostCheat()) return true;
        foreach (Piece.Requirement requirement in resources)
        {
            if (requirement.m_resItem == null) continue;
            if (m_inventory.CountItems(requirement.m_resItem.m_itemData.m_shared.m_name) < requirement.GetAmount(qualityLevel)) return false;
        }
        return true;
    }

    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel) => HaveRequirements(recipe.m_resources, discover, qualityLevel);

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel) => ConsumeResources(requirements, qualityLevel, -1, 1);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality, int multiplier)
    {
        foreach (Piece.Requirement requirement in requirements)
        {
            if (requirement.m_resItem == null) continue;
            int amount = requirement.GetAmount(qualityLevel) * multiplier;
            if (amount > 0) m_inventory.RemoveItem(requirement.m_resItem.m_itemData.m_shared.m_name, amount, itemQuality);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetEquipmentMovementModifier() => SumEquipped(s => s.m_movementModifier);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetEquipmentDodgeStaminaModifier() => SumEquipped(s => s.m_dodgeStaminaModifier);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetEquipmentAttackStaminaModifier() => SumEquipped(s => s.m_attackStaminaModifier);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetEquipmentBlockStaminaModifier() => SumEquipped(s => s.m_blockStaminaModifier);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetEquipmentRunStaminaModifier() => SumEquipped(s => s.m_runStaminaModifier);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetEquipmentSneakStaminaModifier() => SumEquipped(s => s.m_sneakStaminaModifier);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetEquipmentEitrRegenModifier() => SumEquipped(s => s.m_eitrRegenModifier);

    private float SumEquipped(Func<ItemDrop.ItemData.SharedData, float> modifier)
    {
        float sum = 0f;
        foreach (ItemDrop.ItemData item in m_inventory.GetEquippedItems()) sum += modifier(item.m_shared);
        return sum;
    }

    /// <summary>Writes the player's custom data and skills.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save(ZPackage pkg)
    {
        // Only custom data and skills are written here, while the game's Player.Save writes a data
        // version and much more player state, so a package from one cannot be read by the other.
        pkg.Write(m_customData.Count);
        foreach (KeyValuePair<string, string> pair in m_customData)
        {
            pkg.Write(pair.Key);
            pkg.Write(pair.Value);
        }
        m_skills.Save(pkg);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(ZPackage pkg)
    {
        m_customData.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++) m_customData[pkg.ReadString()] = pkg.ReadString();
        m_skills.Load(pkg);
    }
}
