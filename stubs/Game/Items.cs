// Stand-in for the game's items (global namespace): item drops and their item data, damage,
// attacks, recipes with their requirements, and the object database. Item stats are the base
// value plus the per-level value for each quality above 1.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

public class HitData
{
    [Serializable]
    public struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_chop;
        public float m_pickaxe;
        public float m_fire;
        public float m_frost;
        public float m_lightning;
        public float m_poison;
        public float m_spirit;

        /// <summary>Adds <paramref name="other"/> <paramref name="multiplier"/> times to every type.</summary>
        public void Add(DamageTypes other, int multiplier = 1)
        {
            m_damage += other.m_damage * multiplier;
            m_blunt += other.m_blunt * multiplier;
            m_slash += other.m_slash * multiplier;
            m_pierce += other.m_pierce * multiplier;
            m_chop += other.m_chop * multiplier;
            m_pickaxe += other.m_pickaxe * multiplier;
            m_fire += other.m_fire * multiplier;
            m_frost += other.m_frost * multiplier;
            m_lightning += other.m_lightning * multiplier;
            m_poison += other.m_poison * multiplier;
            m_spirit += other.m_spirit * multiplier;
        }

        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;
    }
}

[Serializable]
public class Attack
{
    public float m_attackStamina = 20f;
    public float m_attackEitr;
    public bool m_consumeItem;
}

