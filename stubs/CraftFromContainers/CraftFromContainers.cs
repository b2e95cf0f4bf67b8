// Stand-in for the container-crafting plugin (GUID aedenthorn.CraftFromContainers), with only what
// the plugin's bridge reaches: its enabled and leave-one settings, the nearby-container query, the
// key check, and its patch on Player.ConsumeResources that takes the materials from the player and
// then from the containers near the player.
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CraftFromContainers
{
    [BepInPlugin("aedenthorn.CraftFromContainers", "CraftFromContainers", "4.0.0")]
    public class BepInExPlugin : BaseUnityPlugin
    {
        /// <summary>How far from the position a container counts as nearby.</summary>
        private const float ContainerRange = 10f;

        public static ConfigEntry<bool> modEnabled;
        public static ConfigEntry<bool> leaveOne;
        private Harmony _harmony;

        private void Awake()
        {
            modEnabled = Config.Bind("General", "Enabled", true, "Craft with materials from nearby containers.");
            leaveOne = Config.Bind("General", "LeaveOne", false, "Leave one of each material in every container.");
            _harmony = new Harmony(Info.Metadata.GUID);
            _harmony.Patch(AccessTools.Method(typeof(Player), "ConsumeResources", new[] { typeof(Piece.Requirement[]), typeof(int), typeof(int), typeof(int) }),
                new HarmonyMethod(typeof(BepInExPlugin), nameof(ConsumeResourcesPrefix)));
        }

        private void OnDestroy()
        {
            _harmony?.UnpatchAll(_harmony.Id);
        }

        /// <summary>The containers within range of the position.</summary>
        public static List<Container> GetNearbyContainers(Vector3 center)
        {
            List<Container> nearby = new List<Container>();
            foreach (Container container in UnityEngine.Object.FindObjectsOfType<Container>())
                if (Vector3.Distance(center, container.transform.position) <= ContainerRange) nearby.Add(container);
            return nearby;
        }

        /// <summary>No key is bound to switch container crafting off, so it is always allowed.</summary>
        public static bool AllowByKey() => true;

        /// <summary>Takes each requirement from the player's inventory first, then from the nearby containers.</summary>
        private static bool ConsumeResourcesPrefix(Player __instance, Piece.Requirement[] requirements, int qualityLevel, int itemQuality, int multiplier)
        {
            if (!modEnabled.Value || !AllowByKey()) return true;
            List<Container> nearby = GetNearbyContainers(__instance.transform.position);
            foreach (Piece.Requirement requirement in requirements)
            {
                if (requirement.m_resItem == null) continue;
                string name = requirement.m_resItem.m_itemData.m_shared.m_name;
                int amount = requirement.GetAmount(qualityLevel) * multiplier;
                amount -= Take(__instance.GetInventory(), name, amount, itemQuality, 0);
                foreach (Container container in nearby)
                    if (amount > 0) amount -= Take(container.GetInventory(), name, amount, itemQuality, leaveOne.Value ? 1 : 0);
            }
            return false;
        }

        private static int Take(Inventory inventory, string name, int amount, int itemQuality, int keep)
        {
            int taken = Math.Min(amount, Math.Max(0, inventory.CountItems(name, itemQuality) - keep));
            if (taken > 0) inventory.RemoveItem(name, taken, itemQuality);
            return taken;
        }
    }
}
