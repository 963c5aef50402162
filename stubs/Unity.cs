// Stand-in for the Unity engine (UnityEngine, UnityEngine.Video, UnityEngine.InputSystem, UnityEngine.Events,
// Unity.Collections): objects and components, the frame, pictures, sound, GUI and input,
// with only the members that LethalTV, the game's stand-in and the example use. Engine.Frame() is one frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
}

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight }
    public enum FontStyle { Normal, Bold }
    public enum TextureFormat { RGBA32 = 4, BGRA32 = 14 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear }

    // Runs the frames: Time, Update of every enabled behaviour, coroutines, then OnGUI.
    public static class Engine
    {
        internal static readonly List<Behaviour> Behaviours = new();
        private static readonly List<(MonoBehaviour Owner, IEnumerator Routine)> routines = new();
        private static readonly Dictionary<(Type, string), MethodInfo> magic = new();

        public static void Frame()
        {
            Time.NextFrame();
            InputSystem.Keyboard.NextFrame();
            // Start and LateUpdate are never called here, while Unity calls Start once before a
            // behaviour's first Update and calls LateUpdate after the coroutines.
            foreach (var b in Behaviours.ToArray()) if (b.isActiveAndEnabled) Call(b, "Update");
            foreach (var r in routines.ToArray())
            {
                // A routine is dropped as soon as its owner is merely disabled; Unity keeps a
                // disabled behaviour's coroutines running and stops them when its GameObject is
                // deactivated or the behaviour is destroyed.
                if (!r.Owner.isActiveAndEnabled) { routines.Remove(r); continue; }
                if (!Step(r.Routine)) routines.Remove(r);
            }
            GUI.Drawn.Clear();
            foreach (var b in Behaviours.ToArray()) if (b.isActiveAndEnabled) Call(b, "OnGUI");
        }

        internal static void Start(MonoBehaviour owner, IEnumerator routine)
        {
            if (Step(routine)) routines.Add((owner, routine));
        }

        private static bool Step(IEnumerator routine)
        {
            try { return routine.MoveNext(); }
            catch (Exception e) { Console.WriteLine(e); return false; }
        }

        // The magic methods are found by name, private ones too, as Unity does.
        internal static void Call(object target, string name)
        {
            var key = (target.GetType(), name);
            if (!magic.TryGetValue(key, out var m))
            {
                for (var t = key.Item1; m == null && t != null; t = t.BaseType)
                    m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                magic[key] = m;
            }
            try { m?.Invoke(target, null); }
            catch (TargetInvocationException e) { Console.WriteLine(e.InnerException); }
        }
    }

    public static class Time
    {
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }

        internal static void NextFrame()
        {
            float now = realtimeSinceStartup;
            unscaledDeltaTime = now - unscaledTime;
            unscaledTime = now;
        }
    }

    public class Object
    {
        internal bool alive = true;
        public string name { get; set; }
        public HideFlags hideFlags { get; set; }

        // A destroyed object compares equal to null, as in Unity.
        private static bool Dead(Object o) => o is null || !o.alive;
        public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);
        public override bool Equals(object o) => o is Object u ? this == u : o is null && Dead(this);
        public override int GetHashCode() => base.GetHashCode();

        public static void DontDestroyOnLoad(Object o) { }

        /// <summary>
        /// Destruction happens at once, with OnDisable and OnDestroy called inside this call,
        /// whereas Unity delays it until after the current Update loop.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (Dead(o)) return;
            if (o is GameObject go)
            {
                foreach (var t in go.transform.Walk().Reverse())
                    foreach (var c in t.gameObject.components.ToArray()) Destroy(c);
                foreach (var t in go.transform.Walk()) t.gameObject.alive = false;
                go.transform.parent = null;
            }
            else if (o is Component c)
            {
                if (c is Behaviour b)
                {
                    if (b.isActiveAndEnabled) Engine.Call(b, "OnDisable");
                    Engine.Call(b, "OnDestroy");
                    Engine.Behaviours.Remove(b);
                }
                c.gameObject.components.Remove(c);
            }
            o.alive = false;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        public Transform transform { get; }

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
        }

        public bool activeSelf { get; private set; } = true;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        // Awake, then OnEnable, as Unity does; on an inactive object, once it is activated.
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            if (c is Behaviour b)
            {
                Engine.Behaviours.Add(b);
                if (activeSelf) Wake(b);
            }
            return c;
        }

        public void SetActive(bool value)
        {
            if (activeSelf == value) return;
            activeSelf = value;
            // Only this object's own behaviours are woken or disabled; Unity also notifies the
            // behaviours of its children, whose active state follows the parent's.
            foreach (var b in components.OfType<Behaviour>().ToArray())
                if (value) Wake(b);
                else if (b.enabled) Engine.Call(b, "OnDisable");
        }

        private static void Wake(Behaviour b)
        {
            if (!b.awake) Engine.Call(b, "Awake");
            b.awake = true;
            if (b.isActiveAndEnabled) Engine.Call(b, "OnEnable");
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
                foreach (var c in t.gameObject.components.OfType<T>()) return c;
            return default;
        }

        /// <summary>
        /// includeInactive is ignored and inactive objects are always searched, whereas Unity
        /// leaves them out unless it is true.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            transform.Walk().SelectMany(t => t.gameObject.components.OfType<T>()).ToArray();
    }

    public class Transform : Component
    {
        private Transform parentTransform;
        private readonly List<Transform> children = new();
        public Vector3 position { get; set; }

        public Transform parent
        {
            get => parentTransform;
            set
            {
                parentTransform?.children.Remove(this);
                parentTransform = value;
                value?.children.Add(this);
            }
        }

        public Transform root => parent == null ? this : parent.root;

        internal IEnumerable<Transform> Walk() => new[] { this }.Concat(children.ToArray().SelectMany(c => c.Walk()));
    }

    public class Behaviour : Component
    {
        private bool on = true;
        internal bool awake;
        /// <summary>
        /// Only the object's own active flag counts, whereas in Unity an inactive parent also makes
        /// this false.
        /// </summary>
        public bool isActiveAndEnabled => on && gameObject != null && gameObject.activeSelf;

        public bool enabled
        {
            get => on;
            set
            {
                if (on == value) return;
                on = value;
                if (gameObject != null && gameObject.activeSelf) Engine.Call(this, value ? "OnEnable" : "OnDisable");
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // The first step runs even on an inactive object, where Unity refuses to start the
            // coroutine and logs an error.
            Engine.Start(this, routine);
            return new Coroutine();
        }
    }

    public sealed class Coroutine
    {
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static float Distance(Vector3 a, Vector3 b) =>
            (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color black => new(0f, 0f, 0f);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public static class Mathf
    {
        public static int Clamp(int v, int min, int max) => Math.Min(max, Math.Max(min, v));
        public static float Clamp(float v, float min, float max) => Math.Min(max, Math.Max(min, v));
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Round(float v) => (float)Math.Round(v, MidpointRounding.ToEven);
        public static int RoundToInt(float v) => (int)Math.Round(v, MidpointRounding.ToEven);
    }

    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

    // ---- Pictures: textures keep BGRA pixels, rows bottom-up as Unity's textures run ----

    public class Texture : Object
    {
        internal byte[] pixels;
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }

        protected Texture(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = new byte[width * height * 4];
        }

        // The pixels, 4 bytes each (B, G, R, A), bottom row first.
        public byte[] GetPixelData() => (byte[])pixels.Clone();
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : base(width, height) { }
        /// <summary>
        /// Data that is too short fills only the start and leaves the rest unchanged, whereas Unity
        /// rejects data smaller than the texture needs.
        /// </summary>
        public void LoadRawTextureData(byte[] data) => Buffer.BlockCopy(data, 0, pixels, 0, Math.Min(data.Length, pixels.Length));
        public void Apply(bool updateMipmaps = true) { }
    }

    public sealed class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public RenderTexture(int width, int height, int depth) : base(width, height) { }
        public bool Create() => true;
        public void Release() { }
    }

    public static class GL
    {
        private static readonly Stack<(float, float, float, float)> saved = new();
        internal static (float Left, float Right, float Bottom, float Top)? matrix;

        public static void PushMatrix() => saved.Push(matrix ?? (0f, 0f, 0f, 0f));
        public static void PopMatrix() { var m = saved.Pop(); matrix = m.Item1 == m.Item2 ? null : m; }
        public static void LoadPixelMatrix(float left, float right, float bottom, float top) => matrix = (left, right, bottom, top);

        public static void Clear(bool clearDepth, bool clearColor, Color color)
        {
            var rt = RenderTexture.active;
            if (rt == null || !clearColor) return;
            byte[] c = { (byte)(color.b * 255), (byte)(color.g * 255), (byte)(color.r * 255), (byte)(color.a * 255) };
            for (int i = 0; i < rt.pixels.Length; i++) rt.pixels[i] = c[i & 3];
        }
    }

    public static class Graphics
    {
        // Draws the texture scaled into the rectangle, in the coordinates of the loaded matrix, nearest pixel.
        public static void DrawTexture(Rect r, Texture texture)
        {
            var rt = RenderTexture.active;
            if (rt == null || texture == null) return;
            var (left, right, bottom, top) = GL.matrix ?? (0f, rt.width, 0f, rt.height);
            for (int y = 0; y < rt.height; y++)
            {
                float my = bottom + (top - bottom) * (y + 0.5f) / rt.height;
                float v = (top > bottom ? my - r.y : r.y + r.height - my) / r.height;
                if (v < 0f || v >= 1f) continue;
                int ty = (int)(v * texture.height);
                for (int x = 0; x < rt.width; x++)
                {
                    float mx = left + (right - left) * (x + 0.5f) / rt.width;
                    float u = (right > left ? mx - r.x : r.x + r.width - mx) / r.width;
                    if (u < 0f || u >= 1f) continue;
                    // filterMode is not read, while Unity would blend neighbouring pixels for a
                    // bilinear texture.
                    Buffer.BlockCopy(texture.pixels, (ty * texture.width + (int)(u * texture.width)) * 4, rt.pixels, (y * rt.width + x) * 4, 4);
                }
            }
        }
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<string, Texture> textures = new();
        public Material(string name) { this.name = name; }
        public bool HasProperty(string property) => textures.ContainsKey(property);
        public Texture GetTexture(string property) => textures.TryGetValue(property, out var t) ? t : null;
        public void SetTexture(string property, Texture texture) => textures[property] = texture;
    }

    public class Renderer : Component
    {
        private Material[] materials = Array.Empty<Material>();
        public Material[] sharedMaterials
        {
            get => (Material[])materials.Clone();
            set => materials = (Material[])value.Clone();
        }
    }

    public sealed class MeshRenderer : Renderer
    {
    }

    public sealed class Light : Behaviour
    {
    }

    // ---- Sound ----

    public sealed class AudioClip : Object
    {
        public delegate void PCMReaderCallback(float[] data);
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        internal PCMReaderCallback reader;

        /// <summary>
        /// With stream false the callback is dropped and the clip holds no samples, whereas Unity
        /// calls it right away to fill the clip.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback = null) =>
            new() { name = name, samples = lengthSamples, channels = channels, frequency = frequency, reader = stream ? pcmreadercallback : null };
    }

    public sealed class AudioSource : Behaviour
    {
        private readonly object gate = new();
        private int playing;   // which Play the audio thread serves; another value stops it

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public bool loop { get; set; }
        public bool isPlaying { get; private set; }

        // What the speaker played: samples already scaled by the volume, channel count, rate. Called on the audio thread.
        public event Action<float[], int, int> Played;

        /// <summary>
        /// Plays nothing, whereas Unity plays the clip once alongside whatever is playing.
        /// </summary>
        public void PlayOneShot(AudioClip oneShot, float volumeScale = 1f) { }

        // While a streamed clip plays, its reader is pulled at the clip's rate on a thread of its own, as Unity's
        // audio thread does.
        public void Play()
        {
            // loop is not read: a streamed clip is pulled until Stop even past its length, and
            // isPlaying stays true for any clip, whereas in Unity a clip that does not loop stops
            // at its end.
            int run;
            lock (gate) { run = ++playing; isPlaying = true; }
            var c = clip;
            if (c?.reader == null) return;
            new Thread(() =>
            {
                var watch = Stopwatch.StartNew();
                int block = Math.Max(1, c.frequency / 50);
                long pulled = 0;
                while (true)
                {
                    lock (gate) if (playing != run) return;
                    if (watch.Elapsed.TotalSeconds * c.frequency < pulled) { Thread.Sleep(5); continue; }
                    var data = new float[block * c.channels];
                    c.reader(data);
                    float v = volume;
                    for (int i = 0; i < data.Length; i++) data[i] *= v;
                    Played?.Invoke(data, c.channels, c.frequency);
                    pulled += block;
                }
            }) { IsBackground = true, Name = "Audio" }.Start();
        }

        public void Stop()
        {
            lock (gate) { playing++; isPlaying = false; }
        }
    }

    // ---- GUI ----

    public sealed class GUIStyleState
    {
        public Color textColor;
    }

    public sealed class GUIStyle
    {
        public TextAnchor alignment;
        public FontStyle fontStyle;
        public bool wordWrap;
        public int fontSize;
        public GUIStyleState normal = new();

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            alignment = other.alignment;
            fontStyle = other.fontStyle;
            wordWrap = other.wordWrap;
            fontSize = other.fontSize;
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }
    }

    public sealed class GUISkin
    {
        public GUIStyle label = new();
    }

    public static class GUI
    {
        public static GUISkin skin { get; } = new();

        // The texts drawn this frame.
        public static readonly List<string> Drawn = new();

        public static void Label(Rect position, string text, GUIStyle style) => Drawn.Add(text);
    }
}

