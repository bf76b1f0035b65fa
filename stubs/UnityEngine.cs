// Stand-in for the Unity engine: the objects, the frame, time, input, transforms, raycasts, the
// character controller and the scene manager that the scripts in src/ use, run without Unity.
// Engine.Frame() runs one frame; Input.Set gives the input held. Nothing is rendered.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using N = System.Numerics;

namespace UnityEngine
{
    public static class Engine
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static int frameCount;
        internal static Action afterUpdate;

        // Time advances; every enabled Behaviour of every active object, in creation order, gets
        // Awake and Start once, then Update; then coroutines resume and delayed Destroys run out,
        // calling OnDestroy.
        public static void Frame()
        {
            Time.Advance();
            Input.NextFrame();
            frameCount++;
            foreach (GameObject g in objects.ToArray())
                foreach (Behaviour b in g.components.OfType<Behaviour>().ToArray())
                {
                    if (!g.activeInHierarchy || !b.enabled) continue;
                    // Awake waits for the object's first frame here and is skipped while the
                    // behaviour is disabled; Unity calls Awake as soon as an active object is
                    // created or given the component, even when the behaviour is disabled.
                    if (!b.awoken) { b.awoken = true; Send(b, "Awake"); }
                    if (!b.started) { b.started = true; Send(b, "Start"); }
                    Send(b, "Update");
                }
            afterUpdate?.Invoke();
            foreach (Coroutine c in coroutines.ToArray())
                if (coroutines.Contains(c) && c.frame < frameCount && Time.now >= c.wake) c.Step();
            foreach (GameObject g in objects.Where(g => g.destroyAt <= Time.now).ToArray()) Remove(g);
        }

