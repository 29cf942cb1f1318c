// Stand-in for the Unity engine (UnityEngine.dll), which can't be had here: one scene registry of
// objects with Unity's destroyed-equals-null rule, transforms, and the few math types the mod calls.
using System;
using System.Collections.Generic;
using System.Linq;

#pragma warning disable CS0660, CS0661
namespace UnityEngine
{
    public enum FindObjectsSortMode { None }
    public enum PrimitiveType { Sphere, Cube }

    public class Object
    {
        /// <summary>Every live object of the scene.</summary>
        private static readonly List<Object> Live = new List<Object>();
        private bool destroyed;

        protected Object() { Live.Add(this); }

        public virtual string name { get; set; } = "";

        /// <summary>A destroyed object compares equal to null, as in Unity.</summary>
        public static bool operator ==(Object a, Object b) => Alive(a) ? ReferenceEquals(a, b) : !Alive(b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        private static bool Alive(Object o) => !(o is null) && !o.destroyed;

        /// <summary>
        /// Destroys at once, while Unity defers Destroy to the end of the frame; the object reads
        /// as null immediately here.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (Alive(obj)) obj.OnDestroy();
        }

        internal virtual void OnDestroy() { destroyed = true; Live.Remove(this); }

        /// <summary>Live objects of the type whose GameObject is active in the hierarchy.</summary>
        public static Object[] FindObjectsByType(Type type, FindObjectsSortMode mode) =>
            Live.Where(o => type.IsInstanceOfType(o) && (o is GameObject g ? g.activeInHierarchy
                : !(o is Component c) || c.gameObject.activeInHierarchy)).ToArray();

        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object =>
            FindObjectsByType(typeof(T), mode).Cast<T>().ToArray();
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();

        public GameObject(string name) { this.name = name; transform = AddComponent<Transform>(); }

        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only sets the flag; Unity also sends OnEnable and OnDisable to the object's scripts.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var primitive = new GameObject(type.ToString());
            primitive.AddComponent<Renderer>();
            return primitive;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>
        /// Creates the component through its constructor and calls no Awake or OnEnable, which
        /// Unity does for a MonoBehaviour on an active object.
        /// </summary>
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type);
            component.gameObject = this;
            components.Add(component);
            return component;
        }

        internal IEnumerable<Component> Components => components;

        /// <summary>Takes its children and components with it.</summary>
        internal override void OnDestroy()
        {
            foreach (Transform child in transform.children.ToArray()) child.gameObject.OnDestroy();
            foreach (Component component in components.ToArray()) component.OnDestroy();
            base.OnDestroy();
        }

        internal void Remove(Component component) => components.Remove(component);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        /// <summary>Components of the type on active objects of this object's hierarchy.</summary>
        public T[] GetComponentsInChildren<T>() where T : Component
        {
            if (!gameObject.activeInHierarchy) return new T[0];
            return gameObject.Components.OfType<T>().Concat(transform.children.SelectMany(c => c.GetComponentsInChildren<T>())).ToArray();
        }

        internal override void OnDestroy()
        {
            gameObject.Remove(this);
            if (this is Transform t && t.parent != null) t.parent.children.Remove(t);
            base.OnDestroy();
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour { }

    /// <summary>Position and rotation; localScale is kept but not applied.</summary>
    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = new Vector3(1, 1, 1);

        public Transform parent { get; private set; }
        public Transform root => parent == null ? this : parent.root;

        public void SetParent(Transform value, bool worldPositionStays)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            parent?.children.Remove(this);
            parent = value;
            value?.children.Add(this);
            if (worldPositionStays) { position = worldPosition; rotation = worldRotation; }
        }

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.rotation * localPosition + parent.position;
            set => localPosition = parent == null ? value : Quaternion.Inverse(parent.rotation) * (value - parent.position);
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 InverseTransformPoint(Vector3 point) => Quaternion.Inverse(rotation) * (point - position);
        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;
    }

    /// <summary>Its mesh is a box of <see cref="size"/> centred on the transform.</summary>
    public class Renderer : Component
    {
        public bool enabled = true;
        public Vector3 size = new Vector3(1, 1, 1);

        /// <summary>The world-space box around the turned mesh.</summary>
        public Bounds bounds
        {
            get
            {
                Quaternion r = transform.rotation;
                Vector3 a = r * new Vector3(size.x, 0, 0), b = r * new Vector3(0, size.y, 0), c = r * new Vector3(0, 0, size.z);
                return new Bounds(transform.position, new Vector3(Math.Abs(a.x) + Math.Abs(b.x) + Math.Abs(c.x),
                    Math.Abs(a.y) + Math.Abs(b.y) + Math.Abs(c.y), Math.Abs(a.z) + Math.Abs(b.z) + Math.Abs(c.z)));
            }
        }
    }

    public sealed class Camera : Behaviour
    {
        /// <summary>
        /// Returns the first enabled camera found and ignores the MainCamera tag that Unity's
        /// Camera.main requires.
        /// </summary>
        public static Camera main => FindObjectsByType<Camera>(FindObjectsSortMode.None).FirstOrDefault(c => c.enabled);
    }

    public struct Bounds
    {
        public Vector3 center, size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
        public Vector3 max => center + size * 0.5f;
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 up => new Vector3(0, 1, 0);
        public static Vector3 forward => new Vector3(0, 0, 1);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float k) => new Vector3(a.x * k, a.y * k, a.z * k);
        public static float Distance(Vector3 a, Vector3 b)
        {
            Vector3 d = a - b;
            return (float)Math.Sqrt(d.x * d.x + d.y * d.y + d.z * d.z);
        }
        public override string ToString() => FormattableString.Invariant($"({x:0.00}, {y:0.00}, {z:0.00})");
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0, 0, 0, 1);

        /// <summary>Degrees, turned about z, then x, then y, as Unity does.</summary>
        public static Quaternion Euler(float x, float y, float z) => Turn(0, 1, 0, y) * Turn(1, 0, 0, x) * Turn(0, 0, 1, z);

        private static Quaternion Turn(float ax, float ay, float az, float degrees)
        {
            float half = degrees * Mathf.Deg2Rad / 2, s = (float)Math.Sin(half);
            return new Quaternion(ax * s, ay * s, az * s, (float)Math.Cos(half));
        }

        public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            Quaternion r = q * new Quaternion(v.x, v.y, v.z, 0) * Inverse(q);
            return new Vector3(r.x, r.y, r.z);
        }
    }

    public static class Mathf
    {
        public const float Deg2Rad = (float)(Math.PI / 180), Rad2Deg = (float)(180 / Math.PI);
        public static float Abs(float value) => Math.Abs(value);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Max(params float[] values) => values.Max();
        public static float Atan2(float y, float x) => (float)Math.Atan2(y, x);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    /// <summary>The clock the host and the tests advance.</summary>
    public static class Time
    {
        /// <summary>
        /// A writable field that moves only when advanced, unlike Unity's read-only clock, which
        /// runs on its own.
        /// </summary>
        public static float realtimeSinceStartup;
    }

    public static class Application
    {
        public static string dataPath = "";
    }
}
