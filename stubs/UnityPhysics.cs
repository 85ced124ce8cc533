// Stand-in for the Unity engine's physics queries (UnityEngine.PhysicsModule), written for
// running the plug-in outside the game. It is not the engine: there is no simulation, only plain
// ray casts and overlap tests against the colliders in the scene.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        /// <summary>
        /// Only point, normal, distance and collider are carried, whereas Unity's RaycastHit also
        /// has members such as rigidbody, triangleIndex and textureCoord.
        /// </summary>
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
        public Transform transform => collider == null ? null : collider.transform;
    }

    public sealed class Rigidbody : Component
    {
        public bool isKinematic, useGravity = true;
        /// <summary>
        /// Returns the transform's position, unlike Unity, which gives the body's centre of mass as
        /// computed from its colliders or set through centerOfMass.
        /// </summary>
        public Vector3 worldCenterOfMass => transform.position;
    }

    public abstract class Collider : Component
    {
        internal static readonly List<Collider> All = new List<Collider>();
        public bool enabled = true, isTrigger;
        protected Collider() { All.Add(this); }
        internal override void DestroyNow() { All.Remove(this); base.DestroyNow(); }
        static readonly Vector3[] corners = new Vector3[8];
        /// <summary>World AABB of a local box.</summary>
        protected Bounds WorldBounds(Vector3 center, Vector3 size)
        {
            Bounds b = new Bounds(transform.TransformPoint(center - size * .5f), Vector3.zero);
            for (int i = 1; i < 8; i++) b.Encapsulate(transform.TransformPoint(center + Vector3.Scale(size, new Vector3((i & 1) - .5f, ((i >> 1) & 1) - .5f, ((i >> 2) & 1) - .5f))));
            return b;
        }
        public abstract Bounds bounds { get; }
        public abstract Vector3 ClosestPoint(Vector3 point);
        internal abstract bool Raycast(Vector3 origin, Vector3 direction, float max, out float distance, out Vector3 normal);
        /// <summary>
        /// Compares only world axis-aligned boxes, so box and capsule colliders count as
        /// overlapping whenever those boxes touch, whereas Unity tests the exact shapes.
        /// </summary>
        internal virtual bool Overlaps(Physics.Volume volume) { return volume.Box.Intersects(bounds); }
        /// <summary>Ray against a local axis-aligned box, in the parameter of the world ray.</summary>
        protected bool LocalBox(Vector3 origin, Vector3 direction, float max, Vector3 center, Vector3 size, out float distance, out Vector3 normal)
        {
            Vector3 o = transform.InverseTransformPoint(origin), d = transform.InverseTransformPoint(origin + direction) - o;
            distance = 0f; normal = Vector3.zero;
            float near = 0f, far = max; int axis = -1; float sign = 0f;
            for (int i = 0; i < 3; i++)
            {
                float lo = center[i] - size[i] * .5f, hi = center[i] + size[i] * .5f, oi = o[i], di = d[i];
                if (Math.Abs(di) < 1e-9f) { if (oi < lo || oi > hi) return false; continue; }
                float t1 = (lo - oi) / di, t2 = (hi - oi) / di, s = -1f;
                if (t1 > t2) { float t = t1; t1 = t2; t2 = t; s = 1f; }
                if (t1 > near) { near = t1; axis = i; sign = s; }
                if (t2 < far) far = t2;
                if (near > far) return false;
            }
            // A ray that starts inside the box does not hit it, as in Unity.
            if (axis < 0) return false;
            Vector3 n = new Vector3(axis == 0 ? sign : 0f, axis == 1 ? sign : 0f, axis == 2 ? sign : 0f);
            Vector3 scale = transform.lossyScale;
            normal = transform.TransformDirection(new Vector3(n.x / scale.x, n.y / scale.y, n.z / scale.z)).normalized;
            distance = near; return true;
        }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        public override Bounds bounds => WorldBounds(center, size);
        public override Vector3 ClosestPoint(Vector3 point)
        {
            Vector3 p = transform.InverseTransformPoint(point), h = size * .5f;
            return transform.TransformPoint(Vector3.Max(center - h, Vector3.Min(center + h, p)));
        }
        internal override bool Raycast(Vector3 origin, Vector3 direction, float max, out float distance, out Vector3 normal)
        { return LocalBox(origin, direction, max, center, size, out distance, out normal); }
    }

    public sealed class CapsuleCollider : Collider
    {
        public Vector3 center; public float radius = .5f, height = 2f; public int direction = 1;
        void Segment(out Vector3 a, out Vector3 b, out float r)
        {
            Vector3 s = transform.lossyScale; Vector3 axis = direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up;
            r = radius * Math.Max(Math.Abs(direction == 0 ? s.y : s.x), Math.Abs(direction == 2 ? s.y : s.z));
            float half = Math.Max(0f, height * Math.Abs(direction == 0 ? s.x : direction == 2 ? s.z : s.y) * .5f - r);
            Vector3 c = transform.TransformPoint(center), w = transform.TransformDirection(axis).normalized;
            a = c - w * half; b = c + w * half;
        }
        public override Bounds bounds { get { Segment(out Vector3 a, out Vector3 b, out float r); Bounds box = new Bounds(a, Vector3.one * r * 2f); box.Encapsulate(new Bounds(b, Vector3.one * r * 2f)); return box; } }
        public override Vector3 ClosestPoint(Vector3 point)
        {
            Segment(out Vector3 a, out Vector3 b, out float r); Vector3 c = Physics.OnSegment(point, a, b), d = point - c;
            return d.magnitude <= r ? point : c + d.normalized * r;
        }
        internal override bool Raycast(Vector3 origin, Vector3 dir, float max, out float distance, out Vector3 normal)
        {
            Segment(out Vector3 a, out Vector3 b, out float r); distance = float.MaxValue; normal = Vector3.zero;
            if ((Physics.OnSegment(origin, a, b) - origin).magnitude <= r) return false;
            Vector3 axis = b - a; float length = axis.magnitude; Vector3 w = length > 1e-6f ? axis / length : Vector3.up;
            // The side: the ray against the infinite cylinder, kept where it falls between the caps.
            Vector3 oc = origin - a; Vector3 dp = dir - w * Vector3.Dot(dir, w), op = oc - w * Vector3.Dot(oc, w);
            float qa = Vector3.Dot(dp, dp), qb = 2f * Vector3.Dot(dp, op), qc = Vector3.Dot(op, op) - r * r;
            if (qa > 1e-9f) { float disc = qb * qb - 4 * qa * qc; if (disc >= 0) { float t = (-qb - (float)Math.Sqrt(disc)) / (2 * qa); float along = Vector3.Dot(oc + dir * t, w); if (t >= 0 && t <= max && along >= 0 && along <= length) distance = t; } }
            foreach (Vector3 cap in new[] { a, b })
            {
                Vector3 m = origin - cap; float pb = Vector3.Dot(m, dir), pc = Vector3.Dot(m, m) - r * r, disc = pb * pb - pc;
                if (disc < 0) continue; float t = -pb - (float)Math.Sqrt(disc); if (t >= 0 && t <= max && t < distance) distance = t;
            }
            if (distance > max) return false;
            Vector3 hit = origin + dir * distance; normal = (hit - Physics.OnSegment(hit, a, b)).normalized; return true;
        }
    }

    public sealed class MeshCollider : Collider
    {
        /// <summary>
        /// The stub never reads convex: raycasts and overlaps always use the triangles, whereas
        /// Unity tests the convex hull of a convex mesh collider.
        /// </summary>
        public Mesh sharedMesh; public bool convex;
        public override Bounds bounds => sharedMesh == null ? new Bounds(transform.position, Vector3.zero) : WorldBounds(sharedMesh.bounds.center, sharedMesh.bounds.size);
        /// <summary>
        /// Gives the nearest point on the world bounding box, whereas Unity uses the actual convex
        /// shape and supports ClosestPoint only on a convex mesh collider.
        /// </summary>
        public override Vector3 ClosestPoint(Vector3 point) { return bounds.ClosestPoint(point); }
        IEnumerable<Vector3[]> Triangles()
        {
            Vector3[] v = sharedMesh.vertices.Select(transform.TransformPoint).ToArray(); int[] t = sharedMesh.triangles;
            for (int i = 0; i + 2 < t.Length; i += 3) yield return new[] { v[t[i]], v[t[i + 1]], v[t[i + 2]] };
        }
        internal override bool Raycast(Vector3 origin, Vector3 dir, float max, out float distance, out Vector3 normal)
        {
            distance = float.MaxValue; normal = Vector3.zero;
            if (sharedMesh == null || !Physics.RayBox(origin, dir, max, bounds)) return false;
            // Triangles are hit from either side here, whereas Unity by default skips the back
            // faces of a non-convex mesh collider unless Physics.queriesHitBackfaces is enabled.
            foreach (Vector3[] tri in Triangles())
            {
                // Moller-Trumbore, both faces; the normal faces the ray's origin.
                Vector3 e1 = tri[1] - tri[0], e2 = tri[2] - tri[0], p = Vector3.Cross(dir, e2); float det = Vector3.Dot(e1, p);
                if (Math.Abs(det) < 1e-9f) continue;
                Vector3 s = origin - tri[0]; float u = Vector3.Dot(s, p) / det; if (u < 0 || u > 1) continue;
                Vector3 q = Vector3.Cross(s, e1); float v = Vector3.Dot(dir, q) / det; if (v < 0 || u + v > 1) continue;
                float t = Vector3.Dot(e2, q) / det; if (t < 0 || t > max || t >= distance) continue;
                distance = t; normal = Vector3.Cross(e1, e2).normalized; if (Vector3.Dot(normal, dir) > 0) normal = -normal;
            }
            return distance <= max;
        }
        internal override bool Overlaps(Physics.Volume volume)
        {
            if (sharedMesh == null || !volume.Box.Intersects(bounds)) return false;
            foreach (Vector3[] tri in Triangles()) if (volume.Meets(tri)) return true;
            return false;
        }
    }

    public static class Physics
    {
        internal static Vector3 OnSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a; float l = ab.sqrMagnitude; if (l < 1e-12f) return a;
            return a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l);
        }
        internal static bool RayBox(Vector3 o, Vector3 d, float max, Bounds b)
        {
            float near = 0f, far = max;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-9f) { if (o[i] < b.min[i] - 1e-4f || o[i] > b.max[i] + 1e-4f) return false; continue; }
                float t1 = (b.min[i] - 1e-4f - o[i]) / d[i], t2 = (b.max[i] + 1e-4f - o[i]) / d[i];
                near = Math.Max(near, Math.Min(t1, t2)); far = Math.Min(far, Math.Max(t1, t2)); if (near > far) return false;
            }
            return true;
        }
        static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction triggers)
        {
            // UseGlobal is handled like Collide, so triggers are included unless Ignore is passed,
            // whereas Unity reads Physics.queriesHitTriggers for UseGlobal, which is true by
            // default.
            foreach (Collider c in Collider.All.ToArray())
                if (!c.destroyed && c.enabled && c.gameObject.activeInHierarchy && (layerMask & (1 << c.gameObject.layer)) != 0 && (!c.isTrigger || triggers != QueryTriggerInteraction.Ignore))
                    yield return c;
        }
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 dir = direction.normalized; List<RaycastHit> hits = new List<RaycastHit>();
            if (dir.sqrMagnitude < .5f || !(maxDistance >= 0)) return hits.ToArray();
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
                if (c.Raycast(origin, dir, maxDistance, out float distance, out Vector3 normal))
                    hits.Add(new RaycastHit { point = origin + dir * distance, normal = normal, distance = distance, collider = c });
            return hits.ToArray();
        }
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        { Volume v = Volume.ForBox(center, halfExtents, orientation); return Candidates(layerMask, queryTriggerInteraction).Where(c => c.Overlaps(v)).ToArray(); }
        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        { Volume v = Volume.ForCapsule(point0, point1, radius); return Candidates(layerMask, queryTriggerInteraction).Where(c => c.Overlaps(v)).ToArray(); }

        /// <summary>A query volume: an oriented box, or a capsule around a segment.</summary>
        internal sealed class Volume
        {
            public Bounds Box; Vector3 center, half, a, b; Quaternion rotation; float radius; bool capsule;
            public static Volume ForBox(Vector3 c, Vector3 h, Quaternion q)
            {
                Volume v = new Volume { center = c, half = h, rotation = q }; v.Box = new Bounds(c, Vector3.zero);
                for (int i = 0; i < 8; i++) v.Box.Encapsulate(c + q * Vector3.Scale(h, new Vector3((i & 1) * 2 - 1, ((i >> 1) & 1) * 2 - 1, ((i >> 2) & 1) * 2 - 1)));
                return v;
            }
            public static Volume ForCapsule(Vector3 p0, Vector3 p1, float r)
            {
                Volume v = new Volume { a = p0, b = p1, radius = r, capsule = true }; v.Box = new Bounds(p0, Vector3.one * r * 2f); v.Box.Encapsulate(new Bounds(p1, Vector3.one * r * 2f));
                return v;
            }
            public bool Meets(Vector3[] tri)
            {
                if (capsule)
                {
                    // The capsule is checked only at nine evenly spaced points along its segment,
                    // so this is an approximation rather than Unity's exact capsule test.
                    for (int i = 0; i <= 8; i++) { Vector3 p = Vector3.Lerp(a, b, i / 8f); if ((ClosestOnTriangle(p, tri[0], tri[1], tri[2]) - p).magnitude <= radius) return true; }
                    return false;
                }
                Quaternion inverse = Quaternion.Inverse(rotation);
                Vector3[] t = tri.Select(p => inverse * (p - center)).ToArray();
                return TriangleBox(t, half);
            }
            static bool TriangleBox(Vector3[] t, Vector3 h)
            {
                // Separating axes: the box's three, the triangle's normal, and the nine edge crosses.
                List<Vector3> axes = new List<Vector3> { Vector3.right, Vector3.up, Vector3.forward };
                Vector3[] edges = { t[1] - t[0], t[2] - t[1], t[0] - t[2] };
                axes.Add(Vector3.Cross(edges[0], edges[1]));
                foreach (Vector3 e in edges) { axes.Add(Vector3.Cross(Vector3.right, e)); axes.Add(Vector3.Cross(Vector3.up, e)); axes.Add(Vector3.Cross(Vector3.forward, e)); }
                foreach (Vector3 axis in axes)
                {
                    if (axis.sqrMagnitude < 1e-12f) continue;
                    float p0 = Vector3.Dot(t[0], axis), p1 = Vector3.Dot(t[1], axis), p2 = Vector3.Dot(t[2], axis);
                    float r = h.x * Math.Abs(axis.x) + h.y * Math.Abs(axis.y) + h.z * Math.Abs(axis.z);
                    if (Math.Min(p0, Math.Min(p1, p2)) > r || Math.Max(p0, Math.Max(p1, p2)) < -r) return false;
                }
                return true;
            }
            static Vector3 ClosestOnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
            {
                Vector3 ab = b - a, ac = c - a, ap = p - a; float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
                if (d1 <= 0 && d2 <= 0) return a;
                Vector3 bp = p - b; float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
                if (d3 >= 0 && d4 <= d3) return b;
                float vc = d1 * d4 - d3 * d2; if (vc <= 0 && d1 >= 0 && d3 <= 0) return a + ab * (d1 / (d1 - d3));
                Vector3 cp = p - c; float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
                if (d6 >= 0 && d5 <= d6) return c;
                float vb = d5 * d2 - d1 * d6; if (vb <= 0 && d2 >= 0 && d6 <= 0) return a + ac * (d2 / (d2 - d6));
                float va = d3 * d6 - d5 * d4; if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0) return b + (c - b) * ((d4 - d3) / ((d4 - d3) + (d5 - d6)));
                float denom = 1f / (va + vb + vc); return a + ab * (vb * denom) + ac * (vc * denom);
            }
        }
    }
}
