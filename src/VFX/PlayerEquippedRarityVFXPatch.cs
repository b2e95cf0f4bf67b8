/*
 * Adds and updates rarity glows on a player's visible equipment after each Player.Update, except
 * on dedicated servers or when the config switch is off. Each player is scanned at most once per
 * refresh interval, tracked in a weak table keyed by the Player. A scan reads the VisEquipment
 * object and the humanoid's item fields through reflection handles resolved once at class load,
 * then pairs each spawned visual instance with its item. Hand items come from
 * GetRightItem/GetLeftItem or fallback fields, and back-slot instances take the hidden hand items.
 * Armor slots may hold one GameObject or a collection. A missing field or method resolves to null
 * and its slot is skipped.
 */
using HarmonyLib;
using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace QuanoTia.VFX
{
    /// <summary>
    /// Scans the player's visible equipment and attaches glow to every equipped rarity item.
    /// This covers held and back-slot items and the helmet/chest/legs/shoulder/utility/trinket slots.
    /// </summary>
    [HarmonyPatch(typeof(Player), "Update")]
    public static class PlayerEquippedRarityVFXPatch
    {
        /// <summary>
        /// A reference-type holder, so the next scan time can be changed in place in the
        /// ConditionalWeakTable, which only accepts class values.
        /// </summary>
        private sealed class RefreshClock
        {
            public float Next;
        }

        /// <summary>
        /// Keys are held weakly, so an entry does not keep its Player alive.
        /// </summary>
        static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Player, RefreshClock> NextUpdateByPlayer = new();

        /// <summary>
        /// Each humanoid lookup tries Humanoid first and then Player, and yields null if neither
        /// has the member; every reader checks for null before use.
        /// </summary>
        static readonly FieldInfo FI_VisEquipment = AccessTools.Field(typeof(Humanoid), "m_visEquipment") ?? AccessTools.Field(typeof(Player), "m_visEquipment");
        /// <summary>
        /// These hold spawned visual instances, which AttachToSingle reads as a single GameObject.
        /// </summary>
        static readonly FieldInfo FI_RightItemInstance = AccessTools.Field(typeof(VisEquipment), "m_rightItemInstance");
        static readonly FieldInfo FI_LeftItemInstance = AccessTools.Field(typeof(VisEquipment), "m_leftItemInstance");
        static readonly FieldInfo FI_RightBackItemInstance = AccessTools.Field(typeof(VisEquipment), "m_rightBackItemInstance");
        static readonly FieldInfo FI_LeftBackItemInstance = AccessTools.Field(typeof(VisEquipment), "m_leftBackItemInstance");
        static readonly FieldInfo FI_HelmetItemInstance = AccessTools.Field(typeof(VisEquipment), "m_helmetItemInstance");
        /// <summary>
        /// These slots go through AttachToCollection, which accepts either one GameObject or an
        /// enumerable of them.
        /// </summary>
        static readonly FieldInfo FI_ChestItemInstances = AccessTools.Field(typeof(VisEquipment), "m_chestItemInstances");
        static readonly FieldInfo FI_LegItemInstances = AccessTools.Field(typeof(VisEquipment), "m_legItemInstances");
        static readonly FieldInfo FI_ShoulderItemInstances = AccessTools.Field(typeof(VisEquipment), "m_shoulderItemInstances");
        static readonly FieldInfo FI_UtilityItemInstances = AccessTools.Field(typeof(VisEquipment), "m_utilityItemInstances");
        static readonly FieldInfo FI_TrinketItemInstances = AccessTools.Field(typeof(VisEquipment), "m_trinketItemInstances");

        /// <summary>
        /// Where the getter exists, it is used in preference to the raw m_rightItem/m_leftItem
        /// fields.
        /// </summary>
        static readonly MethodInfo MI_GetRightItem = AccessTools.Method(typeof(Humanoid), "GetRightItem") ?? AccessTools.Method(typeof(Player), "GetRightItem");
        static readonly MethodInfo MI_GetLeftItem = AccessTools.Method(typeof(Humanoid), "GetLeftItem") ?? AccessTools.Method(typeof(Player), "GetLeftItem");

        static readonly FieldInfo FI_RightItem = AccessTools.Field(typeof(Humanoid), "m_rightItem") ?? AccessTools.Field(typeof(Player), "m_rightItem");
        static readonly FieldInfo FI_LeftItem = AccessTools.Field(typeof(Humanoid), "m_leftItem") ?? AccessTools.Field(typeof(Player), "m_leftItem");
        static readonly FieldInfo FI_HiddenRightItem = AccessTools.Field(typeof(Humanoid), "m_hiddenRightItem") ?? AccessTools.Field(typeof(Player), "m_hiddenRightItem");
        static readonly FieldInfo FI_HiddenLeftItem = AccessTools.Field(typeof(Humanoid), "m_hiddenLeftItem") ?? AccessTools.Field(typeof(Player), "m_hiddenLeftItem");
        static readonly FieldInfo FI_HelmetItem = AccessTools.Field(typeof(Humanoid), "m_helmetItem") ?? AccessTools.Field(typeof(Player), "m_helmetItem");
        static readonly FieldInfo FI_ChestItem = AccessTools.Field(typeof(Humanoid), "m_chestItem") ?? AccessTools.Field(typeof(Player), "m_chestItem");
        static readonly FieldInfo FI_LegItem = AccessTools.Field(typeof(Humanoid), "m_legItem") ?? AccessTools.Field(typeof(Player), "m_legItem");
        static readonly FieldInfo FI_ShoulderItem = AccessTools.Field(typeof(Humanoid), "m_shoulderItem") ?? AccessTools.Field(typeof(Player), "m_shoulderItem");
        static readonly FieldInfo FI_UtilityItem = AccessTools.Field(typeof(Humanoid), "m_utilityItem") ?? AccessTools.Field(typeof(Player), "m_utilityItem");
        static readonly FieldInfo FI_TrinketItem = AccessTools.Field(typeof(Humanoid), "m_trinketItem") ?? AccessTools.Field(typeof(Player), "m_trinketItem");

        static void Postfix(Player __instance)
        {
            if (__instance == null || (ZNet.instance != null && ZNet.instance.IsDedicated()))
                return;

            if (Plugin.EnableEquippedGlow == null || !Plugin.EnableEquippedGlow.Value)
                return;

            // GetOrCreateValue makes a new clock with Next = 0, so the first call for a player
            // always scans.
            var refreshClock = NextUpdateByPlayer.GetOrCreateValue(__instance);
            if (Time.time < refreshClock.Next)
                return;

            // Example: with an interval of 0.5 and Time.time 10.0, Next becomes 10.5 and every
            // call before then returns early.
            refreshClock.Next = Time.time + RarityVisualSettings.PlayerEquippedPatchRefreshInterval;

            // The cast gives null if the field holds something other than a VisEquipment, and the
            // scan then stops.
            var visEquipment = FI_VisEquipment != null ? FI_VisEquipment.GetValue(__instance) as VisEquipment : null;
            if (visEquipment == null)
                return;

            var rightItem = GetRightItem(__instance);
            var leftItem = GetLeftItem(__instance);

            AttachToSingle(FI_RightItemInstance, visEquipment, rightItem);
            AttachToSingle(FI_LeftItemInstance, visEquipment, leftItem);
            // Back-slot instances show the sheathed (hidden) hand items.
            AttachToSingle(FI_RightBackItemInstance, visEquipment, GetFieldItem(FI_HiddenRightItem, __instance));
            AttachToSingle(FI_LeftBackItemInstance, visEquipment, GetFieldItem(FI_HiddenLeftItem, __instance));

            AttachToSingle(FI_HelmetItemInstance, visEquipment, GetFieldItem(FI_HelmetItem, __instance));

            // The same armor item is passed to every GameObject the slot holds.
            AttachToCollection(FI_ChestItemInstances, visEquipment, GetFieldItem(FI_ChestItem, __instance));
            AttachToCollection(FI_LegItemInstances, visEquipment, GetFieldItem(FI_LegItem, __instance));
            AttachToCollection(FI_ShoulderItemInstances, visEquipment, GetFieldItem(FI_ShoulderItem, __instance));
            AttachToCollection(FI_UtilityItemInstances, visEquipment, GetFieldItem(FI_UtilityItem, __instance));
            AttachToCollection(FI_TrinketItemInstances, visEquipment, GetFieldItem(FI_TrinketItem, __instance));
        }

        /// <summary>
        /// Uses the reflected getter when it exists, otherwise reads the m_rightItem field; returns
        /// null when neither is available.
        /// </summary>
        private static ItemDrop.ItemData GetRightItem(Player player)
        {
            if (player == null)
                return null;

            if (MI_GetRightItem != null)
                return MI_GetRightItem.Invoke(player, null) as ItemDrop.ItemData;

            return GetFieldItem(FI_RightItem, player);
        }

        private static ItemDrop.ItemData GetLeftItem(Player player)
        {
            if (player == null)
                return null;

            if (MI_GetLeftItem != null)
                return MI_GetLeftItem.Invoke(player, null) as ItemDrop.ItemData;

            return GetFieldItem(FI_LeftItem, player);
        }

        /// <summary>
        /// Returns null for a missing field, a null player, or a value that is not an
        /// ItemDrop.ItemData.
        /// </summary>
        private static ItemDrop.ItemData GetFieldItem(FieldInfo field, Player player)
        {
            if (field == null || player == null)
                return null;

            return field.GetValue(player) as ItemDrop.ItemData;
        }

        /// <summary>
        /// A non-GameObject value becomes null and is then ignored by AttachToGameObject.
        /// </summary>
        private static void AttachToSingle(FieldInfo instanceField, VisEquipment visEquipment, ItemDrop.ItemData item)
        {
            if (instanceField == null || visEquipment == null)
                return;

            var go = instanceField.GetValue(visEquipment) as GameObject;
            AttachToGameObject(go, item);
        }

        private static void AttachToCollection(FieldInfo instanceField, VisEquipment visEquipment, ItemDrop.ItemData item)
        {
            if (instanceField == null || visEquipment == null)
                return;

            var value = instanceField.GetValue(visEquipment);
            if (value == null)
                return;

            // The field may hold a single GameObject or a collection of them.
            if (value is GameObject go)
            {
                AttachToGameObject(go, item);
                return;
            }

            // Values that are neither a GameObject nor enumerable are ignored; entries that are
            // not GameObjects become null and are skipped.
            if (value is not IEnumerable enumerable)
                return;

            foreach (var entry in enumerable)
                AttachToGameObject(entry as GameObject, item);
        }

        /// <summary>
        /// A glow component is added only for an eligible item above Common. An object that already
        /// has one always gets SetItem, even with a null or Common item, so the component can hide
        /// its own glow.
        /// </summary>
        private static void AttachToGameObject(GameObject go, ItemDrop.ItemData item)
        {
            if (go == null)
                return;

            var glow = go.GetComponent<RarityAttachedGlow>();

            if (glow == null)
            {
                if (item == null || !ItemFilters.IsRarityEligible(item) || RarityData.GetRarity(item) <= ItemRarity.Common)
                    return;

                glow = go.AddComponent<RarityAttachedGlow>();
            }

            glow.SetItem(item);
        }
    }
}
