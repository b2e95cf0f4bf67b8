// Stand-in for the craft-chest plugin (GUID brivovel.beldevio.BrivovelMagicCraftChest), with only
// the transaction API the plugin's bridge reaches: material requirements, a check of the player's
// and the in-range chests' combined materials, a transaction whose Commit takes the materials from
// the player first and then from the chests, and whose Rollback gives back what it took, and the
// range and enabled settings.
using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace BrivovelMagicCraftChest
{
    [BepInPlugin("brivovel.beldevio.BrivovelMagicCraftChest", "MagicCraftChest", "1.0.0")]
    public class MagicCraftChestPlugin : BaseUnityPlugin
    {
    }

    public static class MagicCraftConfig
    {
        public static float ConfiguredRange { get; set; } = 20f;
        public static bool IsEnabled { get; set; } = true;
    }

    /// <summary>An amount of one material, by the item's shared name.</summary>
    public class MaterialRequirement
    {
        public readonly string PrefabName;
        public readonly int Amount;

        public MaterialRequirement(string prefabName, int amount)
        {
            PrefabName = prefabName;
            Amount = amount;
        }
    }

    public class MaterialTransaction
    {
        private readonly List<Inventory> _sources;
        private readonly List<MaterialRequirement> _requirements;
        private readonly List<KeyValuePair<Inventory, ItemDrop.ItemData>> _taken = new List<KeyValuePair<Inventory, ItemDrop.ItemData>>();

        private MaterialTransaction(List<Inventory> sources, List<MaterialRequirement> requirements)
        {
            _sources = sources;
            _requirements = requirements;
        }

        /// <summary>The player's inventory, then those of the chests within range of the center.</summary>
        private static List<Inventory> Sources(Player player, Vector3 center, float range)
        {
            List<Inventory> sources = new List<Inventory> { player.GetInventory() };
            foreach (Container chest in UnityEngine.Object.FindObjectsOfType<Container>())
                if (Vector3.Distance(center, chest.transform.position) <= range) sources.Add(chest.GetInventory());
            return sources;
        }

        private static bool Covers(List<Inventory> sources, List<MaterialRequirement> requirements)
        {
            foreach (MaterialRequirement requirement in requirements)
            {
                int held = 0;
                foreach (Inventory inventory in sources) held += inventory.CountItems(requirement.PrefabName);
                if (held < requirement.Amount) return false;
            }
            return true;
        }

        public static bool HasCombinedMaterials(Player player, Vector3 center, float range, List<MaterialRequirement> requirements)
        {
            return Covers(Sources(player, center, range), requirements);
        }

        /// <summary>
        /// A transaction when the player and the chests in range hold every material; null otherwise,
        /// with the reason. With no chest in range only the player's inventory is left (playerOnly).
        /// </summary>
        public static MaterialTransaction TryBegin(Player player, Vector3 center, float range, List<MaterialRequirement> requirements, CraftingStation station, out bool playerOnly, out string reason)
        {
            List<Inventory> sources = Sources(player, center, range);
            playerOnly = sources.Count == 1;
            reason = playerOnly ? "no chest in range" : null;
            if (playerOnly) return null;
            if (Covers(sources, requirements)) return new MaterialTransaction(sources, requirements);
            reason = "missing materials";
            return null;
        }

        public void Commit()
        {
            foreach (MaterialRequirement requirement in _requirements)
            {
                int left = requirement.Amount;
                foreach (Inventory inventory in _sources)
                {
                    int taken = Math.Min(left, inventory.CountItems(requirement.PrefabName));
                    if (taken <= 0) continue;
                    ItemDrop.ItemData given = inventory.GetAllItems().Find(i => i.m_shared.m_name == requirement.PrefabName).Clone();
                    given.m_stack = taken;
                    inventory.RemoveItem(requirement.PrefabName, taken);
                    _taken.Add(new KeyValuePair<Inventory, ItemDrop.ItemData>(inventory, given));
                    left -= taken;
                }
            }
        }

        public void Rollback()
        {
            foreach (KeyValuePair<Inventory, ItemDrop.ItemData> taken in _taken) taken.Key.AddItem(taken.Value);
            _taken.Clear();
        }
    }
}
