/*
 * Supplies the display side of the Runeforging skill. It provides an icon with a generated
 * one-pixel fallback, and a lazily created singleton that maps the skill onto the native SkillType
 * value 16050 and holds its icon. A Harmony prefix swaps the native name token in skill-up
 * messages for the localized Runeforging name.
 */
using HarmonyLib;
using UnityEngine;

namespace QuanoTia.Runeforging
{
    internal static class RuneforgingIconUtil
    {
        /// <summary>
        /// Cached fallback sprite, built on first need so repeated reads don't create a new
        /// Texture2D each time.
        /// </summary>
        private static Sprite _placeholder;

        internal static Sprite Placeholder
        {
            // A set Plugin.runeforging_icon always wins, even after the fallback was built;
            // otherwise the cached fallback is returned, created once.
            get
            {
                if (Plugin.runeforging_icon != null)
                    return Plugin.runeforging_icon;

                if (_placeholder != null)
                    return _placeholder;

                Texture2D texture = new Texture2D(1, 1, TextureFormat.RGBA32, false);
                texture.SetPixel(0, 0, new Color(1f, 0.78f, 0.25f, 1f));
                // Apply(false, true) uploads the pixel without mipmaps and makes the texture no
                // longer readable from script.
                texture.Apply(false, true);

                // The rect covers the whole 1x1 texture and the pivot is centred.
                _placeholder = Sprite.Create(texture, new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f));
                _placeholder.name = "Brivovel_Runeforging_Icon";
                return _placeholder;
            }
        }
    }

    /// <summary>
    /// Display adapter for the Runeforging skill, backed by the fixed
    /// native skill id 16050.
    /// </summary>
    public sealed class RuneforgingSkill
    {
        public const int FixedSkillId = 16050;
        public const string InternalKey = "runeforging";
        public const string EnglishName = "Runeforging";
        public const string NameToken = "$brivovel_runeforging_skill_name";
        public const string NativeNameToken = "$skill_16050";
        public const string DescToken = "$brivovel_runeforging_skill_desc";

        private static RuneforgingSkill _instance;
        private Sprite _icon;

        /// <summary>
        /// Lazy singleton without locking; the constructor runs on first access and captures the
        /// icon available at that moment.
        /// </summary>
        public static RuneforgingSkill Instance => _instance ?? (_instance = new RuneforgingSkill());

        public Skills.SkillType SkillType { get; private set; }

        private RuneforgingSkill()
        {
            // The fixed id is cast straight to the game's enum, so the native Skills API addresses
            // this skill by that number.
            SkillType = (Skills.SkillType)FixedSkillId;
            _icon = RuneforgingIconUtil.Placeholder;
        }

        public Sprite Icon => _icon != null ? _icon : RuneforgingIconUtil.Placeholder;

        /// <summary>
        /// Null is ignored, so a failed icon load keeps the current sprite.
        /// </summary>
        public void SetIcon(Sprite icon)
        {
            if (icon != null)
                _icon = icon;
        }
    }

    // ------------------------------------------------------------------
    // LEVEL-UP MESSAGE LOCALIZATION PATCH
    // ------------------------------------------------------------------

    /// <summary>
    /// Replaces the native skill name token in level-up messages with the
    /// localized Runeforging name before Player.Message shows it.
    /// </summary>
    internal static class RuneforgingSkillLevelupMessagePatch
    {
        [HarmonyPatch(typeof(Player), nameof(Player.Message),
            typeof(MessageHud.MessageType), typeof(string), typeof(int),
            typeof(Sprite), typeof(bool))]
        private static class Player_Message_Patch
        {
            /// <summary>
            /// Only messages starting with the skill-up token are changed, and every occurrence of
            /// the native name token in them is replaced; null, empty and other messages pass
            /// through unchanged.
            /// </summary>
            private static void Prefix(ref string msg)
            {
                if (string.IsNullOrEmpty(msg)) return;
                if (!msg.StartsWith("$msg_skillup")) return;

                string nativeToken = RuneforgingSkill.NativeNameToken;
                if (msg.Contains(nativeToken))
                {
                    msg = msg.Replace(nativeToken,
                        QuanoTia.LocalizationSystem.TranslationTool.Localize(
                            RuneforgingSkill.NameToken));
                }
            }
        }
    }
}