        static void Send(Behaviour b, string message)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = b.GetType(); t != null; t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(message, flags, null, Type.EmptyTypes, null);
                if (m != null) { m.Invoke(b, null); return; }
            }
        }

        internal static void Remove(GameObject g)
        {
            if (objects.Remove(g))
                foreach (Behaviour b in g.components.OfType<Behaviour>().Where(b => b.awoken)) Send(b, "OnDestroy");
            coroutines.RemoveAll(c => c.owner.gameObject == g);
            foreach (Transform child in g.transform.children.ToArray()) Remove(child.gameObject);
        }
    }

    public class Object
    {
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            // The clone starts active, gets no children, and its components are shallow copies
            // that still point at the original's objects; Unity's Instantiate copies the active
            // state and the whole hierarchy and repoints references inside it to the copy.
            var clone = new GameObject(original.name + "(Clone)");
            clone.tag = original.tag;
            clone.components.AddRange(original.components.Select(c => c.Clone(clone)));
            clone.transform.position = position;
            clone.transform.rotation = rotation;
            return clone;
        }

        /// <summary>
        /// Only a GameObject is taken here, and a destroyed one does not compare equal to null;
        /// Unity's Destroy also takes a component, and Unity's == null is true for a destroyed
        /// object.
        /// </summary>
        public static void Destroy(GameObject obj, float t = 0f) => obj.destroyAt = Time.now + t;

        public static T[] FindObjectsOfType<T>() where T : Object =>
            Engine.objects.Where(g => g.activeInHierarchy).SelectMany(g => g.components.Prepend<Object>(g)).OfType<T>().ToArray();
    }

    public class GameObject : Object
    {
        public string name;
        /// <summary>
        /// Any string is accepted as a tag here; Unity throws when a tag is set that is not defined
        /// in the project.
        /// </summary>
        public string tag = "Untagged";
        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        internal readonly List<Component> components = new List<Component>();
        internal double destroyAt = double.PositiveInfinity;

        public GameObject(string name)
        {
            this.name = name;
            // The Transform is not in components, so GetComponent<Transform>() gives null here,
            // where Unity returns the object's Transform.
            transform = new Transform { gameObject = this };
            Engine.objects.Add(this);
        }

        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            activeSelf = value;
            // Deactivating an object ends the coroutines of the behaviours under it.
            if (!value) Engine.coroutines.RemoveAll(c => !c.owner.gameObject.activeInHierarchy);
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this };
            components.Add(c);
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public bool CompareTag(string tag) => gameObject.tag == tag;

        public T GetComponentInChildren<T>() where T : class =>
            GetComponent<T>() ?? transform.children.Where(t => t.gameObject.activeInHierarchy)
                .Select(t => t.GetComponentInChildren<T>()).FirstOrDefault(c => c != null);

        internal Component Clone(GameObject owner)
        {
            var c = (Component)MemberwiseClone();
            c.gameObject = owner;
            if (c is Behaviour b) b.awoken = b.started = false;
            return c;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        internal bool awoken, started;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine { owner = this, routine = routine };
            c.Step();
            return c;
        }

        public void StopCoroutine(Coroutine routine) => Engine.coroutines.Remove(routine);
    }

    public class Coroutine
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal int frame;
        internal double wake;

        internal void Step()
        {
            Engine.coroutines.Remove(this);
            if (!routine.MoveNext()) return;
            frame = Engine.frameCount;
            wake = routine.Current is WaitForSeconds w ? Time.now + w.seconds : 0;
            Engine.coroutines.Add(this);
        }
    }

    public class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentTransform;
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;

        // As in Unity, a new parent keeps the world position and rotation.
        public Transform parent
        {
            get => parentTransform;
            set
            {
                Vector3 p = position;
                Quaternion r = rotation;
                parentTransform?.children.Remove(this);
                parentTransform = value;
                value?.children.Add(this);
                position = p;
                rotation = r;
            }
        }

        public Vector3 position
        {
            // No scale is kept: a parent's position and rotation alone place a child, where Unity
            // also applies the parent's scale.
            get => parent == null ? localPosition : parent.position + parent.rotation * localPosition;
            set => localPosition = parent == null ? value : Quaternion.Inverse(parent.rotation) * (value - parent.position);
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 forward => rotation * new Vector3(0, 0, 1);
        public Vector3 right => rotation * new Vector3(1, 0, 0);
        public void Rotate(Vector3 eulers) => localRotation = localRotation * Quaternion.Euler(eulers.x, eulers.y, eulers.z);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 up => new Vector3(0, 1, 0);
        public float magnitude => Mathf.Sqrt(x * x + y * y + z * z);
        public Vector3 normalized => magnitude > 1e-5f ? this * (1 / magnitude) : new Vector3();
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp(t, 0, 1);
        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public struct Quaternion
    {
        N.Quaternion q;
        Quaternion(N.Quaternion q) => this.q = q;
        public static Quaternion identity => new Quaternion(N.Quaternion.Identity);
        public static Quaternion Inverse(Quaternion r) => new Quaternion(N.Quaternion.Inverse(r.q));

        // Unity's order: z, then x, then y, in degrees.
        public static Quaternion Euler(float x, float y, float z) =>
            new Quaternion(N.Quaternion.CreateFromYawPitchRoll(y * MathF.PI / 180, x * MathF.PI / 180, z * MathF.PI / 180));

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(a.q * b.q);

        public static Vector3 operator *(Quaternion r, Vector3 v)
        {
            N.Vector3 t = N.Vector3.Transform(new N.Vector3(v.x, v.y, v.z), r.q);
            return new Vector3(t.X, t.Y, t.Z);
        }
    }

    public struct Ray
    {
        public Vector3 origin, direction;
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
        public Vector3 GetPoint(float distance) => origin + direction * distance;
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public Collider collider;
        public float distance;
    }

    public static class Physics
    {
        // The nearest enabled collider whose box the ray enters within maxDistance; a box that
        // holds the ray's start is passed over.
        public static bool Raycast(Ray ray, out RaycastHit hit, float maxDistance)
        {
            hit = default;
            float[] o = { ray.origin.x, ray.origin.y, ray.origin.z }, d = { ray.direction.x, ray.direction.y, ray.direction.z };
            foreach (Collider c in Object.FindObjectsOfType<Collider>().Where(c => c.enabled))
            {
                (Vector3 min, Vector3 max) = c.Box();
                float[] lo = { min.x, min.y, min.z }, hi = { max.x, max.y, max.z };
                float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
                for (int i = 0; i < 3; i++)
                {
                    if (d[i] == 0) { if (o[i] < lo[i] || o[i] > hi[i]) exit = float.NegativeInfinity; continue; }
                    float a = (lo[i] - o[i]) / d[i], b = (hi[i] - o[i]) / d[i];
                    enter = Math.Max(enter, Math.Min(a, b));
                    exit = Math.Min(exit, Math.Max(a, b));
                }
                if (enter > exit || enter < 0 || enter > maxDistance || (hit.collider != null && enter >= hit.distance)) continue;
                hit = new RaycastHit { point = ray.GetPoint(enter), collider = c, distance = enter };
            }
            return hit.collider != null;
        }
    }

    public abstract class Collider : Component
    {
        public bool enabled { get; set; } = true;
        internal abstract (Vector3 min, Vector3 max) Box();
    }

    // Moves on the world's floor, the plane y = 0; its collider is the box around its center.
    public class CharacterController : Collider
    {
        public float radius, height;
        public Vector3 center;
        public bool isGrounded { get; private set; }

        public void Move(Vector3 motion)
        {
            Vector3 p = transform.position + motion;
            float bottom = p.y + center.y - height / 2;
            isGrounded = bottom <= 0;
            if (bottom < 0) p.y -= bottom;
            transform.position = p;
        }

        internal override (Vector3 min, Vector3 max) Box()
        {
            // The capsule is taken as its axis-aligned box, so a ray through a corner of the box
            // hits it here but misses Unity's capsule.
            Vector3 c = transform.position + center, e = new Vector3(radius, height / 2, radius);
            return (c - e, c + e);
        }
    }

    public class Camera : Behaviour { }

    public class TrailRenderer : Component
    {
        public float time = 5f;
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public enum TextureFormat { RGBA32 }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            this.width = width;
            this.height = height;
        }

        // Fill and upload the pixels in Unity; nothing is rendered here.
        public void LoadRawTextureData(byte[] data) { }
        public void Apply() { }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color green => new Color(0, 1, 0, 1);
        public static Color red => new Color(1, 0, 0, 1);
        public override string ToString() => $"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})";
    }

    public static class Mathf
    {
        public static float Sqrt(float f) => MathF.Sqrt(f);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);
    }

    public static class Random
    {
        static readonly System.Random random = new System.Random();
        public static float Range(float min, float max) => min + (float)random.NextDouble() * (max - min);
    }

    public static class Time
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();
        static double last;
        internal static double now;
        public static float time => (float)now;
        public static float deltaTime { get; private set; }
        // Above 0, every frame advances by exactly this; else by the real time, about 60 frames a second.
        public static float captureDeltaTime;

        internal static void Advance()
        {
            double dt = captureDeltaTime;
            if (dt <= 0)
            {
                while (clock.Elapsed.TotalSeconds - last < 1 / 60.0) Thread.Sleep(1);
                // Unity caps deltaTime at Time.maximumDeltaTime, a third of a second by default;
                // here a long stall gives one frame of that whole length.
                dt = clock.Elapsed.TotalSeconds - last;
            }
            last = clock.Elapsed.TotalSeconds;
            deltaTime = (float)dt;
            now += dt;
        }
    }

    public enum KeyCode { R, Alpha1, Alpha2 }

    public static class Input
    {
        static HashSet<string> held = new HashSet<string>(), now = new HashSet<string>(), before = new HashSet<string>();
        static Dictionary<string, float> axes = new Dictionary<string, float>();

        // The buttons and keys (by KeyCode name) held from the next frame on, and the axis values.
        public static void Set(IEnumerable<string> names, Dictionary<string, float> axisValues)
        {
            held = new HashSet<string>(names);
            axes = axisValues;
        }

        internal static void NextFrame()
        {
            before = now;
            now = new HashSet<string>(held);
        }

        /// <summary>
        /// A name not held gives false, and an unknown axis 0; Unity throws an ArgumentException
        /// for a button or axis not set up in its Input Manager.
        /// </summary>
        public static bool GetButton(string name) => now.Contains(name);
        public static bool GetButtonDown(string name) => now.Contains(name) && !before.Contains(name);
        public static bool GetKeyDown(KeyCode key) => GetButtonDown(key.ToString());
        public static float GetAxis(string name) => axes.TryGetValue(name, out float v) ? v : 0f;
    }

    public enum CursorLockMode { None, Locked }

    public static class Cursor
    {
        public static CursorLockMode lockState;
        public static bool visible = true;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
    }

    public class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }

    public class SerializeField : Attribute { }

    public class RequireComponent : Attribute { public RequireComponent(Type type) { } }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        static Scene active;

        // Destroys the objects there are and makes the scene active; its objects are built by the caller.
        public static void LoadScene(string sceneName)
        {
            // Unity finishes the load in the next frame; here the old objects are gone before the
            // call returns.
            foreach (GameObject g in Engine.objects.ToArray()) Engine.Remove(g);
            active = new Scene { name = sceneName };
        }

        public static Scene GetActiveScene() => active;
    }
}

namespace UnityEngine.UI
{
    public class RawImage : MonoBehaviour
    {
        public Texture texture;
    }

    public class Slider : MonoBehaviour
    {
        float current;
        /// <summary>
        /// Unity's Slider also has a minValue and clamps value again when maxValue changes; here
        /// the floor is always 0 and changing maxValue leaves value as it was.
        /// </summary>
        public float maxValue = 1f;
        public float value { get => current; set => current = Mathf.Clamp(value, 0f, maxValue); }
    }
}
