/*
 * Checks the plugin's configuration from file to runtime. Values from an edited cfg file and from
 * changed entries must reach the runtime fields and the maximum-rarity rules. The custom drawer
 * for MaximumRarityOverrides is driven through a recording GUILayout, and the rule parser is
 * tested with mixed input. Every entry must be registered with ServerSync. The editor tests queue
 * clicks and typed text by label, draw once, then read both the recorded controls and the entry's
 * saved string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using QuanoTia;
using QuanoTia.Core;
using ServerSync;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>J2 (changed settings), J3 (maximum-rarity editor), J20 (config sync) and their rules.</summary>
    public class SettingsTests : WorldTest
    {
        /// <summary>
        /// Looks up an entry by section and key in the plugin's ConfigFile and casts it to its
        /// declared type. A wrong T throws InvalidCastException.
        /// </summary>
        private ConfigEntry<T> Setting<T>(string section, string key) => (ConfigEntry<T>)World.Plugin.Config[new ConfigDefinition(section, key)];

        /// <summary>A settings window: draws the entry with the custom drawer from its ConfigurationManagerAttributes tag.</summary>
        private List<GUILayout.Drawn> DrawOverrides()
        {
            ConfigEntryBase entry = Setting<string>("Rarity Limits", "MaximumRarityOverrides");
            // The record is cleared first so the result holds only this draw.
            GUILayout.Record.Clear();
            entry.Description.Tags.OfType<QuanoTia.ConfigurationManagerAttributes>().Single().CustomDrawer(entry);
            return GUILayout.Record.ToList();
        }

        /// <summary>
        /// Returns the text of the recorded controls of one kind, in drawing order.
        /// </summary>
        private static string[] Texts(List<GUILayout.Drawn> drawn, string kind) => drawn.Where(d => d.Kind == kind).Select(d => d.Text).ToArray();

        [Fact]
        public void EditedCfgAndChangedSettingsReachRulesAndRuntimeValues()
        {
            Directory.CreateDirectory(ConfigPath);
            // The file goes into ConfigPath under the plugin's GUID. The asserts that follow show
            // its values reached ImproveMaxDiscount and the sword's limit.
            File.WriteAllText(Path.Combine(ConfigPath, Plugin.ModGuid + ".cfg"),
                "[Improve]\nImproveMaxDiscount = 0.5\n\n[Rarity Limits]\nMaximumRarityOverrides = SwordIron:Rare;\n");
            ItemDrop.ItemData sword = World.Give("SwordIron");
            Assert.Equal(0.5f, Plugin.ImproveMaxDiscount);
            Assert.Equal(ItemRarity.Rare, MaximumRarityRules.GetLimit(sword));

            Setting<float>("Improve", "ImproveMaxDiscount").Value = 0.8f;
            Setting<float>("Runeforging Skill", "SkillIncreaseStep").Value = 1.5f;
            Setting<float>("Runeforging Skill", "CraftBonusXPEpic").Value = 7f;
            Setting<float>("Runeforging Skill", "ImproveXPToRare").Value = 9f;
            // Setting entries at runtime updates the read-back fields and the rules without a
            // reload.
            Setting<string>("Rarity Limits", "MaximumRarityOverrides").Value = "SwordIron:Epic;";
            Assert.Equal(0.8f, Plugin.ImproveMaxDiscount);
            Assert.Equal(1.5f, RarityProgression.RuntimeSkillIncreaseStep);
            Assert.Equal(7f, RarityProgression.RuntimeCraftBonusXPEpic);
            Assert.Equal(9f, RarityProgression.RuntimeImproveXPToRare);
            Assert.Equal(ItemRarity.Epic, MaximumRarityRules.GetLimit(sword));
        }

        [Fact]
        public void EditorAddsTypesAndCyclesARowAndIsReadOnlyForALockedClient()
        {
            ConfigEntry<string> overrides = Setting<string>("Rarity Limits", "MaximumRarityOverrides");
            GUILayout.ClearRecord();
            GUILayout.QueueClick("+ Add item");
            // Each draw consumes the queued input: the first adds an empty row and the second
            // fills its id field.
            DrawOverrides();
            GUILayout.QueueText("", "SwordIron");
            DrawOverrides();
            // A new row starts at Legendary.
            Assert.Equal("SwordIron:Legendary;", overrides.Value);
            // Clicking the rarity button cycles it, and from Legendary it wraps to Common.
            GUILayout.QueueClick("Legendary");
            DrawOverrides();
            Assert.Equal("SwordIron:Common;", overrides.Value);
            // The saved value reaches the rules at once.
            Assert.Equal(ItemRarity.Common, MaximumRarityRules.GetLimit(World.Give("SwordIron")));

            // On a client the editor is read-only. The queued removal and rename are not applied,
            // every button and field is drawn disabled, and a notice label is shown.
            World.ZNet.m_isServer = false;
            GUILayout.QueueClick("X");
            GUILayout.QueueText("SwordIron", "Club");
            List<GUILayout.Drawn> drawn = DrawOverrides();
            GUILayout.ClearRecord();
            Assert.Equal("SwordIron:Common;", overrides.Value);
            Assert.All(drawn.Where(d => d.Kind == "Button" || d.Kind == "TextField"), d => Assert.False(d.Enabled));
            Assert.Contains("These limits are controlled by the server.", Texts(drawn, "Label"));
        }

        [Fact]
        public void EditorLoadsValidRowsAndSavesWithoutEmptyOrDuplicateIds()
        {
            ConfigEntry<string> overrides = Setting<string>("Rarity Limits", "MaximumRarityOverrides");
            // Loading keeps only rows with a non-empty id and a known rarity, trimmed and matched
            // without regard to case. That leaves A (rare becomes Rare), B and E. C's unknown
            // rarity, the empty id and D without a rarity are dropped.
            overrides.Value = " A : rare ;B:Epic;C:Mythic;:Rare;D;E:Uncommon;";
            GUILayout.ClearRecord();
            // The first "X" click removes the first row, A.
            GUILayout.QueueClick("X");
            GUILayout.QueueText("E", "B");
            GUILayout.QueueClick("+ Add item");
            List<GUILayout.Drawn> drawn = DrawOverrides();
            Assert.Equal(new[] { "A", "B", "E" }, Texts(drawn, "TextField"));
            Assert.Equal(new[] { "Rare", "Epic", "Uncommon" }, Texts(drawn, "Button").Where(t => t != "X" && t != "+ Add item"));
            // A:Rare removed, E renamed to B (the later B wins), the added empty row dropped.
            Assert.Equal("B:Uncommon;", overrides.Value);

            // A value set from outside is reloaded by the drawer on its next draw.
            overrides.Value = "F:Epic;";
            drawn = DrawOverrides();
            Assert.Equal(new[] { "F" }, Texts(drawn, "TextField"));
        }

        [Fact]
        public void RulesSplitAtTheLastColonTrimSkipUnknownRaritiesAndMatchClones()
        {
            Assert.NotNull(World);
            ItemDrop.ItemData Item(string name) => new ItemDrop.ItemData { m_dropPrefab = new GameObject(name) };
            MaximumRarityRules.Update(" SwordIron : uncommon ;Club:Mythic;Bow:7;Axe:4;A:B:Epic;Shield:;:Rare");
            // Clone suffixes, with or without a space, match the base prefab name.
            foreach (string name in new[] { "SwordIron", "SwordIron(Clone)", "SwordIron (Clone)" })
                Assert.Equal(ItemRarity.Uncommon, MaximumRarityRules.GetLimit(Item(name)));
            // A longer name does not match and falls back to Legendary, the limit when no rule
            // applies.
            Assert.Equal(ItemRarity.Legendary, MaximumRarityRules.GetLimit(Item("SwordIronX")));
            Assert.True(MaximumRarityRules.HasRule(Item("Axe")));
            // These get no rule: an unknown rarity (Club), Bow's 7, an empty rarity and an empty
            // id. "A:B:Epic" matches neither "A:B" nor "A", while Axe:4 does give a rule.
            foreach (string name in new[] { "Club", "Bow", "A:B", "A", "Shield", "" })
                Assert.False(MaximumRarityRules.HasRule(Item(name)), name);
        }

        [Fact]
        public void SyncedEntriesAreRegisteredUnderTheLockEntryAndTheBridgeNeedsInitialize()
        {
            ConfigFile config = World.Plugin.Config;
            // Reads the private static sync object by reflection.
            ConfigSync sync = (ConfigSync)AccessTools.Field(typeof(ServerSyncBridge), "_sync").GetValue(null);
            Assert.Equal((Plugin.ModGuid, Plugin.ModName, Plugin.ModVersion), (sync.Name, sync.DisplayName, sync.CurrentVersion));
            Assert.Same(Plugin.LockConfiguration, sync.LockingConfig.BaseConfig);
            // The config holds 15 entries and the sync set equals them exactly. Every entry, the
            // lock included, is therefore registered and synchronized.
            Assert.Equal(15, config.Keys.Count());
            Assert.Equal(config.Keys.Select(k => config[k]).ToHashSet(), sync.AllConfigs.Select(c => c.BaseConfig).ToHashSet());
            Assert.All(sync.AllConfigs, c => Assert.True(c.SynchronizedConfig));

            World.Unload();
            // After unload the bridge is uninitialized, and adding an entry throws with this
            // message.
            InvalidOperationException error = Assert.Throws<InvalidOperationException>(() => ServerSyncBridge.AddConfigEntry(Plugin.MaximumRarityOverrides));
            Assert.Equal("ServerSyncBridge was used before initialization.", error.Message);
        }
    }
}
