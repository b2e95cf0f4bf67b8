/*
 * Registers three console commands once, when the game console first wakes: one spawns items with
 * a chosen Runeforging rarity, and two set or inspect the rarity of an equipped item. Each handler
 * checks its argument count and the local player, then resolves its inputs through shared helpers
 * (TryParseRarity, NormalizeSlot followed by GetSlotField, FindPrefab). It checks
 * ItemFilters.IsRarityEligible and writes through RarityData. Equipped items are read from
 * per-slot fields that are looked up once by reflection. All text goes out through Print, and the
 * option lists are built fresh on each request.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace QuanoTia.Admin
{
    /// <summary>
    /// Postfix on Console.Awake, so registration happens after Awake has run; the _registered flag
    /// turns any later Awake into a no-op instead of creating the commands again.
    /// </summary>
    [HarmonyPatch(typeof(Console), "Awake")]
    public static class RarityAdminCommands
    {
        /// <summary>
        /// Process-wide flag, set before the first command is built and never reset, so each
        /// command is created at most once.
        /// </summary>
        private static bool _registered;

        // Equipment slots are Humanoid private fields, not properties.
        private static readonly FieldInfo FI_RightItem =
            AccessTools.Field(typeof(Humanoid), "m_rightItem") ??
            AccessTools.Field(typeof(Player), "m_rightItem");

        /// <summary>
        /// Each slot field is looked up on Humanoid first and on Player only when that lookup
        /// yields null. If both fail, the field stays null, GetSlotField hands back null, and the
        /// commands report the slot as empty.
        /// </summary>
        private static readonly FieldInfo FI_LeftItem =
            AccessTools.Field(typeof(Humanoid), "m_leftItem") ??
            AccessTools.Field(typeof(Player), "m_leftItem");

        private static readonly FieldInfo FI_HelmetItem =
            AccessTools.Field(typeof(Humanoid), "m_helmetItem") ??
            AccessTools.Field(typeof(Player), "m_helmetItem");

        private static readonly FieldInfo FI_ChestItem =
            AccessTools.Field(typeof(Humanoid), "m_chestItem") ??
            AccessTools.Field(typeof(Player), "m_chestItem");

        private static readonly FieldInfo FI_LegItem =
            AccessTools.Field(typeof(Humanoid), "m_legItem") ??
            AccessTools.Field(typeof(Player), "m_legItem");

        private static readonly FieldInfo FI_ShoulderItem =
            AccessTools.Field(typeof(Humanoid), "m_shoulderItem") ??
            AccessTools.Field(typeof(Player), "m_shoulderItem");

        private static readonly FieldInfo FI_UtilityItem =
            AccessTools.Field(typeof(Humanoid), "m_utilityItem") ??
            AccessTools.Field(typeof(Player), "m_utilityItem");

        private static readonly FieldInfo FI_TrinketItem =
            AccessTools.Field(typeof(Humanoid), "m_trinketItem") ??
            AccessTools.Field(typeof(Player), "m_trinketItem");

        private static void Postfix()
        {
            RegisterCommands();
        }

        private static void RegisterCommands()
        {
            if (_registered)
            {
                return;
            }

            // Set before any command is constructed, so a failure partway through registration is
            // not retried by a later Awake.
            _registered = true;

            // GetSpawnOptions and the option getters of the other two commands each return a new
            // list of strings for the console to offer as arguments. The boolean arguments are the
            // same in all three registrations.
            new Terminal.ConsoleCommand(
                "br_spawn",
                "[prefab] [rarity] [quality=1] [amount=1] - spawn eligible item with Brivovel Runeforging rarity",
                SpawnRuneforgedItem,
                true,
                false,
                false,
                false,
                false,
                false,
                GetSpawnOptions,
                false,
                false,
                true
            );

            new Terminal.ConsoleCommand(
                "br_set_rarity",
                "[slot] [rarity] - set rarity of equipped item in selected slot",
                SetEquippedSlotRarity,
                true,
                false,
                false,
                false,
                false,
                false,
                GetSlotAndRarityOptions,
                false,
                false,
                true
            );

            new Terminal.ConsoleCommand(
                "br_item_info",
                "[slot] - print Runeforging info for equipped item in selected slot",
                PrintEquippedSlotInfo,
                true,
                false,
                false,
                false,
                false,
                false,
                GetSlotOptions,
                false,
                false,
                true
            );
        }

        /// <summary>
        /// Handles br_spawn. args[0] is the command word, so at least three entries (command,
        /// prefab, rarity) are required; quality and amount are optional positions 3 and 4.
        /// </summary>
        private static void SpawnRuneforgedItem(Terminal.ConsoleEventArgs args)
        {
            if (args.Length < 3)
            {
                Print(args, "Usage: br_spawn <prefab> <rarity> <quality=1> <amount=1>");
                return;
            }

            Player player = Player.m_localPlayer;
            if (player == null)
            {
                Print(args, "No local player.");
                return;
            }

            // FindPrefab also returns null without a scene, but checking here gives a distinct
            // message instead of a misleading 'Missing prefab'.
            if (ZNetScene.instance == null)
            {
                Print(args, "ZNetScene is not ready.");
                return;
            }

            string prefabName = args[1];
            if (!TryParseRarity(args[2], out ItemRarity rarity))
            {
                Print(args, "Invalid rarity. Use: Common, Uncommon, Rare, Epic, Legendary.");
                return;
            }

            // Quality is forced into 1..4 and amount to at least 1, with 1 as the fallback given
            // to TryParameterInt. For example, 'br_spawn X Rare 7 0' yields quality 4 and one
            // item.
            int quality = Mathf.Clamp(args.TryParameterInt(3, 1), 1, 4);
            int amount = Mathf.Max(1, args.TryParameterInt(4, 1));

            GameObject prefab = FindPrefab(prefabName);
            if (prefab == null)
            {
                Print(args, "Missing prefab: " + prefabName);
                return;
            }

            // Only prefabs whose ItemDrop holds item data can carry a rarity; anything else stops
            // here.
            ItemDrop itemDrop = prefab.GetComponent<ItemDrop>();
            if (itemDrop == null || itemDrop.m_itemData == null)
            {
                Print(args, "Prefab is not an ItemDrop: " + prefabName);
                return;
            }

            // Eligibility is judged on the prefab's template data before anything is instantiated,
            // so an ineligible prefab spawns nothing.
            if (!ItemFilters.IsRarityEligible(itemDrop.m_itemData))
            {
                Print(args, prefab.name + " is not eligible for Runeforging rarity.");
                return;
            }

            int spawned = 0;

            for (int i = 0; i < amount; i++)
            {
                // A single item gets no offset; several are scattered inside a 0.6-unit sphere,
                // and the vertical part is made non-negative so no item starts below the base
                // point.
                Vector3 random = UnityEngine.Random.insideUnitSphere * (amount == 1 ? 0f : 0.6f);
                random.y = Mathf.Abs(random.y);

                // Base point is 2 units ahead of the player along its facing and 1 unit up, plus
                // the scatter.
                Vector3 position = player.transform.position + player.transform.forward * 2f + Vector3.up + random;

                GameObject spawnedObject = UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity);
                // Quality, rarity and creator are then written to this instance's own m_itemData,
                // after OnCreateNew has been called on the new object.
                ItemDrop.OnCreateNew(spawnedObject, false);

                ItemDrop spawnedItemDrop = spawnedObject.GetComponent<ItemDrop>();
                // A clone without item data is skipped and not counted, so the final message can
                // report fewer items than requested.
                if (spawnedItemDrop == null || spawnedItemDrop.m_itemData == null)
                {
                    continue;
                }

                spawnedItemDrop.SetQuality(quality);
                RarityData.SetRarity(spawnedItemDrop.m_itemData, rarity);
                RarityData.SetCreator(spawnedItemDrop.m_itemData, player);

                spawned++;
            }

            Print(args, "Spawned " + spawned + "x " + prefab.name + " | Rarity: " + rarity + " | Quality: " + quality);
        }

        /// <summary>
        /// Handles br_set_rarity on whatever the local player has in the named slot, editing that
        /// equipped ItemData in place.
        /// </summary>
        private static void SetEquippedSlotRarity(Terminal.ConsoleEventArgs args)
        {
            if (args.Length < 3)
            {
                Print(args, "Usage: br_set_rarity <slot> <rarity>");
                return;
            }

            Player player = Player.m_localPlayer;
            if (player == null)
            {
                Print(args, "No local player.");
                return;
            }

            // An unknown slot name comes back from NormalizeSlot lowercased, gets no field from
            // GetSlotField and ends in the 'No equipped item' message below.
            string slot = NormalizeSlot(args[1]);

            if (!TryParseRarity(args[2], out ItemRarity rarity))
            {
                Print(args, "Invalid rarity. Use: Common, Uncommon, Rare, Epic, Legendary.");
                return;
            }

            ItemDrop.ItemData item = GetEquippedSlotItem(player, slot);

            if (item == null || item.m_shared == null)
            {
                Print(args, "No equipped item found in slot: " + slot);
                return;
            }

            if (!ItemFilters.IsRarityEligible(item))
            {
                Print(args, "Item in slot '" + slot + "' is not eligible for Runeforging rarity.");
                return;
            }

            RarityData.SetRarity(item, rarity);
            // The creator becomes the player running the command, replacing any earlier creator on
            // the item.
            RarityData.SetCreator(item, player);

            string name = Localization.instance.Localize(item.m_shared.m_name);
            Print(args, "Set " + slot + " item rarity: " + name + " -> " + rarity);
        }

        /// <summary>
        /// Handles br_item_info. Unlike br_set_rarity it also prints for ineligible items,
        /// reporting eligibility as its last line instead of refusing.
        /// </summary>
        private static void PrintEquippedSlotInfo(Terminal.ConsoleEventArgs args)
        {
            if (args.Length < 2)
            {
                Print(args, "Usage: br_item_info <slot>");
                return;
            }

            Player player = Player.m_localPlayer;
            if (player == null)
            {
                Print(args, "No local player.");
                return;
            }

            string slot = NormalizeSlot(args[1]);
            ItemDrop.ItemData item = GetEquippedSlotItem(player, slot);

            if (item == null || item.m_shared == null)
            {
                Print(args, "No equipped item found in slot: " + slot);
                return;
            }

            ItemRarity rarity = RarityData.GetRarity(item);
            string creator = RarityData.GetCreatorName(item);
            string customName = RarityData.GetCustomName(item);
            string loc = Localization.instance.Localize(item.m_shared.m_name);

            // Null or empty creator and custom name print as '-'. The raw m_shared.m_name is shown
            // next to its localized form.
            Print(
                args,
                "Slot: " + slot +
                "\nItem: " + loc +
                "\nShared name: " + item.m_shared.m_name +
                "\nQuality: " + item.m_quality +
                "\nRarity: " + rarity +
                "\nCreator: " + (string.IsNullOrEmpty(creator) ? "-" : creator) +
                "\nCustom name: " + (string.IsNullOrEmpty(customName) ? "-" : customName) +
                "\nEligible: " + ItemFilters.IsRarityEligible(item));
        }

        /// <summary>
        /// Text goes to the terminal that ran the command when its context is known, otherwise to
        /// the console instance, and otherwise to the Unity log with a prefix.
        /// </summary>
        private static void Print(Terminal.ConsoleEventArgs args, string text)
        {
            if (args != null && args.Context != null)
            {
                args.Context.AddString(text);
            }
            else if (Console.instance != null)
            {
                Console.instance.Print(text);
            }
            else
            {
                Debug.Log("[Brivovel Runeforging] " + text);
            }
        }

        /// <summary>
        /// Reads the slot field from the player by reflection; the 'as' cast turns an empty slot or
        /// a value of another type into null.
        /// </summary>
        private static ItemDrop.ItemData GetEquippedSlotItem(Player player, string slot)
        {
            if (player == null)
            {
                return null;
            }

            FieldInfo field = GetSlotField(slot);
            if (field == null)
            {
                return null;
            }

            return field.GetValue(player) as ItemDrop.ItemData;
        }

        /// <summary>
        /// Expects the canonical names that NormalizeSlot produces; any other string yields null.
        /// </summary>
        private static FieldInfo GetSlotField(string slot)
        {
            switch (slot)
            {
                case "right": return FI_RightItem;
                case "left": return FI_LeftItem;
                case "helmet": return FI_HelmetItem;
                case "chest": return FI_ChestItem;
                case "legs": return FI_LegItem;
                case "shoulder": return FI_ShoulderItem;
                case "utility": return FI_UtilityItem;
                case "trinket": return FI_TrinketItem;
                default: return null;
            }
        }

        /// <summary>
        /// Maps aliases onto the eight canonical slot names after trimming and lowercasing, e.g. '
        /// Cape ' becomes 'shoulder' and 'Weapon' becomes 'right'. Null or empty input gives an
        /// empty string, and unrecognised input comes back in its trimmed, lowercased form.
        /// </summary>
        private static string NormalizeSlot(string raw)
        {
            if (string.IsNullOrEmpty(raw))
            {
                return "";
            }

            raw = raw.Trim().ToLowerInvariant();

            switch (raw)
            {
                case "weapon":
                case "mainhand":
                case "main_hand":
                case "hand":
                case "right":
                    return "right";

                case "shield":
                case "offhand":
                case "off_hand":
                case "left":
                    return "left";

                case "head":
                case "helm":
                case "helmet":
                    return "helmet";

                case "body":
                case "armor":
                case "chest":
                    return "chest";

                case "pants":
                case "leg":
                case "legs":
                    return "legs";

                case "cape":
                case "cloak":
                case "shoulders":
                case "shoulder":
                    return "shoulder";

                case "belt":
                case "utility":
                    return "utility";

                case "trinket":
                    return "trinket";

                default:
                    return raw;
            }
        }

        /// <summary>
        /// Accepts either an integer or a member name; whenever false is returned, the out value is
        /// Common.
        /// </summary>
        private static bool TryParseRarity(string raw, out ItemRarity rarity)
        {
            rarity = ItemRarity.Common;

            if (string.IsNullOrEmpty(raw))
            {
                return false;
            }

            raw = raw.Trim();

            // Integers from (int)Common through (int)Legendary inclusive are cast straight to
            // ItemRarity. Any integer outside that range fails at once, without trying the name
            // parse.
            if (int.TryParse(raw, out int rarityInt))
            {
                if (rarityInt < (int)ItemRarity.Common || rarityInt > (int)ItemRarity.Legendary)
                {
                    return false;
                }

                rarity = (ItemRarity)rarityInt;
                return true;
            }

            // The name match ignores case, so 'legendary' and 'LEGENDARY' both give Legendary.
            return Enum.TryParse(raw, ignoreCase: true, out rarity);
        }

        /// <summary>
        /// Tries an exact ZNetScene lookup first. It then scans every prefab name and returns the
        /// first one, in list order, whose lowercase form equals the trimmed, lowercased input.
        /// </summary>
        private static GameObject FindPrefab(string prefabName)
        {
            if (ZNetScene.instance == null || string.IsNullOrEmpty(prefabName))
            {
                return null;
            }

            GameObject exact = ZNetScene.instance.GetPrefab(prefabName);
            if (exact != null)
            {
                return exact;
            }

            // Trimming applies only to this fallback scan; the exact lookup above uses the name as
            // typed.
            string wanted = prefabName.Trim().ToLowerInvariant();
            List<string> names = ZNetScene.instance.GetPrefabNames();

            for (int i = 0; i < names.Count; i++)
            {
                string name = names[i];
                if (string.IsNullOrEmpty(name))
                {
                    continue;
                }

                if (name.ToLowerInvariant() == wanted)
                {
                    return ZNetScene.instance.GetPrefab(name);
                }
            }

            return null;
        }

        /// <summary>
        /// Builds one list used for every argument position: names of prefabs whose ItemDrop has
        /// item data and passes the rarity filter, followed by the five rarity names. It walks all
        /// registered prefabs on each call, and with no ZNetScene the list holds only the rarity
        /// names.
        /// </summary>
        private static List<string> GetSpawnOptions()
        {
            List<string> result = new List<string>();

            if (ZNetScene.instance != null)
            {
                List<string> names = ZNetScene.instance.GetPrefabNames();

                for (int i = 0; i < names.Count; i++)
                {
                    GameObject prefab = ZNetScene.instance.GetPrefab(names[i]);
                    if (prefab == null)
                    {
                        continue;
                    }

                    ItemDrop itemDrop = prefab.GetComponent<ItemDrop>();
                    if (itemDrop == null || itemDrop.m_itemData == null)
                    {
                        continue;
                    }

                    if (!ItemFilters.IsRarityEligible(itemDrop.m_itemData))
                    {
                        continue;
                    }

                    result.Add(names[i]);
                }
            }

            result.AddRange(GetRarityOptions());
            return result;
        }

        private static List<string> GetSlotAndRarityOptions()
        {
            // GetSlotOptions returns a new list on each call, so appending rarities here leaves
            // later slot lists unchanged.
            List<string> result = GetSlotOptions();
            result.AddRange(GetRarityOptions());
            return result;
        }

        /// <summary>
        /// Canonical slot names first, then a subset of the aliases that NormalizeSlot also
        /// accepts.
        /// </summary>
        private static List<string> GetSlotOptions()
        {
            return new List<string>
            {
                "right",
                "left",
                "helmet",
                "chest",
                "legs",
                "shoulder",
                "utility",
                "trinket",
                "weapon",
                "shield",
                "head",
                "body",
                "pants",
                "cape"
            };
        }

        /// <summary>
        /// Same names as the invalid-rarity messages list; TryParseRarity matches them regardless
        /// of case.
        /// </summary>
        private static List<string> GetRarityOptions()
        {
            return new List<string>
        {
            "Common",
            "Uncommon",
            "Rare",
            "Epic",
            "Legendary"
        };
        }
    }
}