namespace UnityEngine.Events
{
    public abstract class UnityEventBase
    {
        private readonly List<Object> targets = new();
        public int GetPersistentEventCount() => targets.Count;
        public Object GetPersistentTarget(int index) => targets[index];

        // What the editor does when a listener is set up on the object.
        public void AddPersistentListener(Object target) => targets.Add(target);
    }

    public class UnityEvent<T0> : UnityEventBase
    {
    }
}

namespace UnityEngine.Video
{
    public enum VideoRenderMode { CameraFarPlane, CameraNearPlane, RenderTexture, MaterialOverride, APIOnly }

    public sealed class VideoPlayer : Behaviour
    {
        public VideoRenderMode renderMode { get; set; }
        public RenderTexture targetTexture { get; set; }
        public string targetMaterialProperty { get; set; }
        public bool isPlaying { get; private set; }
        /// <summary>
        /// Only flips isPlaying, with no frame ever reaching targetTexture, whereas Unity's player
        /// renders the clip into it.
        /// </summary>
        public void Play() => isPlaying = true;
        public void Stop() => isPlaying = false;
    }
}

namespace UnityEngine.InputSystem
{
    // The keyboard's keys that the remote binds, by control name, with their display names.
    public static class Keyboard
    {
        public static readonly Dictionary<string, string> Keys = new()
        {
            ["backslash"] = "\\", ["rightBracket"] = "]", ["leftBracket"] = "[", ["equals"] = "=", ["minus"] = "-", ["quote"] = "'"
        };

        private static HashSet<string> pending = new();
        internal static HashSet<string> pressed = new();

        // Presses the key with this character, if the keyboard has it; it counts as pressed in the next frame.
        public static bool Press(char c)
        {
            string key = Keys.FirstOrDefault(k => k.Value == c.ToString()).Key;
            if (key != null) pending.Add(key);
            return key != null;
        }

        internal static void NextFrame()
        {
            pressed = pending;
            pending = new HashSet<string>();
        }
    }

    public sealed class InputAction
    {
        public string name { get; }
        private readonly string path;

        public InputAction(string name = null, string binding = null)
        {
            this.name = name;
            path = binding;
        }

        private string Key => path?.Substring(path.LastIndexOf('/') + 1);
        /// <summary>
        /// Needs no Enable call, whereas in Unity a disabled action never reports a press.
        /// </summary>
        public bool WasPressedThisFrame() => Key != null && Keyboard.pressed.Contains(Key);
        public string GetBindingDisplayString() => Key != null && Keyboard.Keys.TryGetValue(Key, out var s) ? s : Key ?? "";
    }
}
