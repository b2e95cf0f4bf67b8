// Stand-in for Unity's immediate-mode GUI (UnityEngine.GUI, GUILayout): every drawing call is
// recorded with the GUI.enabled state it was drawn in, and a user's clicks and typed text are
// queued beforehand (stand-in only) and handed to the control they were meant for. A disabled
// control takes no input, as in Unity.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class GUI
    {
        public static bool enabled { get; set; } = true;
    }

    public sealed class GUILayoutOption
    {
        internal readonly string m_kind;
        internal readonly float m_value;

        internal GUILayoutOption(string kind, float value) { m_kind = kind; m_value = value; }
    }

    public static class GUILayout
    {
        /// <summary>One drawn control: its kind ("Button", "TextField", "Label", ...), its text and whether it was enabled.</summary>
        public struct Drawn
        {
            public string Kind;
            public string Text;
            public bool Enabled;
        }

        /// <summary>Stand-in only: what has been drawn since the last ClearRecord.</summary>
        public static readonly List<Drawn> Record = new List<Drawn>();
        private static readonly List<string> Clicks = new List<string>();
        private static readonly List<KeyValuePair<string, string>> Typing = new List<KeyValuePair<string, string>>();

        /// <summary>Stand-in only: the user clicks the next button drawn with this label.</summary>
        public static void QueueClick(string label) => Clicks.Add(label);

        /// <summary>Stand-in only: the user types into the next text field drawn holding <paramref name="current"/>, leaving it as <paramref name="typed"/>.</summary>
        public static void QueueText(string current, string typed) => Typing.Add(new KeyValuePair<string, string>(current, typed));

        public static void ClearRecord()
        {
            Record.Clear();
            Clicks.Clear();
            Typing.Clear();
        }

        private static void Draw(string kind, string text) => Record.Add(new Drawn { Kind = kind, Text = text, Enabled = GUI.enabled });

        public static bool Button(string text, params GUILayoutOption[] options)
        {
            Draw("Button", text);
            if (!GUI.enabled) return false;
            return Clicks.Remove(text);
        }

        public static string TextField(string text, params GUILayoutOption[] options)
        {
            Draw("TextField", text);
            if (!GUI.enabled) return text;
            int index = Typing.FindIndex(t => t.Key == text);
            if (index < 0) return text;
            string typed = Typing[index].Value;
            Typing.RemoveAt(index);
            return typed;
        }

        public static void Label(string text, params GUILayoutOption[] options) => Draw("Label", text);
        public static void Space(float pixels) => Draw("Space", string.Empty);
        public static void FlexibleSpace() => Draw("FlexibleSpace", string.Empty);
        public static void BeginVertical(params GUILayoutOption[] options) => Draw("BeginVertical", string.Empty);
        public static void EndVertical() => Draw("EndVertical", string.Empty);
        public static void BeginHorizontal(params GUILayoutOption[] options) => Draw("BeginHorizontal", string.Empty);
        public static void EndHorizontal() => Draw("EndHorizontal", string.Empty);
        public static GUILayoutOption Width(float width) => new GUILayoutOption("Width", width);
        public static GUILayoutOption MinWidth(float width) => new GUILayoutOption("MinWidth", width);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption("ExpandWidth", expand ? 1f : 0f);
    }
}
