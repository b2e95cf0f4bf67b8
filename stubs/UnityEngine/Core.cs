// Stand-in for the Unity engine's object model (UnityEngine): objects, game objects, components,
// behaviours and their lifecycle messages, the transform hierarchy, Instantiate and Destroy, time,
// logging, and one stand-in-only call (EngineLoop.RunFrame) that runs a frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideAndDontSave = 61
    }

    /// <summary>Called on a copy after Instantiate has copied its fields, as Unity does after deserializing.</summary>
    public interface ISerializationCallbackReceiver
    {
        void OnBeforeSerialize();
        void OnAfterDeserialize();
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        /// <summary>
        /// The required type is ignored, so AddComponent never adds it, whereas Unity adds a
        /// component's required components along with it.
        /// </summary>
        public RequireComponent(Type requiredComponent) { }
    }

    public class Object
    {
        private static int _nextId;
        private readonly int _id = ++_nextId;
        private string _name = string.Empty;
        internal bool m_destroyed;

        public virtual string name { get => _name; set => _name = value ?? string.Empty; }
        public HideFlags hideFlags { get; set; }

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.m_destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);
        public override int GetHashCode() => _id;
        /// <summary>
        /// Gives only the name, while Unity's ToString also shows the object's type in parentheses.
        /// </summary>
        public override string ToString() => name;

        /// <summary>Destroys at once: the object, and for a game object its components and children.</summary>
        public static void Destroy(Object obj)
        {
            // Destruction happens at once: OnDisable and OnDestroy run before Destroy returns, and
            // the object compares equal to null from then on. Unity defers destruction to the end
            // of the current frame. Unity also refuses to destroy a Transform component, but this
            // stub removes one like any other component.
            if (IsNull(obj)) return;
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Component c) c.gameObject.RemoveComponent(c);
            else obj.m_destroyed = true;
        }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null) return (T)original.CopyPlain();
            GameObject copy = Cloner.Clone(source, parent);
            if (original is GameObject) return copy as T;
            int index = source.m_components.IndexOf((Component)(object)original);
            return (T)(object)copy.m_components[index];
        }

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            GameObject copy = Cloner.Clone(original, null, position, rotation);
            return copy;
        }

        /// <summary>The live objects of the type: game objects, or components on them.</summary>
        public static T[] FindObjectsOfType<T>(bool includeInactive = false) where T : Object
        {
            List<T> result = new List<T>();
            foreach (GameObject go in GameObject.All.ToArray())
            {
                if (!includeInactive && !go.activeInHierarchy) continue;
                if (go is T t) result.Add(t);
                foreach (Component c in go.m_components)
                    if (c is T tc) result.Add(tc);
            }
            return result.ToArray();
        }

        internal virtual Object CopyPlain()
        {
            // Every field is copied, including private and non-serialized ones. Lists, arrays and
            // other reference fields end up shared with the original. Unity copies only serialized
            // fields and gives the copy its own lists and arrays.
            Object copy = (Object)MemberwiseClone();
            typeof(Object).GetField("_id", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(copy, ++_nextId);
            // A component's name is its game object's, which the copy gets from Instantiate.
            if (!(copy is Component)) copy.name = name + "(Clone)";
            return copy;
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// No Awake or OnEnable runs on the new instance, unlike Unity, which calls both from
        /// CreateInstance.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => Activator.CreateInstance<T>();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        private bool _activeSelf = true;
        internal static readonly List<GameObject> All = new List<GameObject>();

        public GameObject(string name) : this(name, true) { }

        /// <summary>Builds a game object that can be inactive from the start, so no Awake runs until it is activated.</summary>
        internal GameObject(string name, bool active)
        {
            this.name = name;
            _activeSelf = active;
            All.Add(this);
            AddComponent(typeof(Transform));
        }

        public Transform transform => (Transform)m_components[0];
        public GameObject gameObject => this;
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => !m_destroyed && _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_activeSelf == value || m_destroyed) return;
            bool was = activeInHierarchy;
            _activeSelf = value;
            bool now = activeInHierarchy;
            if (was != now) NotifyActiveChanged(now);
        }

        internal void NotifyActiveChanged(bool active)
        {
            foreach (Component c in m_components.ToArray())
            {
                // A disabled behaviour is skipped entirely, so it gets no Awake on activation
                // until it is enabled. Unity runs Awake on activation even for a disabled script.
                if (!(c is Behaviour b) || !b.enabled) continue;
                if (active)
                {
                    b.EnsureAwake();
                    b.Send("OnEnable");
                }
                else
                {
                    b.Send("OnDisable");
                }
            }
            foreach (Transform child in transform.Children.ToArray())
                if (child.gameObject.activeSelf) child.gameObject.NotifyActiveChanged(active);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (componentType.IsSubclassOf(typeof(Transform)) && m_components.Count > 0 && m_components[0].GetType() == typeof(Transform))
            {
                // A RectTransform replaces the plain transform, as it does in Unity.
                Transform old = (Transform)m_components[0];
                Transform rect = (Transform)Activator.CreateInstance(componentType, true);
                rect.m_gameObject = this;
                rect.CopyHierarchyFrom(old);
                m_components[0] = rect;
                return rect;
            }
            if (componentType == typeof(Transform) && m_components.Count > 0) return m_components[0];
            Component c = (Component)Activator.CreateInstance(componentType, true);
            c.m_gameObject = this;
            m_components.Add(c);
            if (c is ParticleSystem && GetComponent<ParticleSystemRenderer>() == null) AddComponent(typeof(ParticleSystemRenderer));
            if (c is Behaviour b && activeInHierarchy)
            {
                b.EnsureAwake();
                if (b.enabled && !c.m_destroyed) b.Send("OnEnable");
            }
            return c;
        }

        internal void RemoveComponent(Component c)
        {
            if (c is Behaviour b && b.enabled && activeInHierarchy && b.m_awoken) b.Send("OnDisable");
            if (c is Behaviour d && d.m_awoken) d.Send("OnDestroy");
            c.m_destroyed = true;
            m_components.Remove(c);
        }

        internal void DestroyTree()
        {
            if (m_destroyed) return;
            foreach (Transform child in transform.Children.ToArray()) child.gameObject.DestroyTree();
            bool active = activeInHierarchy;
            foreach (Component c in m_components.ToArray())
            {
                if (c is Behaviour b && b.m_awoken)
                {
                    if (active && b.enabled) b.Send("OnDisable");
                    b.Send("OnDestroy");
                }
            }
            foreach (Component c in m_components) c.m_destroyed = true;
            transform.SetParent(null, false);
            m_destroyed = true;
            All.Remove(this);
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type) => m_components.FirstOrDefault(c => type.IsInstanceOfType(c) && !c.m_destroyed);

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            List<T> result = new List<T>();
            GetComponentsInChildren(includeInactive, result);
            return result.ToArray();
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            result.Clear();
            Collect(this, includeInactive, result);
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> result)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (Component c in go.m_components)
                if (c is T t) result.Add(t);
            foreach (Transform child in go.transform.Children) Collect(child.gameObject, includeInactive, result);
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject.transform;
        public override string name { get => m_gameObject.name; set => m_gameObject.name = value; }

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_gameObject.GetComponent(type);
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) => m_gameObject.GetComponentsInChildren(includeInactive, result);
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;
        internal bool m_awoken;
        internal bool m_started;
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (m_gameObject == null || !m_gameObject.activeInHierarchy) return;
                EnsureAwake();
                Send(value ? "OnEnable" : "OnDisable");
            }
        }

        public bool isActiveAndEnabled => _enabled && m_gameObject != null && m_gameObject.activeInHierarchy;

        internal void EnsureAwake()
        {
            if (m_awoken) return;
            m_awoken = true;
            Send("Awake");
        }

        /// <summary>Calls a lifecycle message (Awake, Start, Update, ...) declared on the behaviour's type or a base type.</summary>
        internal void Send(string message)
        {
            Type type = GetType();
            if (!Messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[(type, message)] = method;
            }
            if (method == null) return;
            // A message written as an IEnumerator is called and its enumerator dropped, so its
            // body never runs; Unity runs Start and the like as a coroutine in that case.
            try { method.Invoke(this, null); }
            catch (TargetInvocationException e) { Debug.LogError(message + " of " + type.Name + " threw: " + e.InnerException); }
        }
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Transform : Component, IEnumerable
    {
        private Transform _parent;
        internal readonly List<Transform> Children = new List<Transform>();
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => _parent; set => SetParent(value, true); }
        public int childCount => Children.Count;
        public Transform root => _parent == null ? this : _parent.root;
        public Transform GetChild(int index) => Children[index];
        public IEnumerator GetEnumerator() => Children.ToArray().GetEnumerator();

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Vector3 forward => rotation * Vector3.forward;

        /// <summary>
        /// Applies the ancestors' rotation and lossy scale separately. The result matches Unity's
        /// matrix-based one only while every scale in the chain is uniform, and it can differ once
        /// non-uniform scale meets rotation.
        /// </summary>
        public Vector3 TransformPoint(Vector3 local) => position + rotation * Vector3.Scale(lossyScale, local);

        public Vector3 InverseTransformPoint(Vector3 world)
        {
            Vector3 s = lossyScale;
            Vector3 v = Quaternion.Inverse(rotation) * (world - position);
            return new Vector3(s.x != 0f ? v.x / s.x : 0f, s.y != 0f ? v.y / s.y : 0f, s.z != 0f ? v.z / s.z : 0f);
        }

        public void SetParent(Transform newParent) => SetParent(newParent, true);

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            // There is no check against parenting a transform under its own descendant, which
            // Unity refuses.
            if (ReferenceEquals(_parent, newParent)) return;
            Vector3 world = position;
            Quaternion worldRotation = rotation;
            bool wasActive = gameObject.activeInHierarchy;
            _parent?.Children.Remove(this);
            _parent = newParent;
            _parent?.Children.Add(this);
            // Only the world position and rotation are kept and the local scale is left as it was,
            // whereas Unity also adjusts the local scale to keep the world scale.
            if (worldPositionStays)
            {
                position = world;
                rotation = worldRotation;
            }
            bool isActive = gameObject.activeInHierarchy;
            if (wasActive != isActive && !m_destroyed) gameObject.NotifyActiveChanged(isActive);
        }

        /// <summary>Takes "a/b" paths through the children's names.</summary>
        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/'))
            {
                current = current.Children.FirstOrDefault(c => c.name == part);
                if (current == null) return null;
            }
            return current;
        }

        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t != null; t = t._parent)
                if (ReferenceEquals(t, other)) return true;
            return false;
        }

        public int GetSiblingIndex() => _parent == null ? 0 : _parent.Children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            if (_parent == null) return;
            _parent.Children.Remove(this);
            _parent.Children.Insert(Math.Max(0, Math.Min(index, _parent.Children.Count)), this);
        }

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        internal void CopyHierarchyFrom(Transform old)
        {
            localPosition = old.localPosition;
            localRotation = old.localRotation;
            localScale = old.localScale;
            _parent = old._parent;
            if (_parent != null) _parent.Children[_parent.Children.IndexOf(old)] = this;
            foreach (Transform child in old.Children)
            {
                Children.Add(child);
                child._parent = this;
            }
        }
    }

    public class RectTransform : Transform
    {
        public enum Axis
        {
            Horizontal,
            Vertical
        }

        /// <summary>
        /// These are plain stored values: unlike Unity, anchoredPosition is not linked to
        /// localPosition and no rect is computed from anchors, pivot and size.
        /// </summary>
        public Vector2 anchoredPosition { get; set; }
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; }
        public Vector2 sizeDelta { get; set; }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            // Writes the size straight into sizeDelta. That matches Unity only when the anchors
            // coincide on that axis, since Unity subtracts the parent's size times the anchor
            // spread.
            sizeDelta = axis == Axis.Horizontal ? new Vector2(size, sizeDelta.y) : new Vector2(sizeDelta.x, size);
        }
    }

    /// <summary>Copies a game object tree for Instantiate.</summary>
    internal static class Cloner
    {
        internal static GameObject Clone(GameObject source, Transform parent, Vector3? position = null, Quaternion? rotation = null)
        {
            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            GameObject copy = CopyTree(source, map, true);
            copy.name = source.name + "(Clone)";
            copy.transform.SetParent(parent, false);
            if (position.HasValue) copy.transform.position = position.Value;
            if (rotation.HasValue) copy.transform.rotation = rotation.Value;
            foreach (KeyValuePair<Object, Object> pair in map)
                if (pair.Value is Component c && !(c is Transform)) Remap(c, map);
            foreach (KeyValuePair<Object, Object> pair in map)
                if (pair.Value is ISerializationCallbackReceiver receiver) receiver.OnAfterDeserialize();
            if (source.activeSelf) copy.SetActive(true);
            return copy;
        }

        private static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map, bool root)
        {
            GameObject copy = new GameObject(source.name, root ? false : source.activeSelf);
            map[source] = copy;
            Transform from = source.transform;
            if (from.GetType() != typeof(Transform)) copy.AddComponent(from.GetType());
            Transform to = copy.transform;
            to.localPosition = from.localPosition;
            to.localRotation = from.localRotation;
            to.localScale = from.localScale;
            if (from is RectTransform rf && to is RectTransform rt)
            {
                rt.anchoredPosition = rf.anchoredPosition;
                rt.anchorMin = rf.anchorMin;
                rt.anchorMax = rf.anchorMax;
                rt.pivot = rf.pivot;
                rt.sizeDelta = rf.sizeDelta;
            }
            map[from] = to;
            foreach (Component c in source.m_components)
            {
                if (c is Transform) continue;
                Component cc = (Component)c.CopyPlain();
                cc.m_gameObject = copy;
                if (cc is Behaviour b)
                {
                    b.m_awoken = false;
                    b.m_started = false;
                }
                copy.m_components.Add(cc);
                map[c] = cc;
            }
            foreach (Transform child in from.Children)
            {
                GameObject childCopy = CopyTree(child.gameObject, map, false);
                childCopy.transform.SetParent(to, false);
            }
            return copy;
        }

        /// <summary>Points references into the copied tree at the copies; events get their own copy.</summary>
        private static void Remap(Component c, Dictionary<Object, Object> map)
        {
            // Only fields on the component's own class chain are handled, and only direct object
            // references, events and object arrays. References inside lists or nested serializable
            // classes keep pointing into the original tree, unlike Unity, which remaps every
            // serialized reference.
            for (Type t = c.GetType(); t != typeof(Component) && t != null; t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object value = f.GetValue(c);
                    if (value is Object o && map.TryGetValue(o, out Object mapped)) f.SetValue(c, mapped);
                    else if (value is Events.UnityEventBase e) f.SetValue(c, e.Copy());
                    else if (value is Object[] array && array.Any(x => x != null && map.ContainsKey(x)))
                    {
                        Array copy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                        for (int i = 0; i < array.Length; i++) copy.SetValue(array[i] != null && map.TryGetValue(array[i], out Object m) ? m : array[i], i);
                        f.SetValue(c, copy);
                    }
                }
            }
        }
    }

    public static class Time
    {
        /// <summary>
        /// Time moves only when RunFrame is called, and there is no time scale, so time and
        /// unscaledTime always advance together. Unity advances them every frame and scales time by
        /// timeScale.
        /// </summary>
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; } = 1f / 60f;
        public static int frameCount { get; internal set; }
    }

    /// <summary>
    /// Stand-in only: the host calls RunFrame to advance time and run Start, Update and LateUpdate
    /// on every active behaviour.
    /// </summary>
    public static class EngineLoop
    {
        /// <summary>
        /// No FixedUpdate is sent, unlike Unity's player loop.
        /// </summary>
        public static void RunFrame(float deltaTime = 1f / 60f)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.unscaledTime += deltaTime;
            Time.frameCount++;
            List<Behaviour> live = Behaviours();
            foreach (Behaviour b in live)
            {
                if (b.m_started || !b.isActiveAndEnabled) continue;
                b.m_started = true;
                b.Send("Start");
            }
            // The list is rebuilt here, so a behaviour added or activated during Start or an
            // earlier Update gets Update this frame before its Start has run, which Unity never
            // allows.
            foreach (Behaviour b in Behaviours())
                if (b.isActiveAndEnabled && !b.m_destroyed) b.Send("Update");
            foreach (Behaviour b in Behaviours())
                if (b.isActiveAndEnabled && !b.m_destroyed) b.Send("LateUpdate");
        }

        private static List<Behaviour> Behaviours()
        {
            List<Behaviour> result = new List<Behaviour>();
            foreach (GameObject go in GameObject.All.ToArray())
                if (go.activeInHierarchy)
                    foreach (Component c in go.m_components)
                        if (c is Behaviour b) result.Add(b);
            return result;
        }
    }

    public static class Debug
    {
        public static void Log(object message) => System.Console.Error.WriteLine(message);
        public static void LogWarning(object message) => System.Console.Error.WriteLine("Warning: " + message);
        public static void LogError(object message) => System.Console.Error.WriteLine("Error: " + message);
    }
}
