// Stand-in for Unity's UI packages (UnityEngine.Events, UnityEngine.UI, TMPro) and its profiler
// markers (Unity.Profiling): widgets keep what is set on them; nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public abstract class UnityEventBase
    {
        internal abstract UnityEventBase Copy();
    }

    public class UnityEvent : UnityEventBase
    {
        private readonly List<UnityAction> _listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) => _listeners.Add(call);
        public void RemoveAllListeners() => _listeners.Clear();

        public void Invoke()
        {
            foreach (UnityAction listener in _listeners.ToArray()) listener();
        }

        internal override UnityEventBase Copy()
        {
            UnityEvent copy = (UnityEvent)Activator.CreateInstance(GetType());
            copy._listeners.AddRange(_listeners);
            return copy;
        }
    }
}

namespace UnityEngine
{
    public class RectOffset
    {
        public int left;
        public int right;
        public int top;
        public int bottom;
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
    }

    public class Image : Graphic
    {
        public enum Type
        {
            Simple,
            Sliced,
            Tiled,
            Filled
        }

        public Sprite sprite { get; set; }
        public Type type { get; set; }
    }

    public class Selectable : MonoBehaviour
    {
        public bool interactable { get; set; } = true;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : Events.UnityEvent
        {
        }

        /// <summary>
        /// The setter is private in this stub, unlike Unity's Button, whose onClick property can
        /// also be assigned a new event.
        /// </summary>
        public ButtonClickedEvent onClick { get; private set; } = new ButtonClickedEvent();

        /// <summary>Stand-in only: a click, as the user gives it; a non-interactable button ignores it.</summary>
        public void Click()
        {
            if (interactable && isActiveAndEnabled) onClick.Invoke();
        }
    }

    public class Shadow : MonoBehaviour
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
        public bool useGraphicAlpha { get; set; } = true;
    }

    public class Outline : Shadow
    {
    }

    public class VerticalLayoutGroup : MonoBehaviour
    {
        public RectOffset padding { get; set; } = new RectOffset();
        public float spacing { get; set; }
    }

    public class LayoutElement : MonoBehaviour
    {
        public bool ignoreLayout { get; set; }
    }
}

namespace TMPro
{
    using UnityEngine;

    public enum TextWrappingModes
    {
        NoWrap,
        Normal
    }

    public enum TextOverflowModes
    {
        Overflow,
        Ellipsis,
        Truncate
    }

    public class TMP_Text : UnityEngine.UI.Graphic
    {
        private Material _fontMaterial;

        public string text { get; set; } = string.Empty;
        public bool richText { get; set; } = true;
        public float fontSize { get; set; } = 18f;
        public float lineSpacing { get; set; }
        public TextWrappingModes textWrappingMode { get; set; }
        public TextOverflowModes overflowMode { get; set; }
        public Vector4 margin { get; set; }
        public float outlineWidth { get; set; }
        public Color outlineColor { get; set; }
        public Material fontMaterial => _fontMaterial ?? (_fontMaterial = new Material(Shader.Find("Standard")));
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}

namespace Unity.Profiling
{
    /// <summary>Named timing markers; nothing is recorded.</summary>
    public struct ProfilerMarker
    {
        public string Name { get; }

        public ProfilerMarker(string name) { Name = name; }

        /// <summary>
        /// Returns an empty scope whose Dispose does nothing, so no sample is ever begun or ended
        /// in this stub, unlike Unity, where Auto begins the marker's sample and disposing the
        /// scope ends it.
        /// </summary>
        public AutoScope Auto() => new AutoScope();

        public struct AutoScope : IDisposable
        {
            public void Dispose() { }
        }
    }
}
