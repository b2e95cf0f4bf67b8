// Stand-in for the game's world services (global namespace): grid positions, child search, the
// zone system's global keys, the network and its prefab table, save packages, messages, effects,
// bars, the text prompt, tooltips, the localization table, the start menu and the hotbar.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

[Serializable]
public struct Vector2i
{
    public int x;
    public int y;

    public Vector2i(int x, int y) { this.x = x; this.y = y; }

    public static Vector2i zero => new Vector2i(0, 0);
}

public static class Utils
{
    public enum IterativeSearchType
    {
        DepthFirst,
        BreadthFirst
    }

    /// <summary>Finds a descendant of <paramref name="aParent"/> by name.</summary>
    public static Transform FindChild(Transform aParent, string aName, IterativeSearchType searchType = IterativeSearchType.BreadthFirst)
    {
        List<Transform> open = new List<Transform>();
        foreach (Transform child in aParent) open.Add(child);
        while (open.Count > 0)
        {
            int index = searchType == IterativeSearchType.DepthFirst ? open.Count - 1 : 0;
            Transform current = open[index];
            open.RemoveAt(index);
            if (current.name == aName) return current;
            List<Transform> children = new List<Transform>();
            foreach (Transform child in current) children.Add(child);
            if (searchType == IterativeSearchType.DepthFirst) children.Reverse();
            open.AddRange(children);
        }
        return null;
    }

    /// <summary>A copy's name without its "(Clone)" suffix.</summary>
    public static string GetPrefabName(string name) => name.EndsWith("(Clone)") ? name.Substring(0, name.Length - 7) : name;
}

public enum GlobalKeys
{
    NoCraftCost,
    NoBuildCost
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public int m_worldLevel;
    private readonly HashSet<GlobalKeys> m_globalKeys = new HashSet<GlobalKeys>();

    private void Awake() => instance = this;

    public bool GetGlobalKey(GlobalKeys key) => m_globalKeys.Contains(key);
    public void SetGlobalKey(GlobalKeys key) => m_globalKeys.Add(key);
}

/// <summary>The network session: a server (local or dedicated) or a client of one.</summary>
public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public bool m_isServer = true;
    public bool m_isDedicated;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_isDedicated;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake() => instance = this;

    public GameObject GetPrefab(string name) => m_prefabs.Find(p => p != null && p.name == name);

    public List<string> GetPrefabNames() => m_prefabs.ConvertAll(p => p.name);
}

/// <summary>A save package: values written in order and read back in the same order.</summary>
public class ZPackage
{
    private readonly MemoryStream m_stream;
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage() : this(new byte[0]) { }

    public ZPackage(byte[] data)
    {
        m_stream = new MemoryStream();
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public byte[] GetArray() => m_stream.ToArray();
    public void Write(string data) => m_writer.Write(data);
    public void Write(int data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public string ReadString() => m_reader.ReadString();
    public int ReadInt() => m_reader.ReadInt32();
    public float ReadSingle() => m_reader.ReadSingle();
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    public static MessageHud instance;

    /// <summary>Stand-in only: every message shown, in order.</summary>
    public readonly List<string> m_shown = new List<string>();

    private void Awake() => instance = this;

    /// <summary>Shows (prints) a localized message.</summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        string shown = Localization.instance != null ? Localization.instance.Localize(text) : text;
        if (amount > 1) shown += " x" + amount;
        m_shown.Add(shown);
        System.Console.WriteLine("[" + type + "] " + shown);
    }
}

[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    /// <summary>Places a copy of each enabled effect prefab at the position.</summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        List<GameObject> created = new List<GameObject>();
        foreach (EffectData effect in m_effectPrefabs)
        {
            if (!effect.m_enabled || effect.m_prefab == null) continue;
            GameObject go = UnityEngine.Object.Instantiate(effect.m_prefab, basePos, baseRot);
            if (baseParent != null) go.transform.SetParent(baseParent, true);
            created.Add(go);
        }
        return created.ToArray();
    }
}

public class GuiBar : MonoBehaviour
{
    public float m_value;
    public float m_maxValue = 1f;

    public void SetMaxValue(float value) => m_maxValue = value;
    public void SetValue(float value) => m_value = Mathf.Clamp(value, 0f, m_maxValue);
}

public interface TextReceiver
{
    string GetText();
    void SetText(string text);
}

