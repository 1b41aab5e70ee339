// Stand-in for the Unity engine (UnityEngine): the members the plugin calls, plus what a host needs
// to build a world and tick it. Plain geometry: every collider is its world-space bounding box.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Object has no overloaded == here, so a destroyed object still compares unequal to null. In
    /// Unity, a destroyed object equals null.
    /// </summary>
    public class Object
    {
        private static int nextId;
        private readonly int id = ++nextId;
        public string name;

        public int GetInstanceID() => id;

        /// <summary>Immediate, unlike the engine's end-of-frame destroy.</summary>
        public static void Destroy(Object obj)
        {
            if (obj is Component component)
            {
                Call(component, "OnDestroy");
                component.gameObject.components.Remove(component);
            }
            else if (obj is GameObject go && GameObject.Live.Remove(go))
            {
                foreach (var child in GameObject.Live.Where(o => o.transform.parent == go.transform).ToList()) Destroy(child);
                foreach (var each in go.components.ToList()) Call(each, "OnDestroy");
            }
        }

        /// <summary>Calls an engine message (Awake, OnDestroy) declared anywhere up the class chain.</summary>
        internal static void Call(Component component, string message)
        {
            for (var type = component.GetType(); type != null; type = type.BaseType)
            {
                var method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method == null) continue;
                method.Invoke(component, null);
                return;
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        public readonly Transform transform;
        public int layer;

        public GameObject(string name)
        {
            this.name = name;
            transform = Attach(new Transform());
            Live.Add(this);
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = Attach(new T());
            // Only Awake runs here. Unity also calls OnEnable, Start before the first Update and
            // Update every frame; none of these is ever called in this stub.
            Call(component, "Awake");
            return component;
        }

        public T GetComponent<T>() where T : class => components.OfType<T>().FirstOrDefault();

        private T Attach<T>(T component) where T : Component
        {
            component.gameObject = this;
            components.Add(component);
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();

        public T GetComponentInParent<T>() where T : class
        {
            for (var t = transform; t != null; t = t.parent)
                if (t.GetComponent<T>() is T found) return found;
            return null;
        }
    }

    public class Behaviour : Component { }
    public class MonoBehaviour : Behaviour { }

    /// <summary>Positions are world positions; a parent only forms the hierarchy and scales its children.</summary>
    public sealed class Transform : Component
    {
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;
        public Transform parent;

        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 lossyScale
        {
            get
            {
                var p = parent == null ? Vector3.one : parent.lossyScale;
                return new Vector3(p.x * localScale.x, p.y * localScale.y, p.z * localScale.z);
            }
        }

        public bool IsChildOf(Transform other)
        {
            for (var t = this; t != null; t = t.parent) if (t == other) return true;
            return false;
        }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);

        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => Mathf.Sqrt(sqrMagnitude);
        public Vector3 normalized { get { var m = magnitude; return m > 1e-5f ? this / m : zero; } }
        public void Normalize() => this = normalized;

        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp(t, 0f, 1f);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        /// <summary>Approximate, as the engine compares vectors.</summary>
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object other) => other is Vector3 v && this == v;
        public override int GetHashCode() => (x, y, z).GetHashCode();
        public override string ToString() => $"({x:0.0}, {y:0.0}, {z:0.0})";
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        /// <summary>Degrees; turns about z, then x, then y, as the engine does.</summary>
        public static Quaternion Euler(float x, float y, float z) => Axis(0f, 1f, 0f, y) * Axis(1f, 0f, 0f, x) * Axis(0f, 0f, 1f, z);

        public static Quaternion LookRotation(Vector3 forward)
        {
            var f = forward.normalized;
            return Euler(-MathF.Asin(Mathf.Clamp(f.y, -1f, 1f)) * Mathf.Rad2Deg, MathF.Atan2(f.x, f.z) * Mathf.Rad2Deg, 0f);
        }

        private static Quaternion Axis(float ax, float ay, float az, float degrees)
        {
            var half = degrees * Mathf.Deg2Rad * 0.5f;
            var s = MathF.Sin(half);
            return new Quaternion(ax * s, ay * s, az * s, MathF.Cos(half));
        }

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var r = q * new Quaternion(v.x, v.y, v.z, 0f) * new Quaternion(-q.x, -q.y, -q.z, q.w);
            return new Vector3(r.x, r.y, r.z);
        }
    }

    public static class Mathf
    {
        public const float Deg2Rad = MathF.PI / 180f, Rad2Deg = 180f / MathF.PI;
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Abs(float f) => Math.Abs(f);
        public static float Sqrt(float f) => MathF.Sqrt(f);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp(t, 0f, 1f);
        public static int CeilToInt(float f) => (int)MathF.Ceiling(f);
        public static int FloorToInt(float f) => (int)MathF.Floor(f);
    }

    public struct Bounds
    {
        public Vector3 center, extents;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }

        public Vector3 size => extents * 2f;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;

        public Vector3 ClosestPoint(Vector3 point) => new Vector3(
            Mathf.Clamp(point.x, min.x, max.x), Mathf.Clamp(point.y, min.y, max.y), Mathf.Clamp(point.z, min.z, max.z));
    }

    public static class Time
    {
        /// <summary>Seconds of game time; the host advances it.</summary>
        public static float time;
    }

    public static class LayerMask
    {
        private static readonly string[] Names = { "Default", "Default_small", "static_solid", "piece", "vehicle", "smoke", "terrain", "character" };
        public static int NameToLayer(string layerName) => Array.IndexOf(Names, layerName);
        public static int GetMask(params string[] layerNames) => layerNames.Select(NameToLayer).Where(i => i >= 0).Aggregate(0, (mask, i) => mask | 1 << i);
    }

    /// <summary>
    /// Unity's enum also has UseGlobal, and its values start with UseGlobal at 0; here Ignore is 0.
    /// </summary>
    public enum QueryTriggerInteraction { Ignore, Collide }

    public abstract class Collider : Component
    {
        public bool isTrigger;
        /// <summary>Offset of the shape's centre from the transform.</summary>
        public Vector3 center;
        protected abstract Vector3 Size { get; }

        /// <summary>
        /// Rotation is ignored: the box is scaled but not turned. Unity's bounds enclose the
        /// rotated shape.
        /// </summary>
        public Bounds bounds
        {
            get
            {
                var s = transform.lossyScale;
                var scale = new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z));
                return new Bounds(transform.position + new Vector3(center.x * scale.x, center.y * scale.y, center.z * scale.z),
                    new Vector3(Size.x * scale.x, Size.y * scale.y, Size.z * scale.z));
            }
        }

        public Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 size = Vector3.one;
        protected override Vector3 Size => size;
    }

    public sealed class SphereCollider : Collider
    {
        public float radius = 0.5f;
        protected override Vector3 Size => Vector3.one * (radius * 2f);
    }

    /// <summary>Upright capsule.</summary>
    public sealed class CapsuleCollider : Collider
    {
        public float radius = 0.5f, height = 2f;
        /// <summary>
        /// The capsule always stands along y here. Unity's CapsuleCollider has a direction that can
        /// also be x or z.
        /// </summary>
        protected override Vector3 Size => new Vector3(radius * 2f, Mathf.Max(height, radius * 2f), radius * 2f);
    }

    public struct RaycastHit
    {
        public Collider collider;
        public float distance;
    }

    public static class Physics
    {
        internal static IEnumerable<Collider> Colliders => GameObject.Live.SelectMany(o => o.components).OfType<Collider>().ToList();

        /// <summary>Whether a sphere of the radius, moved from a to b in samples, touches the box.</summary>
        internal static bool Touches(Bounds box, Vector3 a, Vector3 b, float radius) => Reach(box, a, b, radius) >= 0f;

        /// <summary>How far a sphere of the radius, moved from a to b in samples, goes before it touches the box; -1 if it never does.</summary>
        private static float Reach(Bounds box, Vector3 a, Vector3 b, float radius)
        {
            // The path is sampled in steps of half the radius, at least 0.1, rather than swept
            // exactly as in Unity. A reported distance can therefore be up to one step past the
            // true contact; with radius 0.4, steps are 0.2.
            var samples = Mathf.CeilToInt(Vector3.Distance(a, b) / Mathf.Max(radius * 0.5f, 0.1f));
            for (var i = 0; i <= samples; i++)
            {
                var p = Vector3.Lerp(a, b, samples == 0 ? 0f : i / (float)samples);
                if ((box.ClosestPoint(p) - p).sqrMagnitude <= radius * radius) return Vector3.Distance(a, p);
            }
            return -1f;
        }

        private static IEnumerable<Collider> Query(Vector3 a, Vector3 b, float radius, int layerMask, QueryTriggerInteraction q) =>
            Colliders.Where(c => (layerMask & 1 << c.gameObject.layer) != 0 && !(c.isTrigger && q == QueryTriggerInteraction.Ignore) && Touches(c.bounds, a, b, radius));

        private static int Fill<T>(IEnumerable<T> found, T[] results)
        {
            var count = 0;
            foreach (var each in found.Take(results.Length)) results[count++] = each;
            return count;
        }

        public static bool CheckSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Query(position, position, radius, layerMask, queryTriggerInteraction).Any();

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Fill(Query(position, position, radius, layerMask, queryTriggerInteraction), results);

        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Fill(Query(point0, point1, radius, layerMask, queryTriggerInteraction), results);

        /// <summary>As in the engine, colliders the sphere already overlaps at its origin are hits at distance 0.</summary>
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var end = origin + direction.normalized * maxDistance;
            return Fill(Query(origin, end, radius, layerMask, queryTriggerInteraction)
                .Select(c => new RaycastHit { collider = c, distance = Reach(c.bounds, origin, end, radius) }), results);
        }
    }
}
