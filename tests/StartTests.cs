/*
 * Checks one full plugin start in the shared WorldTest world. The config file must hold every
 * setting with its default, and the English translation template must be written under the config
 * path. The DoCrafting patch and three console commands must be registered, and an edited template
 * must survive Reload instead of being overwritten. Unloading the world comes last because it must
 * remove the plugin's Harmony patches.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using QuanoTia;
using Xunit;

namespace Tests
{
    public class StartTests : WorldTest
    {
        [Fact]
        public void StartBindsSettingsExportsTemplatePatchesAndUndoesOnDestroy()
        {
            Assert.NotNull(World.Plugin);
            string cfg = File.ReadAllText(Path.Combine(ConfigPath, Plugin.ModGuid + ".cfg"));
            string[] settings =
            {
                "LockConfiguration = true", "EnableLootBeams = true", "EnableEquippedGlow = true", "ImproveMaxDiscount = 0.25",
                "MaximumRarityOverrides = ", "SkillIncreaseStep = 0.75", "CraftBaseXP = 0.75", "CraftBonusXPUncommon = 1.25",
                "CraftBonusXPRare = 2.25", "CraftBonusXPEpic = 3.25", "CraftBonusXPLegendary = 5.25", "ImproveXPToUncommon = 1",
                "ImproveXPToRare = 2", "ImproveXPToEpic = 3", "ImproveXPToLegendary = 4"
            };
            // These are plain substring checks on the raw file text, so each key needs the exact "
            // = " spacing and value format listed; MaximumRarityOverrides defaults to empty, so
            // nothing follows its equals sign.
            foreach (string setting in settings) Assert.Contains(setting, cfg);

            string template = Path.Combine(Plugin.TranslationJsonLoader.DefaultPath, "English.json");
            Assert.StartsWith(ConfigPath, template);
            Assert.Contains("\"brivovel_improve_tab\": \"IMPROVE\"", File.ReadAllText(template));

            var doCrafting = AccessTools.Method(typeof(InventoryGui), "DoCrafting");
            Assert.Contains(Plugin.ModGuid, Harmony.GetPatchInfo(doCrafting).Owners);
            Assert.True(new[] { "br_spawn", "br_set_rarity", "br_item_info" }.All(Terminal.commands.ContainsKey));

            // An edited template survives the next start.
            File.WriteAllText(template, "{ \"brivovel_improve_tab\": \"BETTER\" }");
            Reload();
            Assert.Contains("BETTER", File.ReadAllText(template));
            Assert.Equal("BETTER", Localization.instance.Localize("$brivovel_improve_tab"));

            World.Unload();
            Patches info = Harmony.GetPatchInfo(doCrafting);
            // GetPatchInfo may give null once a method has no patches left, so the test accepts
            // either null or an owner list without the mod id.
            Assert.True(info == null || !info.Owners.Contains(Plugin.ModGuid));
        }
    }
}