public class ItemDrop : MonoBehaviour, ISerializationCallbackReceiver
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public class ItemData
    {
        public enum ItemType
        {
            None,
            Material,
            Consumable,
            OneHandedWeapon,
            Bow,
            Shield,
            Helmet,
            Chest,
            Ammo,
            Customization,
            Legs,
            Hands,
            Trophy,
            TwoHandedWeapon,
            Torch,
            Misc,
            Shoulder,
            Utility,
            Tool,
            Attach_Atgeir,
            Fish,
            TwoHandedWeaponLeft,
            AmmoNonEquipable,
            Trinket
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = string.Empty;
            public string m_description = string.Empty;
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_armor;
            public float m_armorPerLevel;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public float m_blockPower;
            public float m_blockPowerPerLevel;
            public float m_deflectionForce;
            public float m_deflectionForcePerLevel;
            public float m_timedBlockBonus = 1.5f;
            public float m_movementModifier;
            public float m_dodgeStaminaModifier;
            public float m_attackStaminaModifier;
            public float m_blockStaminaModifier;
            public float m_runStaminaModifier;
            public float m_sneakStaminaModifier;
            public float m_eitrRegenModifier;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
        }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_equipped;
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public Vector2i m_gridPos;
        public long m_crafterID;
        public string m_crafterName = string.Empty;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        /// <summary>A copy that shares the item's shared data and has its own custom data.</summary>
        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public Sprite GetIcon() => m_shared.m_icons.Length == 0 ? null : m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)];

        public bool IsWeapon()
        {
            ItemType t = m_shared.m_itemType;
            return t == ItemType.OneHandedWeapon || t == ItemType.Bow || t == ItemType.TwoHandedWeapon || t == ItemType.TwoHandedWeaponLeft || t == ItemType.Torch;
        }

        public bool IsTwoHanded()
        {
            ItemType t = m_shared.m_itemType;
            return t == ItemType.TwoHandedWeapon || t == ItemType.TwoHandedWeaponLeft || t == ItemType.Bow;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetArmor(int quality, float worldLevel)
        {
            // The world level is ignored in this stub. The game also adds an armor bonus that
            // scales with the world level.
            return m_shared.m_armor + Mathf.Max(0, quality - 1) * m_shared.m_armorPerLevel;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetMaxDurability(int quality)
        {
            return m_shared.m_maxDurability + Mathf.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public HitData.DamageTypes GetDamage(int quality, float worldLevel)
        {
            // The world level is ignored in this stub. The game also adds a damage bonus that
            // scales with the world level.
            HitData.DamageTypes damages = m_shared.m_damages;
            if (quality > 1) damages.Add(m_shared.m_damagesPerLevel, quality - 1);
            return damages;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetBaseBlockPower(int quality)
        {
            return m_shared.m_blockPower + Mathf.Max(0, quality - 1) * m_shared.m_blockPowerPerLevel;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetDeflectionForce(int quality)
        {
            return m_shared.m_deflectionForce + Mathf.Max(0, quality - 1) * m_shared.m_deflectionForcePerLevel;
        }

        /// <summary>The item's description and stats at the given quality, read through the stat methods.</summary>
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel)
        {
            StringBuilder text = new StringBuilder();
            text.Append(item.m_shared.m_description);
            text.Append("\n\n$item_quality: <color=orange>" + qualityLevel + "</color>");
            text.Append("\n$item_durability: <color=orange>" + Format(item.GetMaxDurability(qualityLevel)) + "</color>");
            if (item.IsWeapon())
                text.Append("\n$inventory_damage: <color=orange>" + Format(item.GetDamage(qualityLevel, worldLevel).GetTotalDamage()) + "</color>");
            if (item.m_shared.m_itemType == ItemType.Shield)
            {
                text.Append("\n$item_blockarmor: <color=orange>" + Format(item.GetBaseBlockPower(qualityLevel)) + "</color>");
                text.Append("\n$item_blockforce: <color=orange>" + Format(item.GetDeflectionForce(qualityLevel)) + "</color>");
            }
            float armor = item.GetArmor(qualityLevel, worldLevel);
            if (armor > 0f) text.Append("\n$item_armor: <color=orange>" + Format(armor) + "</color>");
            return text.ToString();
        }

        private static string Format(float value) => value.ToString("0.##", CultureInfo.InvariantCulture);
    }

    /// <summary>Every item drop in the world, as the game keeps them.</summary>
    public static readonly List<ItemDrop> s_instances = new List<ItemDrop>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        if (m_itemData.m_dropPrefab == null && ObjectDB.instance != null)
            m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject.name));
        s_instances.Add(this);
    }

    private void OnDestroy()
    {
        s_instances.Remove(this);
    }

    public void OnBeforeSerialize()
    {
    }

    /// <summary>An instantiated copy gets item data of its own.</summary>
    public void OnAfterDeserialize()
    {
        if (m_itemData != null) m_itemData = m_itemData.Clone();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        string text = m_itemData.m_shared.m_name;
        if (m_itemData.m_stack > 1) text += " x" + m_itemData.m_stack;
        return Localization.instance.Localize(text + "\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup");
    }

    public void SetQuality(int quality)
    {
        m_itemData.m_quality = quality;
        m_itemData.m_durability = m_itemData.GetMaxDurability(quality);
    }

    /// <summary>Readies a newly made item drop: full durability and, unless kept, the current world level.</summary>
    public static void OnCreateNew(GameObject go, bool keepWorldLevel)
    {
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (drop == null) return;
        drop.m_itemData.m_durability = drop.m_itemData.GetMaxDurability(drop.m_itemData.m_quality);
        if (!keepWorldLevel) drop.m_itemData.m_worldLevel = ZoneSystem.instance != null ? ZoneSystem.instance.m_worldLevel : 0;
    }

    /// <summary>Puts a stack of the item into the world as a new item drop.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item.m_dropPrefab == null) return null;
        GameObject go = Instantiate(item.m_dropPrefab, position, rotation);
        ItemDrop drop = go.GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount > 0 ? amount : item.m_stack;
        drop.m_itemData.m_equipped = false;
        return drop;
    }
}

public class Piece : MonoBehaviour
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;

        /// <summary>The amount for crafting (quality 1) or for upgrading to the given quality.</summary>
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    /// <summary>Becomes the instance and points each item's data at its prefab.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        foreach (GameObject item in m_items)
        {
            ItemDrop drop = item.GetComponent<ItemDrop>();
            if (drop != null) drop.m_itemData.m_dropPrefab = item;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
    }

    public GameObject GetItemPrefab(string name) => m_items.Find(item => item != null && item.name == name);

    /// <summary>The recipe that crafts the item, matched by the item's shared name.</summary>
    public Recipe GetRecipe(ItemDrop.ItemData item)
    {
        foreach (Recipe recipe in m_recipes)
            if (recipe.m_item != null && recipe.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name) return recipe;
        return null;
    }
}
