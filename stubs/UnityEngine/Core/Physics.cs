// Stand-in for UnityEngine.Physics queries, colliders, Rigidbody (a plain data holder), RaycastHit,
// Ray, LayerMask and the physics enums. No simulation: queries test active box colliders
// as oriented shapes taken from their transforms.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1,
        Collide = 2,
    }

    public struct Ray
    {
        Vector3 m_Origin;
        Vector3 m_Direction;

        public Ray(Vector3 origin, Vector3 direction)
        {
            m_Origin = origin;
            m_Direction = direction.normalized;
        }

        public Vector3 origin { get => m_Origin; set => m_Origin = value; }
        public Vector3 direction { get => m_Direction; set => m_Direction = value.normalized; }
        public Vector3 GetPoint(float distance) => m_Origin + m_Direction * distance;
        public override string ToString() => $"Origin: {m_Origin}, Dir: {m_Direction}";
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
        public Transform transform => collider != null ? collider.transform : null;
    }

    public struct LayerMask
    {
        static readonly string[] s_LayerNames = CreateNames();

        static string[] CreateNames()
        {
            var n = new string[32];
            for (int i = 0; i < 32; i++) n[i] = "";
            // Only these built-in layers have names in this stub, so LayerToName gives "" for any
            // layer a project has named itself, unlike Unity, which returns the project's layer
            // names.
            n[0] = "Default"; n[1] = "TransparentFX"; n[2] = "Ignore Raycast"; n[4] = "Water"; n[5] = "UI";
            return n;
        }

        int m_Mask;

        public int value { get => m_Mask; set => m_Mask = value; }

        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };

        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? s_LayerNames[layer] : "";
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        public virtual Vector3 ClosestPoint(Vector3 position) => transform.position;

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!QueryActive || !IntersectRay(ray.origin, ray.direction, out float d, out Vector3 n) || d > maxDistance) return false;
            hitInfo = new RaycastHit { point = ray.GetPoint(d), normal = n, distance = d, collider = this };
            return true;
        }

        internal bool QueryActive => !m_Destroyed && enabled && gameObject.IsLive;

        // Ray (unit direction) against the shape; no hit when the origin is inside, as in the engine.
        internal virtual bool IntersectRay(Vector3 origin, Vector3 dir, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.zero;
            return false;
        }

        internal virtual bool OverlapsBox(Vector3 center, Vector3 halfExtents, Quaternion orientation) => false;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        // World center, unit axes and half extents of the oriented box.
        internal void WorldBox(out Vector3 c, out Vector3[] axes, out float[] ext)
        {
            Transform t = transform;
            c = t.TransformPoint(center);
            Quaternion r = t.rotation;
            Vector3 s = Vector3.Scale(t.lossyScale, size) * 0.5f;
            axes = new[] { r * Vector3.right, r * Vector3.up, r * Vector3.forward };
            ext = new[] { Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z) };
        }

        public override Bounds bounds
        {
            get
            {
                WorldBox(out var c, out var a, out var e);
                var ext = new Vector3(
                    Math.Abs(a[0].x) * e[0] + Math.Abs(a[1].x) * e[1] + Math.Abs(a[2].x) * e[2],
                    Math.Abs(a[0].y) * e[0] + Math.Abs(a[1].y) * e[1] + Math.Abs(a[2].y) * e[2],
                    Math.Abs(a[0].z) * e[0] + Math.Abs(a[1].z) * e[1] + Math.Abs(a[2].z) * e[2]);
                return new Bounds(c, ext * 2f);
            }
        }

        public override Vector3 ClosestPoint(Vector3 position)
        {
            WorldBox(out var c, out var a, out var e);
            return PhysicsMath.ClosestOnBox(position, c, a, e);
        }

        internal override bool IntersectRay(Vector3 origin, Vector3 dir, out float distance, out Vector3 normal)
        {
            WorldBox(out var c, out var a, out var e);
            distance = 0f;
            normal = Vector3.zero;
            float tEnter = float.NegativeInfinity, tExit = float.PositiveInfinity;
            Vector3 d0 = origin - c;
            for (int i = 0; i < 3; i++)
            {
                float o = Vector3.Dot(d0, a[i]), dd = Vector3.Dot(dir, a[i]);
                if (Math.Abs(dd) < 1e-8f)
                {
                    if (Math.Abs(o) > e[i]) return false;
                    continue;
                }
                float t1 = (-e[i] - o) / dd, t2 = (e[i] - o) / dd;
                Vector3 n = dd > 0f ? -a[i] : a[i];
                if (t1 > t2) { float tmp = t1; t1 = t2; t2 = tmp; }
                if (t1 > tEnter) { tEnter = t1; normal = n; }
                if (t2 < tExit) tExit = t2;
                if (tEnter > tExit) return false;
            }
            if (tEnter < 0f || float.IsInfinity(tEnter)) return false;
            distance = tEnter;
            return true;
        }

        internal override bool OverlapsBox(Vector3 center, Vector3 halfExtents, Quaternion orientation)
        {
            WorldBox(out var c, out var a, out var e);
            var b = new[] { orientation * Vector3.right, orientation * Vector3.up, orientation * Vector3.forward };
            var f = new[] { Math.Abs(halfExtents.x), Math.Abs(halfExtents.y), Math.Abs(halfExtents.z) };
            return PhysicsMath.BoxesOverlap(c, a, e, center, b, f);
        }
    }

    /// <summary>
    /// In this stub the body is plain data: nothing ever integrates linearVelocity or gravity into
    /// the transform, unlike Unity, whose physics steps move a non-kinematic Rigidbody. position
    /// and rotation just write the transform at once.
    /// </summary>
    public class Rigidbody : Component
    {
        public Vector3 linearVelocity { get; set; }

        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;

        public static bool queriesHitTriggers { get; set; } = true;
        /// <summary>
        /// Stored only; nothing here ever reads it, unlike Unity, which applies it to rigidbodies
        /// every physics step.
        /// </summary>
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        /// <summary>
        /// Empty in this stub, unlike Unity, which pushes pending transform changes into the
        /// physics scene. Nothing is lost here, because every query reads collider shapes from
        /// their transforms at the time it runs.
        /// </summary>
        public static void SyncTransforms() { }

        static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction q)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            foreach (var go in EngineLoop.AllGameObjects())
            {
                if ((layerMask & (1 << go.layer)) == 0 || go.IsAsset) continue;
                foreach (var c in go.m_Components)
                    if (c is Collider col && col.QueryActive && (triggers || !col.isTrigger)) yield return col;
            }
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            bool found = false;
            foreach (var h in RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction))
            {
                if (found && h.distance >= hitInfo.distance) continue;
                hitInfo = h;
                found = true;
            }
            return found;
        }

        public static bool Raycast(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(ray.origin, ray.direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = new List<RaycastHit>();
            if (direction.sqrMagnitude < 1e-12f) return hits.ToArray();
            Vector3 dir = direction.normalized;
            foreach (var col in Candidates(layerMask, queryTriggerInteraction))
            {
                if (!col.IntersectRay(origin, dir, out float d, out Vector3 n) || d > maxDistance) continue;
                hits.Add(new RaycastHit { point = origin + dir * d, normal = n, distance = d, collider = col });
            }
            return hits.ToArray();
        }

        public static bool CheckBox(Vector3 center, Vector3 halfExtents) =>
            CheckBox(center, halfExtents, Quaternion.identity, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);

        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layermask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            OverlapBox(center, halfExtents, orientation, layermask, queryTriggerInteraction).Length > 0;

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents) =>
            OverlapBox(center, halfExtents, Quaternion.identity, AllLayers, QueryTriggerInteraction.UseGlobal);

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var result = new List<Collider>();
            foreach (var col in Candidates(layerMask, queryTriggerInteraction))
                if (col.OverlapsBox(center, halfExtents, orientation)) result.Add(col);
            return result.ToArray();
        }
    }

    internal static class PhysicsMath
    {
        internal static Vector3 ClosestOnBox(Vector3 p, Vector3 c, Vector3[] axes, float[] ext)
        {
            Vector3 d = p - c, q = c;
            for (int i = 0; i < 3; i++)
                q += axes[i] * Math.Max(-ext[i], Math.Min(ext[i], Vector3.Dot(d, axes[i])));
            return q;
        }

        // Separating-axis test of two oriented boxes (touching counts as overlap).
        internal static bool BoxesOverlap(Vector3 ca, Vector3[] a, float[] ea, Vector3 cb, Vector3[] b, float[] eb)
        {
            Vector3 t = cb - ca;
            var axes = new List<Vector3>(15);
            axes.AddRange(a);
            axes.AddRange(b);
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                {
                    Vector3 x = Vector3.Cross(a[i], b[j]);
                    if (x.sqrMagnitude > 1e-10f) axes.Add(x.normalized);
                }
            foreach (var l in axes)
            {
                float ra = 0f, rb = 0f;
                for (int i = 0; i < 3; i++)
                {
                    ra += ea[i] * Math.Abs(Vector3.Dot(a[i], l));
                    rb += eb[i] * Math.Abs(Vector3.Dot(b[i], l));
                }
                if (Math.Abs(Vector3.Dot(t, l)) > ra + rb + 1e-5f) return false;
            }
            return true;
        }
    }
}
