/*
 * Exercises the custom skill through the game's own systems. That covers raising and resetting
 * from the console with aliases, XP and level-ups, the skills dialog row, and persistence as a
 * "level|xp" string in the player's custom data. A plugin placed in the plugins folder is also
 * checked, by running a separate host process. The stored string is read back whenever the level
 * is queried, so the tests check the stored text and the level side by side.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using QuanoTia.Runeforging;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
    /// <summary>J12: the Runeforging skill through the game's skills, player and console.</summary>
    public class RuneforgingTests : WorldTest
    {
        private const string StateKey = "BRIVOVEL_RUNEFORGING_SKILL_STATE_V1";
        /// <summary>
        /// The console also accepts this id in the form skill_16050.
        /// </summary>
        private static readonly Skills.SkillType Runeforging = (Skills.SkillType)16050;

        /// <summary>
        /// Read fresh from the player's skills on every access.
        /// </summary>
        private float Level => World.Player.GetSkills().GetSkillLevel(Runeforging);

        /// <summary>
        /// The most recent line written to the console.
        /// </summary>
        private string LastLine => World.Console.m_chatBuffer[World.Console.m_chatBuffer.Count - 1];

        [Fact]
        public void RaisedByAliasAndXpIsKeptAcrossSaveAndLoadIntoFreshPlayer()
        {
            World.RunLine("raiseskill rune forging 12.5");
            // The console prints the whole level: 12.5 shows as 12.
            Assert.Equal("Runeforging = 12", LastLine);

            // A status effect doubles the XP: 10 x 2 x step 0.75 = 15 reaches the 13 that level 12 needs.
            World.Player.GetSEMan().AddStatusEffect(new StatusEffect { m_raiseSkill = Skills.SkillType.All, m_raiseSkillModifier = 1f });
            // Afterwards the stored state reads 13.5 with 2 XP left over, since 15 − 13 = 2.
            RuneforgingSkillSystem.Raise(World.Player, 10f);
            Assert.Contains("$msg_skillup Runeforging: 13", World.MessageHud.m_shown);
            World.SkillsDialog.Setup(World.Player);
            TMP_Text row = World.SkillsDialog.GetComponentsInChildren<TMP_Text>().Single(t => t.name == "name" && t.text == "Runeforging");
            // The row's icon must be the very sprite the skill registers.
            Assert.Same(RuneforgingSkill.Instance.Icon, row.transform.parent.Find("icon").GetComponent<Image>().sprite);

            ZPackage saved = new ZPackage();
            World.Player.Save(saved);
            GameObject go = new GameObject("FreshPlayer");
            // The object is inactive while Skills and Player are added, so Unity defers their
            // Awake until both exist.
            go.SetActive(false);
            go.AddComponent<Skills>();
            Player fresh = go.AddComponent<Player>();
            go.SetActive(true);
            // Loads from a fresh package over the saved bytes, so the new player sees only what
            // was serialized.
            fresh.Load(new ZPackage(saved.GetArray()));

            Assert.Equal("13.5|2", fresh.m_customData[StateKey]);
            Assert.Equal(13.5f, fresh.GetSkills().GetSkillLevel(Runeforging));
            // The skill factor is the level divided by 100: 13.5 gives 0.135.
            Assert.Equal(0.135f, fresh.GetSkillFactor(Runeforging), 4);
        }

        [Fact]
        public void DeathAndResetKeepTheStoredStateInStep()
        {
            World.RunLine("raiseskill runeforge 30");
            // Losing a quarter takes 30 down to 22.5 and sets the XP part to 0.
            World.Player.GetSkills().LowerAllSkills(0.25f);
            Assert.Equal("22.5|0", World.Player.m_customData[StateKey]);
            Assert.Equal(22.5f, Level);

            World.Player.GetSkills().ResetSkill(Runeforging);
            Assert.Equal(0f, Level);

            World.RunLine("raiseskill runeforge 5");
            // Aliases with spaces work for reset as well as raise.
            World.RunLine("resetskill Rune Forging");
            Assert.Equal("Runeforging reset", LastLine);
            Assert.Equal("0|0", World.Player.m_customData[StateKey]);
        }

        [Fact]
        public void ConsoleAliasesAreSanitizedAndOtherSkillsReachTheGame()
        {
            // The "$" prefix is stripped and 150 is capped at 100. A near-miss name is rejected.
            // "swords" goes to the game's own skill, leaving Runeforging at 0.
            foreach ((string line, string printed, float level) in new[]
            {
                ("raiseskill Rune-Forging 7", "Runeforging = 7", 7f),
                ("raiseskill RUNEFORGE 7", "Runeforging = 7", 7f),
                ("raiseskill skill_16050 7", "Runeforging = 7", 7f),
                ("raiseskill $runeforging 150", "Runeforging = 100", 100f),
                ("raiseskill runeforger 7", "Skill not found runeforger", 0f),
                ("raiseskill swords 7", "Skill Swords = 7", 0f)
            })
            {
                World.RunLine("resetskill runeforging");
                World.RunLine(line);
                // Resetting first makes each case start from level 0. The tuple includes the line,
                // so a failure names its case.
                Assert.Equal((line, printed, level), (line, LastLine, Level));
            }
        }

        [Fact]
        public void StoredStateIsClampedOrRejectedForTheNativeLevel()
        {
            World.RunLine("raiseskill runeforging 3");
            // Valid stored levels are clamped to 0..100 (250 becomes 100, −4 becomes 0), and
            // exponent notation is read. A missing part, a non-number, NaN or a bad XP part makes
            // the stored state ignored, so the native level 3 stands.
            foreach ((string stored, float level) in new[]
            {
                ("40|3", 40f), ("1e1|0", 10f), ("250|5", 100f), ("-4|0", 0f),
                ("12|", 3f), ("|12", 3f), ("12", 3f), ("abc|1", 3f), ("NaN|1", 3f), ("12|x", 3f)
            })
            {
                // Writing the custom data directly is enough: Level picks it up on the next query.
                World.Player.m_customData[StateKey] = stored;
                Assert.Equal((stored, level), (stored, Level));
            }
        }

        /// <summary>
        /// The skill-overhaul stand-in is loaded only by a separate run of the example host with the
        /// stand-in in its plugins folder, so this test process never loads it.
        /// </summary>
        [Fact]
        public async Task SkillOverhaulPluginInThePluginsFolderIsBoundForItsRun()
        {
            string root = Path.Combine(ConfigPath, "BepInEx");
            Directory.CreateDirectory(Path.Combine(root, "plugins"));
            // The plugin assembly is copied only into this run's plugins folder under ConfigPath.
            File.Copy(Path.Combine(AppContext.BaseDirectory, "standins", "SkillsReworked.dll"), Path.Combine(root, "plugins", "SkillsReworked.dll"));

            // Uses the dotnet host running this test when that variable is set, otherwise dotnet
            // from PATH.
            ProcessStartInfo start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Example.dll"));
            start.ArgumentList.Add(Path.Combine(root, "config"));
            using Process run = Process.Start(start);
            // Standard error is drained concurrently, so a full error pipe cannot stall the child
            // while stdout is being read.
            Task<string> errors = run.StandardError.ReadToEndAsync();
            run.StandardInput.WriteLine("raiseskill runeforging 10");
            // Closing stdin ends the host's input after one command, which lets it exit.
            run.StandardInput.Close();
            string output = await run.StandardOutput.ReadToEndAsync();
            await run.WaitForExitAsync();

            // On failure, the assertion message is the child's error output.
            Assert.True(run.ExitCode == 0, await errors);
            Assert.Contains("[Runeforging/SkillsReworked] SkillsReworked display active", output);
            Assert.Contains("Runeforging = 10", output);
            // The copied assembly must appear only in the child process, never in this one.
            Assert.DoesNotContain(AppDomain.CurrentDomain.GetAssemblies(), a => a.GetName().Name.Contains("SkillsReworked"));
        }
    }
}
