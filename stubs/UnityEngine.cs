// Stand-in for the Unity engine's core: objects, components, transforms, the maths types, cameras,
// renderers, shaders, materials and textures, with only the members the plugin, its example and
// its tests call, doing their work in plain C#. Nothing is drawn. A parent's scale does not carry
// into its children's world position. Engine.Frame is the host's frame loop.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using StbImageSharp;

#pragma warning disable CS0660, CS0661 // equality is the engine's: a destroyed object equals null

namespace UnityEngine
{
    public enum PrimitiveType { Quad }
    public enum TextureFormat { RGBA32 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear }

    /// <summary>
    /// Base of every engine object. A destroyed object compares equal to null, as in the engine.
    /// </summary>
    public class Object
    {
        public string name;
        private bool destroyed;

        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        private static bool IsNull(Object o) => o is null || o.destroyed;

        /// <summary>
        /// Destroys at once: a component with its OnDestroy, or an object with its children.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (IsNull(obj)) return;
            // Unity only marks the object and destroys it after the current frame's updates; here
            // the object and its children are gone before Destroy returns.
            obj.destroyed = true;
            if (obj is GameObject go)
            {
                foreach (var child in go.transform.children.ToArray()) Destroy(child.gameObject);
                foreach (var c in go.components.ToArray()) Destroy(c);
                go.transform.parent?.children.Remove(go.transform);
                GameObject.All.Remove(go);
            }
            else if (obj is Component component)
            {
                component.gameObject.components.Remove(component);
                Engine.Send(component, "OnDestroy");
            }
        }
    }

    public sealed class GameObject : Object
    {
        /// <summary>
        /// Every live object of the scene, in creation order.
        /// </summary>
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        public readonly Transform transform;
        public int layer;
        public string tag = "Untagged";
        public bool activeSelf { get; private set; } = true;

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            All.Add(this);
        }

        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) => activeSelf = value;
        public bool CompareTag(string value) => tag == value;

        /// <summary>
        /// Awake is sent here whether or not the object is active. Unity holds Awake back until an
        /// inactive object is first activated, and also sends OnEnable, which this stub never does.
        /// </summary>
        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            components.Add(component);
            Engine.Send(component, "Awake");
            return component;
        }

        /// <summary>
        /// Only added components are searched, so GetComponent&lt;Transform&gt;() gives null here,
        /// while Unity returns the object's transform; the same holds for the InChildren forms.
        /// </summary>
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            found.AddRange(components.OfType<T>());
            foreach (var child in transform.children) child.gameObject.Collect(found, includeInactive);
        }

        /// <summary>
        /// Unity's primitive also gets a MeshFilter with the quad mesh and a default material; this
        /// stub adds only the renderer and collider, and leaves sharedMaterial null.
        /// </summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshRenderer>();
            go.AddComponent<MeshCollider>();
            return go;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public bool CompareTag(string tag) => gameObject.CompareTag(tag);
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        /// <summary>
        /// With worldPositionStays, only position and rotation are kept here; Unity also changes
        /// localScale to keep the world scale, which this stub leaves as it was.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            var oldPosition = position;
            var oldRotation = rotation;
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
            if (!worldPositionStays) return;
            position = oldPosition;
            rotation = oldRotation;
        }

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.position + parent.rotation * localPosition;
            set => localPosition = parent == null ? value : Quaternion.Inverse(parent.rotation) * (value - parent.position);
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);

        public float sqrMagnitude => x * x + y * y + z * z;
        public Vector3 normalized => sqrMagnitude > 1e-10f ? this * (1f / MathF.Sqrt(sqrMagnitude)) : zero;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);
        public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            var t = Vector3.Cross(u, v) * 2f;
            return v + t * q.w + Vector3.Cross(u, t);
        }

        /// <summary>
        /// The rotation whose forward is along <paramref name="forward"/> and whose up is as near
        /// <paramref name="upwards"/> as that allows: the rotation matrix turned into a quaternion.
        /// </summary>
        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            var f = forward.normalized;
            var r = Vector3.Cross(upwards, f).normalized;
            var u = Vector3.Cross(f, r);
            float trace = r.x + u.y + f.z;
            if (trace > 0f)
            {
                float s = MathF.Sqrt(trace + 1f) * 2f;
                return new Quaternion((u.z - f.y) / s, (f.x - r.z) / s, (r.y - u.x) / s, 0.25f * s);
            }
            if (r.x > u.y && r.x > f.z)
            {
                float s = MathF.Sqrt(1f + r.x - u.y - f.z) * 2f;
                return new Quaternion(0.25f * s, (u.x + r.y) / s, (f.x + r.z) / s, (u.z - f.y) / s);
            }
            if (u.y > f.z)
            {
                float s = MathF.Sqrt(1f + u.y - r.x - f.z) * 2f;
                return new Quaternion((u.x + r.y) / s, 0.25f * s, (f.y + u.z) / s, (f.x - r.z) / s);
            }
            float t = MathF.Sqrt(1f + f.z - r.x - u.y) * 2f;
            return new Quaternion((f.x + r.z) / t, (f.y + u.z) / t, 0.25f * t, (r.y - u.x) / t);
        }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new Color(1f, 1f, 1f);
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => a > b ? a : b;
        public static float Clamp01(float value) => value < 0f ? 0f : value > 1f ? 1f : value;
        public static float MoveTowards(float current, float target, float maxDelta) =>
            MathF.Abs(target - current) <= maxDelta ? target : current + MathF.Sign(target - current) * maxDelta;
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
    }

    public sealed class Camera : Behaviour
    {
        /// <summary>
        /// The first enabled camera on an active object tagged MainCamera.
        /// </summary>
        public static Camera main => GameObject.All
            .Where(go => go.activeInHierarchy && go.CompareTag("MainCamera"))
            .Select(go => go.GetComponent<Camera>())
            .FirstOrDefault(cam => cam != null && cam.enabled);
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public bool forceRenderingOff;
        public Material sharedMaterial;
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
        public bool receiveShadows = true;
    }

    public sealed class MeshRenderer : Renderer { }
    public sealed class SkinnedMeshRenderer : Renderer { }
    public class Collider : Component { }
    public sealed class MeshCollider : Collider { }

    public sealed class Shader : Object
    {
        private static readonly string[] shared = { "_MainTex", "_AlphaCutoffEnable", "_AlphaCutoff", "_UseShadowThreshold", "_DoubleSidedEnable", "_CullMode", "_CullModeForward" };

        /// <summary>
        /// The shaders the game holds, by name. A test removes one to run a game without it.
        /// </summary>
        public static readonly Dictionary<string, Shader> Available = new Dictionary<string, Shader>
        {
            ["HDRP/Lit"] = new Shader("HDRP/Lit", "_BaseColorMap", "_BaseColor", "_Smoothness", "_Metallic"),
            ["HDRP/Unlit"] = new Shader("HDRP/Unlit", "_UnlitColorMap", "_UnlitColor"),
        };

        internal readonly HashSet<string> properties;

        private Shader(string name, params string[] own)
        {
            this.name = name;
            properties = new HashSet<string>(own.Concat(shared));
        }

        public static Shader Find(string name) => Available.TryGetValue(name, out var shader) ? shader : null;
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<string, object> values;
        private readonly HashSet<string> keywords;
        public Shader shader;

        public Material(Shader shader)
        {
            this.shader = shader;
            values = new Dictionary<string, object>();
            keywords = new HashSet<string>();
        }

        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            values = new Dictionary<string, object>(source.values);
            keywords = new HashSet<string>(source.keywords);
        }

        public bool HasProperty(string property) => shader != null && shader.properties.Contains(property);
        public void SetTexture(string property, Texture value) => values[property] = value;
        public void SetColor(string property, Color value) => values[property] = value;
        public void SetFloat(string property, float value) => values[property] = value;
        /// <summary>
        /// A property that was never set reads null or 0 here, while Unity returns the default the
        /// shader declares for it.
        /// </summary>
        public Texture GetTexture(string property) => Get<Texture>(property);
        public float GetFloat(string property) => Get<float>(property);
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
        private T Get<T>(string property) => values.TryGetValue(property, out var value) ? (T)value : default;
    }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public TextureWrapMode wrapMode;
        /// <summary>
        /// A new texture starts at Point and anisoLevel 0 here, while a new Unity texture starts at
        /// Bilinear and anisoLevel 1; wrapMode Repeat matches.
        /// </summary>
        public FilterMode filterMode;
        public int anisoLevel;
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }

        /// <summary>
        /// Uploads to the graphics card in the engine; nothing is drawn here.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    }

    public static class ImageConversion
    {
        /// <summary>
        /// Decodes PNG or JPG bytes and resizes the texture to the picture; false when the bytes
        /// are no image.
        /// </summary>
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            try
            {
                // Only the size is taken and the decoded pixels are dropped, so the texture holds
                // no colours, as it would in Unity.
                var image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
                tex.width = image.Width;
                tex.height = image.Height;
                return true;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// The host's frame loop, which the engine runs itself: a host calls Frame once a frame.
    /// </summary>
    public static class Engine
    {
        /// <summary>
        /// Only Start and LateUpdate are sent to behaviours; Update, FixedUpdate and OnEnable never
        /// run here, though Unity calls Update before LateUpdate each frame.
        /// </summary>
        public static void Frame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            foreach (var behaviour in Running().OfType<MonoBehaviour>()) StartOnce(behaviour);
            // One added while the others started is started before its first LateUpdate.
            foreach (var behaviour in Running().OfType<MonoBehaviour>())
            {
                if (behaviour == null) continue;
                StartOnce(behaviour);
                Send(behaviour, "LateUpdate");
            }
            foreach (var source in Running().OfType<AudioSource>()) source.Advance(deltaTime);
        }

        private static void StartOnce(MonoBehaviour behaviour)
        {
            if (behaviour.started) return;
            behaviour.started = true;
            Send(behaviour, "Start");
        }

        /// <summary>
        /// The enabled behaviours of active objects, taken before any of them runs, so one may add
        /// or destroy others.
        /// </summary>
        private static List<Behaviour> Running() => GameObject.All
            .Where(go => go.activeInHierarchy)
            .SelectMany(go => go.components.OfType<Behaviour>())
            .Where(b => b.enabled)
            .ToList();

        /// <summary>
        /// Calls a message method such as Awake or LateUpdate, public or not, as the engine does.
        /// </summary>
        internal static void Send(object target, string message)
        {
            for (var type = target.GetType(); type != null; type = type.BaseType)
            {
                var method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method == null) continue;
                method.Invoke(target, BindingFlags.DoNotWrapExceptions, null, null, null);
                return;
            }
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}
