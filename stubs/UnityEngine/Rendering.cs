// Stand-in for the Unity engine's rendering types (UnityEngine, UnityEngine.Rendering): nothing is
// drawn; materials, renderers, line renderers, particle systems, textures, sprites and asset
// bundles keep what is set on them so that it can be read back.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off,
        On
    }
}

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        /// <summary>Built-in shaders by name, with the colour properties each one has.</summary>
        private static readonly Dictionary<string, string[]> BuiltIn = new Dictionary<string, string[]>
        {
            { "Sprites/Default", new[] { "_Color" } },
            { "Unlit/Color", new[] { "_Color" } },
            { "Particles/Standard Unlit", new[] { "_Color", "_EmissionColor" } },
            { "Legacy Shaders/Particles/Additive", new[] { "_TintColor" } },
            { "Standard", new[] { "_Color", "_EmissionColor" } }
        };

        internal string[] m_colorProperties;

        public static Shader Find(string name)
        {
            // Only the five names in BuiltIn are found; any other shader name gives null here,
            // even one that Unity itself would find.
            if (name == null || !BuiltIn.TryGetValue(name, out string[] properties)) return null;
            return new Shader { name = name, m_colorProperties = properties };
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();
        private readonly HashSet<string> _keywords = new HashSet<string>();

        public Shader shader { get; }

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader != null ? shader.name : string.Empty;
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            _colors = new Dictionary<string, Color>(source._colors);
            _keywords = new HashSet<string>(source._keywords);
        }

        /// <summary>
        /// Only the colour properties listed for the shader count, so this returns false for any
        /// float, texture or vector property, unlike Unity, which reports every property the shader
        /// declares.
        /// </summary>
        public bool HasProperty(string propertyName) => shader != null && Array.IndexOf(shader.m_colorProperties, propertyName) >= 0;

        public void SetColor(string propertyName, Color value)
        {
            if (HasProperty(propertyName)) _colors[propertyName] = value;
        }

        public Color GetColor(string propertyName) => _colors.TryGetValue(propertyName, out Color c) ? c : new Color(0f, 0f, 0f, 0f);

        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        /// <summary>Bounds in the object's own space, which a model sets; bounds follow the transform.</summary>
        public Bounds localBounds { get; set; } = new Bounds(Vector3.zero, Vector3.zero);

        public Bounds bounds
        {
            get
            {
                Vector3 s = transform.lossyScale;
                // Only scale is applied to the size; rotation is ignored, so a rotated object
                // keeps its unrotated box, whereas Unity's bounds grow to enclose the rotated box.
                return new Bounds(transform.TransformPoint(localBounds.center), Vector3.Scale(localBounds.size, new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z))));
            }
            set
            {
                Vector3 s = transform.lossyScale;
                localBounds = new Bounds(transform.InverseTransformPoint(value.center), new Vector3(s.x != 0f ? value.size.x / Math.Abs(s.x) : 0f, s.y != 0f ? value.size.y / Math.Abs(s.y) : 0f, s.z != 0f ? value.size.z / Math.Abs(s.z) : 0f));
            }
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public enum LineAlignment
    {
        View,
        TransformZ
    }

    public enum LineTextureMode
    {
        Stretch,
        Tile
    }

    public sealed class LineRenderer : Renderer
    {
        private Vector3[] _positions = new Vector3[2];

        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public LineAlignment alignment { get; set; }
        public LineTextureMode textureMode { get; set; }
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;

        public int positionCount
        {
            get => _positions.Length;
            set => Array.Resize(ref _positions, Math.Max(0, value));
        }

        public void SetPosition(int index, Vector3 position) => _positions[index] = position;
        public Vector3 GetPosition(int index) => _positions[index];
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public sealed class Gradient
    {
        public GradientColorKey[] colorKeys { get; private set; } = new GradientColorKey[0];
        public GradientAlphaKey[] alphaKeys { get; private set; } = new GradientAlphaKey[0];

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }
    }

    public enum ParticleSystemSimulationSpace
    {
        Local,
        World
    }

    public enum ParticleSystemShapeType
    {
        Sphere = 0,
        Box = 5
    }

    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear,
        StopEmitting
    }

    public enum ParticleSystemRenderMode
    {
        Billboard
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public float sortingFudge { get; set; }
    }

    /// <summary>
    /// Nothing is simulated. The modules are views onto the system's settings, so what is set
    /// through a copy of a module is kept, as in Unity.
    /// </summary>
    public sealed class ParticleSystem : Component
    {
        internal readonly Settings m_settings = new Settings();

        public bool isPlaying { get; private set; }
        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);

        /// <summary>
        /// Only this system is played and stopped, and Stop ignores both arguments, so child
        /// systems keep their state even when withChildren is true, unlike Unity.
        /// </summary>
        public void Play() => isPlaying = true;
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) => isPlaying = false;

        internal override Object CopyPlain()
        {
            ParticleSystem copy = (ParticleSystem)base.CopyPlain();
            typeof(ParticleSystem).GetField(nameof(m_settings), System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(copy, m_settings.Copy());
            return copy;
        }

        internal sealed class Settings
        {
            /// <summary>
            /// A new system starts with looping, play on awake and every module disabled, and with
            /// zero lifetime, speed, size and emission rate, unlike the non-zero defaults of a
            /// particle system added in Unity.
            /// </summary>
            internal bool loop, playOnAwake, emissionEnabled, shapeEnabled, colorOverLifetimeEnabled, velocityOverLifetimeEnabled;
            internal float duration = 5f, gravityModifier, radius = 1f, radiusThickness = 1f;
            internal int maxParticles = 1000;
            internal MinMaxCurve startLifetime, startSpeed, startSize, rateOverTime;
            internal MinMaxGradient startColor, colorOverLifetime;
            internal ParticleSystemSimulationSpace simulationSpace;
            internal ParticleSystemShapeType shapeType;
            internal Vector3 scale = Vector3.one;

            internal Settings Copy() => (Settings)MemberwiseClone();
        }

        public struct MinMaxCurve
        {
            public float constantMin;
            public float constantMax;

            public MinMaxCurve(float constant) { constantMin = constant; constantMax = constant; }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; }

            public float constant => constantMax;
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public Color color;
            public Gradient gradient;

            public MinMaxGradient(Color color) { this.color = color; gradient = null; }
            public MinMaxGradient(Gradient gradient) { color = Color.white; this.gradient = gradient; }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public struct MainModule
        {
            private readonly Settings s;
            internal MainModule(ParticleSystem system) { s = system.m_settings; }

            public bool loop { get => s.loop; set => s.loop = value; }
            public bool playOnAwake { get => s.playOnAwake; set => s.playOnAwake = value; }
            public float duration { get => s.duration; set => s.duration = value; }
            public MinMaxCurve startLifetime { get => s.startLifetime; set => s.startLifetime = value; }
            public MinMaxCurve startSpeed { get => s.startSpeed; set => s.startSpeed = value; }
            public MinMaxCurve startSize { get => s.startSize; set => s.startSize = value; }
            public MinMaxGradient startColor { get => s.startColor; set => s.startColor = value; }
            public float gravityModifier { get => s.gravityModifier; set => s.gravityModifier = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.simulationSpace; set => s.simulationSpace = value; }
            public int maxParticles { get => s.maxParticles; set => s.maxParticles = value; }
        }

        public struct EmissionModule
        {
            private readonly Settings s;
            internal EmissionModule(ParticleSystem system) { s = system.m_settings; }

            public bool enabled { get => s.emissionEnabled; set => s.emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => s.rateOverTime; set => s.rateOverTime = value; }
        }

        public struct ShapeModule
        {
            private readonly Settings s;
            internal ShapeModule(ParticleSystem system) { s = system.m_settings; }

            public bool enabled { get => s.shapeEnabled; set => s.shapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => s.shapeType; set => s.shapeType = value; }
            public float radius { get => s.radius; set => s.radius = value; }
            public float radiusThickness { get => s.radiusThickness; set => s.radiusThickness = value; }
            public Vector3 scale { get => s.scale; set => s.scale = value; }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly Settings s;
            internal ColorOverLifetimeModule(ParticleSystem system) { s = system.m_settings; }

            public bool enabled { get => s.colorOverLifetimeEnabled; set => s.colorOverLifetimeEnabled = value; }
            public MinMaxGradient color { get => s.colorOverLifetime; set => s.colorOverLifetime = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            private readonly Settings s;
            internal VelocityOverLifetimeModule(ParticleSystem system) { s = system.m_settings; }

            public bool enabled { get => s.velocityOverLifetimeEnabled; set => s.velocityOverLifetimeEnabled = value; }
        }
    }

    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public class Texture2D : Object
    {
        private readonly Color[] _pixels;
        private bool _readable = true;

        public int width { get; }
        public int height { get; }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (!_readable) throw new InvalidOperationException("Texture '" + name + "' is not readable.");
            _pixels[y * width + x] = color;
        }

        /// <summary>
        /// Coordinates are not clamped or repeated by wrap mode as in Unity: an x past the width
        /// reads a pixel on another row, and other out-of-range values throw
        /// IndexOutOfRangeException.
        /// </summary>
        public Color GetPixel(int x, int y)
        {
            // Unity throws UnityException for a texture that is not readable; this stub throws
            // InvalidOperationException.
            if (!_readable) throw new InvalidOperationException("Texture '" + name + "' is not readable.");
            return _pixels[y * width + x];
        }

        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            if (makeNoLongerReadable) _readable = false;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
        {
            return new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit };
        }
    }

    /// <summary>
    /// A bundle opened from a stream. Bundles built by Unity's editor cannot be read here; such a
    /// bundle opens with no assets, so LoadAsset gives null.
    /// </summary>
    public sealed class AssetBundle : Object
    {
        private readonly Dictionary<string, Object> _assets = new Dictionary<string, Object>();

        public static AssetBundle LoadFromStream(Stream stream)
        {
            if (stream == null || !stream.CanRead) return null;
            return new AssetBundle();
        }

        public T LoadAsset<T>(string name) where T : Object => name != null && _assets.TryGetValue(name, out Object asset) ? asset as T : null;
    }
}
