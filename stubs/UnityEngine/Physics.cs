// Stand-in for Unity's colliders, rigid bodies and scene queries (plain geometry, no simulation): not the real UnityEngine.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public partial struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
    }

    public partial class Rigidbody : Component
    {
        public bool useGravity = true;
    }

    /// World-space shapes come from the transform (position, rotation, lossy scale).
    public abstract partial class Collider : Component
    {
        public bool enabled = true, isTrigger;
        public Vector3 center;

        /// Distance along the unit direction d at which a sphere of radius r from o first touches the shape:
        /// +Infinity when it never does, -1 when it already overlaps at o (Unity ignores those colliders).
        internal abstract float Sweep(Vector3 o, Vector3 d, float r, out Vector3 normal);
        public abstract Vector3 ClosestPoint(Vector3 position);

        internal static float MaxAbs(float a, float b) => Mathf.Max(Mathf.Abs(a), Mathf.Abs(b));
        internal static float At(Vector3 v, int axis) => axis == 0 ? v.x : axis == 1 ? v.y : v.z;
        internal static Vector3 Axis(int axis, float length) => new Vector3(axis == 0 ? length : 0f, axis == 1 ? length : 0f, axis == 2 ? length : 0f);

        /// Ray against a sphere; -1 when o is inside it.
        internal static float RaySphere(Vector3 o, Vector3 d, Vector3 c, float radius, out Vector3 normal)
        {
            normal = default;
            Vector3 m = o - c;
            float b = Vector3.Dot(m, d), k = Vector3.Dot(m, m) - radius * radius;
            if (k <= 0f) return -1f;
            float disc = b * b - k;
            if (b > 0f || disc < 0f) return float.PositiveInfinity;
            float t = -b - Mathf.Sqrt(disc);
            normal = (o + d * t - c).normalized;
            return t;
        }

        internal static Vector3 ClosestOnSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float len = Vector3.Dot(ab, ab);
            return len < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / len);
        }
    }

    public partial class SphereCollider : Collider
    {
        public float radius = 0.5f;

        Vector3 WorldCenter => transform.TransformPoint(center);
        float WorldRadius { get { Vector3 s = transform.lossyScale; return radius * Mathf.Max(Mathf.Abs(s.x), MaxAbs(s.y, s.z)); } }

        internal override float Sweep(Vector3 o, Vector3 d, float r, out Vector3 normal) => RaySphere(o, d, WorldCenter, WorldRadius + r, out normal);
        public override Vector3 ClosestPoint(Vector3 p)
        {
            Vector3 c = WorldCenter, offset = p - c;
            float radius = WorldRadius;
            return offset.magnitude <= radius ? p : c + offset.normalized * radius;
        }
    }

    /// Axis-aligned in the collider's local frame (with scale).
    public partial class BoxCollider : Collider
    {
        public Vector3 size = Vector3.one;

        /// <summary>
        /// The sphere is tested against the box grown by r on every axis, so edges and corners are
        /// square here rather than rounded as in Unity's sphere sweeps. A sphere passing diagonally
        /// just outside a corner can hit here and miss in Unity, with the normal taken from the
        /// face it enters. For r = 0 the two agree.
        /// </summary>
        internal override float Sweep(Vector3 o, Vector3 d, float r, out Vector3 normal)
        {
            normal = default;
            Vector3 lo = transform.InverseTransformPoint(o) - center, ld = transform.InverseTransformVector(d), s = transform.lossyScale;
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            int axis = -1;
            for (int i = 0; i < 3; i++)
            {
                // A sphere of world radius r widens each local half extent by r over that axis's scale.
                float half = Mathf.Abs(At(size, i)) * 0.5f + r / Mathf.Max(Mathf.Abs(At(s, i)), 1e-6f), li = At(lo, i), di = At(ld, i);
                if (Mathf.Abs(di) < 1e-9f)
                {
                    if (Mathf.Abs(li) > half) return float.PositiveInfinity;
                    continue;
                }
                float t1 = (-half - li) / di, t2 = (half - li) / di;
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > enter) { enter = t1; axis = i; }
                exit = Mathf.Min(exit, t2);
            }
            if (enter > exit || exit < 0f) return float.PositiveInfinity;
            if (enter < 0f || axis < 0) return -1f;
            normal = transform.TransformDirection(Axis(axis, At(ld, axis) > 0f ? -1f : 1f));
            return enter;
        }
        public override Vector3 ClosestPoint(Vector3 p)
        {
            Vector3 local = transform.InverseTransformPoint(p) - center, half = size * 0.5f;
            local = new Vector3(Mathf.Clamp(local.x, -Mathf.Abs(half.x), Mathf.Abs(half.x)),
                Mathf.Clamp(local.y, -Mathf.Abs(half.y), Mathf.Abs(half.y)), Mathf.Clamp(local.z, -Mathf.Abs(half.z), Mathf.Abs(half.z)));
            return transform.TransformPoint(local + center);
        }
    }

    public partial class CapsuleCollider : Collider
    {
        public float radius = 0.5f, height = 2f;
        /// 0 = x, 1 = y, 2 = z.
        public int direction = 1;

        /// World end points of the axis segment and the world radius.
        void Shape(out Vector3 a, out Vector3 b, out float r)
        {
            Vector3 s = transform.lossyScale;
            r = radius * MaxAbs(At(s, (direction + 1) % 3), At(s, (direction + 2) % 3));
            float half = Mathf.Max(0f, height * Mathf.Abs(At(s, direction)) * 0.5f - r);
            Vector3 c = transform.TransformPoint(center), along = transform.TransformDirection(Axis(direction, half));
            a = c - along;
            b = c + along;
        }

        internal override float Sweep(Vector3 o, Vector3 d, float r, out Vector3 normal)
        {
            Shape(out Vector3 a, out Vector3 b, out float radius);
            radius += r;
            normal = default;
            if ((o - ClosestOnSegment(o, a, b)).sqrMagnitude <= radius * radius) return -1f;
            float ta = RaySphere(o, d, a, radius, out Vector3 na), tb = RaySphere(o, d, b, radius, out Vector3 nb), best = Mathf.Min(ta, tb);
            normal = ta <= tb ? na : nb;
            // The side: the ray against the infinite cylinder, kept where it lands between the end points.
            Vector3 ba = b - a, oa = o - a;
            float baba = Vector3.Dot(ba, ba), bard = Vector3.Dot(ba, d), baoa = Vector3.Dot(ba, oa), rdoa = Vector3.Dot(d, oa), oaoa = Vector3.Dot(oa, oa);
            float qa = baba - bard * bard, qb = baba * rdoa - baoa * bard, qc = baba * oaoa - baoa * baoa - radius * radius * baba, h = qb * qb - qa * qc;
            if (baba > 1e-12f && qa > 1e-12f && h >= 0f)
            {
                float t = (-qb - Mathf.Sqrt(h)) / qa, y = baoa + t * bard;
                if (t >= 0f && y > 0f && y < baba && t < best)
                {
                    best = t;
                    normal = (oa + d * t - ba * (y / baba)) / radius;
                }
            }
            return best;
        }
        public override Vector3 ClosestPoint(Vector3 p)
        {
            Shape(out Vector3 a, out Vector3 b, out float r);
            Vector3 q = ClosestOnSegment(p, a, b), offset = p - q;
            return offset.magnitude <= r ? p : q + offset.normalized * r;
        }
    }

    /// Queries against the enabled colliders on active scene objects, filtered by layer bit and trigger flag.
    public static partial class Physics
    {
        public const int DefaultRaycastLayers = -5;

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => First(Cast(new[] { ray.origin }, ray.direction, 0f, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => First(Cast(new[] { origin }, direction, 0f, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(new[] { ray.origin }, ray.direction, 0f, maxDistance, layerMask, queryTriggerInteraction).ToArray();

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Linecast(start, end, out _, layerMask, queryTriggerInteraction);

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => First(Cast(new[] { origin }, direction, radius, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);

        /// The capsule is swept as spheres spaced at most a radius apart along its axis.
        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, out RaycastHit hitInfo,
            float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            // Unity sweeps the exact capsule. Here the count is held to 2..16 spheres, so spacing
            // can exceed a radius: points 3 apart with radius 0.1 give ceil(30) + 1 = 31, clamped
            // to 16 spheres 0.2 apart, which is two radii.
            int count = Mathf.Clamp(Mathf.CeilToInt((point2 - point1).magnitude / Mathf.Max(radius, 0.01f)) + 1, 2, 16);
            var centers = new Vector3[count];
            for (int i = 0; i < count; i++) centers[i] = Vector3.Lerp(point1, point2, i / (count - 1f));
            return First(Cast(centers, direction, radius, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);
        }

        /// <summary>
        /// In Unity, UseGlobal follows the Physics.queriesHitTriggers setting, which is true by
        /// default. No such setting exists here, so UseGlobal always acts as Collide and only
        /// Ignore drops triggers.
        /// </summary>
        static IEnumerable<Collider> Scene(int layerMask, QueryTriggerInteraction query)
        {
            foreach (Collider c in Engine.colliders.ToArray())
                if (!c.destroyed && c.enabled && (layerMask & (1 << c.gameObject.layer)) != 0 && !(c.isTrigger && query == QueryTriggerInteraction.Ignore)
                    && c.gameObject.activeInHierarchy && !c.gameObject.isPrefab)
                    yield return c;
        }

        /// Each collider's first contact within maxDistance, nearest first; colliders overlapped at the start are skipped.
        static List<RaycastHit> Cast(Vector3[] centers, Vector3 direction, float radius, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            var hits = new List<RaycastHit>();
            if (direction.sqrMagnitude < 1e-12f) return hits;
            Vector3 d = direction.normalized;
            foreach (Collider c in Scene(layerMask, query))
            {
                float best = float.PositiveInfinity;
                Vector3 normal = default, from = default;
                foreach (Vector3 o in centers)
                {
                    float t = c.Sweep(o, d, radius, out Vector3 n);
                    if (t < 0f) { best = float.PositiveInfinity; break; }
                    if (t < best) { best = t; normal = n; from = o; }
                }
                if (best <= maxDistance)
                    hits.Add(new RaycastHit { point = from + d * best - normal * radius, normal = normal, distance = best, collider = c });
            }
            // RaycastAll hands this list back sorted nearest first, whereas Unity leaves the order
            // of RaycastAll results undefined.
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        static bool First(List<RaycastHit> hits, out RaycastHit hit)
        {
            hit = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }
    }
}
