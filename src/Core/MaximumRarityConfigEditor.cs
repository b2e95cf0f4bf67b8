/*
 * Draws an editable table of per-prefab maximum rarity limits for a string config entry and writes
 * each edit back to it as "PrefabId:Rarity;" pairs. Bind must be called with the entry before Draw
 * shows anything. Draw reloads the rows only when the config value differs from the last string
 * this editor loaded or saved, so rows being edited survive between frames. Editing is disabled
 * when the lock option is on and the game runs as a connected non-server.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;

namespace QuanoTia.Core
{
    internal static class MaximumRarityConfigEditor
    {
        private sealed class Row
        {
            internal string PrefabId;
            internal ItemRarity Rarity;
        }

        private static readonly List<Row> Rows = new List<Row>();
        private static readonly string[] Choices = { "Common", "Uncommon", "Rare", "Epic", "Legendary" };
        private static ConfigEntry<string> _config;
        /// <summary>
        /// Last config string parsed or written here. Null forces the next Draw to reload.
        /// </summary>
        private static string _lastValue;

        internal static void Bind(ConfigEntry<string> config)
        {
            _config = config;
            _lastValue = null;
        }

        internal static void Draw(ConfigEntryBase ignored)
        {
            if (_config == null) return;
            if (!string.Equals(_lastValue, _config.Value, StringComparison.Ordinal))
            {
                Load(_config.Value);
            }

            // With no ZNet instance, editing stays open even when the lock option is on.
            bool locked = Plugin.LockConfiguration != null && Plugin.LockConfiguration.Value && ZNet.instance != null && !ZNet.instance.IsServer();
            bool oldEnabled = GUI.enabled;
            bool changed = false;
            GUILayout.BeginVertical(GUILayout.ExpandWidth(true));
            try
            {
                GUI.enabled = oldEnabled && !locked;
                for (int i = 0; i < Rows.Count; i++)
                {
                    Row row = Rows[i];
                    GUILayout.BeginHorizontal();
                    string edited = GUILayout.TextField(row.PrefabId ?? string.Empty, GUILayout.MinWidth(140), GUILayout.ExpandWidth(true));
                    if (edited != row.PrefabId)
                    {
                        row.PrefabId = edited;
                        changed = true;
                    }
                    string label = Choices[(int)row.Rarity];
                    if (GUILayout.Button(label, GUILayout.Width(100)))
                    {
                        // Each click moves to the next label, wrapping from the last label back to
                        // the first.
                        row.Rarity = (ItemRarity)(((int)row.Rarity + 1) % Choices.Length);
                        changed = true;
                    }
                    if (GUILayout.Button("X", GUILayout.Width(28)))
                    {
                        Rows.RemoveAt(i);
                        // Stepping back keeps the row that slid into index i from being skipped
                        // this frame.
                        i--;
                        changed = true;
                    }
                    GUILayout.EndHorizontal();
                }

                GUILayout.Space(5);
                GUILayout.BeginHorizontal();
                if (GUILayout.Button("+ Add item", GUILayout.Width(110)))
                {
                    // The new row is not saved here, and Save drops it until it has a non-empty
                    // id.
                    Rows.Add(new Row { PrefabId = string.Empty, Rarity = ItemRarity.Legendary });
                }
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();

                if (changed) Save();
                GUI.enabled = oldEnabled;
                GUILayout.Space(4);
                if (locked)
                {
                    GUILayout.Label("These limits are controlled by the server.");
                }
                GUILayout.Label("Enter the exact PrefabID. Click the rarity button to change its limit.");
            }
            finally
            {
                // Restoring GUI.enabled and closing the vertical group here keeps the IMGUI layout
                // balanced even if drawing throws.
                GUI.enabled = oldEnabled;
                GUILayout.EndVertical();
            }
        }

        private static void Load(string value)
        {
            _lastValue = value;
            Rows.Clear();
            if (string.IsNullOrEmpty(value)) return;
            string[] entries = value.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < entries.Length; i++)
            {
                // The last colon separates the id from the rarity. Entries with no colon, or with
                // one at the start, are skipped, and so is an unparsable or out-of-range rarity.
                int separator = entries[i].LastIndexOf(':');
                if (separator <= 0) continue;
                string prefab = entries[i].Substring(0, separator).Trim();
                ItemRarity rarity;
                if (prefab.Length > 0 && Enum.TryParse(entries[i].Substring(separator + 1).Trim(), true, out rarity) && rarity >= ItemRarity.Common && rarity <= ItemRarity.Legendary)
                    Rows.Add(new Row { PrefabId = prefab, Rarity = rarity });
            }
        }

        /// <summary>
        /// Walks the rows from last to first so that the last row for a duplicate id wins,
        /// inserting at the front to keep the order. For example, rows A:Rare, B:Epic, A:Legendary
        /// save as "B:Epic;A:Legendary;". Empty ids and ids containing ';' or ':' are dropped.
        /// </summary>
        private static void Save()
        {
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            StringBuilder builder = new StringBuilder();
            for (int i = Rows.Count - 1; i >= 0; i--)
            {
                string prefab = (Rows[i].PrefabId ?? string.Empty).Trim();
                if (prefab.Length == 0 || prefab.IndexOf(';') >= 0 || prefab.IndexOf(':') >= 0 || !seen.Add(prefab)) continue;
                builder.Insert(0, prefab + ":" + Rows[i].Rarity + ";");
            }
            // _lastValue is set first, so the next Draw sees an unchanged value and keeps the
            // current rows, including unsaved blank ones.
            _lastValue = builder.ToString();
            _config.Value = _lastValue;
        }
    }
}
