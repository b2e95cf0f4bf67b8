/*
 * Exercises the translation loader and TranslationTool.Format. Files in the translation folder are
 * merged over English for the selected language, and a malformed file or a null value leaves the
 * English words in place. The start menu applies them again, and Format gives back its text
 * unformatted whenever formatting fails.
 */
using System.IO;
using HarmonyLib;
using QuanoTia.LocalizationSystem;
using Xunit;

namespace Tests
{
    /// <summary>J4: community translations layered over English, and the format fallback.</summary>
    public class TranslationTests : WorldTest
    {
        [Fact]
        public void SelectedLanguageGetsItsWordsOverEnglish()
        {
            string folder = Path.Combine(ConfigPath, "Brivovel Runeforging-translation");
            Directory.CreateDirectory(folder);
            // A truncated JSON file sits beside the good one; German must still load for the
            // asserts below to pass.
            File.WriteAllText(Path.Combine(folder, "Broken.json"), "{ \"brivovel_improve_tab\": ");
            File.WriteAllText(Path.Combine(folder, "German.json"), "{ \"brivovel_improve_tab\": \"VEREDELN\", \"brivovel_improve_button\": null }");
            Assert.NotNull(World);
            Localization localization = Localization.instance;

            localization.SetupLanguage("German");
            Assert.Equal("VEREDELN", localization.Localize("$brivovel_improve_tab"));
            // The null value in German.json keeps the English word rather than clearing it, and
            // keys German lacks fall back to English too.
            Assert.Equal("Improve", localization.Localize("$brivovel_improve_button"));
            Assert.Equal("Maximum rarity reached", localization.Localize("$brivovel_improve_max"));

            // The start menu adds the selected language's words again.
            localization.AddWord("brivovel_improve_tab", "stale");
            // SetupGui is private, so it is invoked through reflection; it must overwrite the
            // stale word with the German value.
            AccessTools.Method(typeof(FejdStartup), "SetupGui").Invoke(FejdStartup.instance, null);
            Assert.Equal("VEREDELN", localization.Localize("$brivovel_improve_tab"));
        }

        /// <summary>
        /// The second row has one argument for two placeholders and the third has an unbalanced
        /// brace, so both fail to format; for a $ token the returned text is the localized
        /// template, not the token itself.
        /// </summary>
        [Theory]
        [InlineData("$brivovel_improve_header", new object[] { "Rare", "Epic" }, "Rare → Epic")]
        [InlineData("$brivovel_improve_header", new object[] { "Rare" }, "{0} → {1}")]
        [InlineData("{0} of {x", new object[] { "one" }, "{0} of {x")]
        public void FormatFallsBackToTheUnformattedTextOnABadFormat(string token, object[] args, string expected)
        {
            Assert.NotNull(World);
            Assert.Equal(expected, TranslationTool.Format(token, args));
        }
    }
}