/// <summary>The game's text prompt.</summary>
public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public string m_topic = string.Empty;
    public string m_text = string.Empty;
    public int m_charLimit;
    private TextReceiver m_queuedSign;
    private bool m_visible;

    private void Awake() => instance = this;

    public bool IsVisible() => m_visible;

    public void RequestText(TextReceiver sign, string topic, int charLimit)
    {
        m_queuedSign = sign;
        m_topic = topic;
        m_charLimit = charLimit;
        m_text = sign.GetText();
        m_visible = true;
    }

    /// <summary>Stand-in only: the user types <paramref name="text"/> into the open prompt and confirms it.</summary>
    public void TypeAndConfirm(string text)
    {
        if (!m_visible) return;
        m_text = m_charLimit > 0 && text.Length > m_charLimit ? text.Substring(0, m_charLimit) : text;
        m_visible = false;
        m_queuedSign.SetText(m_text);
    }
}

/// <summary>A tooltip on a widget; the shared tooltip object shows the one hovered.</summary>
public class UITooltip : MonoBehaviour
{
    private static GameObject m_tooltip;
    public GameObject m_tooltipPrefab;
    public string m_topic = string.Empty;
    public string m_text = string.Empty;

    /// <summary>The pointer enters the widget: the shared tooltip is made if needed and filled.</summary>
    public void OnHoverStart(GameObject go)
    {
        if (m_tooltip == null && m_tooltipPrefab != null) m_tooltip = Instantiate(m_tooltipPrefab, transform.root);
        if (m_tooltip == null) return;
        m_tooltip.SetActive(true);
        UpdateTextElements();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateTextElements()
    {
        if (m_tooltip == null) return;
        Transform topic = Utils.FindChild(m_tooltip.transform, "Topic");
        Transform text = Utils.FindChild(m_tooltip.transform, "Text");
        if (topic != null && topic.GetComponent<TMP_Text>() != null) topic.GetComponent<TMP_Text>().text = Localization.instance.Localize(m_topic);
        if (text != null && text.GetComponent<TMP_Text>() != null) text.GetComponent<TMP_Text>().text = Localization.instance.Localize(m_text);
    }
}

/// <summary>The game's word table for the selected language; words are stored without "$".</summary>
public class Localization
{
    private static Localization m_instance;
    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>();
    private string m_language = "English";
    private static readonly Regex Word = new Regex(@"\$[A-Za-z0-9_]+");

    public static Localization instance => m_instance ?? (m_instance = new Localization());

    public string GetSelectedLanguage() => m_language;

    /// <summary>Selects a language: its words replace those of the language before.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupLanguage(string language)
    {
        m_language = language;
        m_words.Clear();
        LoadCSV(null, language);
    }

    /// <summary>Adds the words of one language from "key,text" lines.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool LoadCSV(string csv, string language)
    {
        if (string.IsNullOrEmpty(csv)) return false;
        foreach (string line in csv.Split('\n'))
        {
            int split = line.IndexOf(',');
            if (split > 0) AddWord(line.Substring(0, split).Trim(), line.Substring(split + 1).Trim());
        }
        return true;
    }

    public void AddWord(string key, string text) => m_words[key] = text;

    /// <summary>Replaces each "$word" with its text; a word the table lacks stays as it is.</summary>
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        return Word.Replace(text, m => m_words.TryGetValue(m.Value.Substring(1), out string word) ? word : m.Value);
    }
}

/// <summary>The start menu.</summary>
public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;

    private void Awake() => instance = this;

    /// <summary>Builds the menu's widgets; the stand-in has none to build.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetupGui()
    {
    }

    private void Start() => SetupGui();
}

/// <summary>The hotbar: one child per slot of the inventory's first row.</summary>
public class HotkeyBar : MonoBehaviour
{
    private const int Slots = 8;

    private void Update()
    {
        if (Player.m_localPlayer != null) UpdateIcons(Player.m_localPlayer);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateIcons(Player player)
    {
        while (transform.childCount < Slots)
        {
            GameObject slot = new GameObject("slot" + transform.childCount);
            slot.AddComponent<RectTransform>();
            slot.transform.SetParent(transform, false);
            GameObject icon = new GameObject("icon");
            icon.AddComponent<RectTransform>();
            icon.AddComponent<Image>();
            icon.transform.SetParent(slot.transform, false);
        }
        List<ItemDrop.ItemData> bound = new List<ItemDrop.ItemData>();
        if (player != null) player.GetInventory().GetBoundItems(bound);
        for (int i = 0; i < Slots; i++)
        {
            Image icon = transform.GetChild(i).Find("icon").GetComponent<Image>();
            ItemDrop.ItemData item = bound.Find(b => b.m_gridPos.x == i);
            icon.gameObject.SetActive(item != null);
            icon.sprite = item != null ? item.GetIcon() : null;
        }
    }
}
