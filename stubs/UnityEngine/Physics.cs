// Stand-in for Unity's physics components (colliders, Rigidbody, CharacterController): only the members the game
// calls. No simulation; Collider.bounds, ClosestPoint and Raycast are computed for real from the shape and transform.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider;
    }

    /// <summary>A collider shape. Enabled by default; Unity's Collider is a Component with its own `enabled`.</summary>
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        /// <summary>World-space AABB of the shape.</summary>
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
        /// <summary>The point of the shape nearest to `position` (the position itself when inside).</summary>
        public virtual Vector3 ClosestPoint(Vector3 position) => position;
        /// <summary>The ray's first entry into the shape within maxDistance; rays starting inside miss, as in Unity.</summary>
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default(RaycastHit);
            var dir = (ray.GetPoint(1f) - ray.origin).normalized;
            if (dir.sqrMagnitude < 0.5f || maxDistance < 0f || !Cast(ray.origin, dir, out hitInfo) || hitInfo.distance > maxDistance)
            {
                hitInfo = default(RaycastHit);
                return false;
            }
            hitInfo.collider = this;
            return true;
        }
        internal virtual bool Cast(Vector3 origin, Vector3 dir, out RaycastHit hit) { hit = default(RaycastHit); return false; }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        public override Bounds bounds => ServicesGeometry.WorldBounds(transform, center - size * 0.5f, center + size * 0.5f);

        // Per-axis clamping in the box's own (scaled) frame is the nearest point of the oriented box.
        public override Vector3 ClosestPoint(Vector3 position)
        {
            var local = transform.InverseTransformPoint(position);
            var half = size * 0.5f;
            var clamped = new Vector3(
                Math.Clamp(local.x, center.x - Math.Abs(half.x), center.x + Math.Abs(half.x)),
                Math.Clamp(local.y, center.y - Math.Abs(half.y), center.y + Math.Abs(half.y)),
                Math.Clamp(local.z, center.z - Math.Abs(half.z), center.z + Math.Abs(half.z)));
            return clamped == local ? position : transform.TransformPoint(clamped);
        }

        internal override bool Cast(Vector3 origin, Vector3 dir, out RaycastHit hit)
        {
            hit = default(RaycastHit);
            // The transform is affine, so the ray parameter in local space is the world distance.
            var o = transform.InverseTransformPoint(origin);
            var d = transform.InverseTransformVector(dir);
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            int axis = -1;
            for (int i = 0; i < 3; i++)
            {
                float oi = ServicesGeometry.Get(o, i), di = ServicesGeometry.Get(d, i);
                float c = ServicesGeometry.Get(center, i), h = Math.Abs(ServicesGeometry.Get(size, i)) * 0.5f;
                if (Math.Abs(di) < 1e-12f)
                {
                    if (oi < c - h || oi > c + h) return false;
                    continue;
                }
                float t1 = (c - h - oi) / di, t2 = (c + h - oi) / di;
                if (t1 > t2) { var swap = t1; t1 = t2; t2 = swap; }
                if (t1 > near) { near = t1; axis = i; }
                if (t2 < far) far = t2;
                if (near > far) return false;
            }
            if (axis < 0 || near < 0f) return false;
            var localNormal = ServicesGeometry.Axis(axis);
            var normal = transform.TransformDirection(localNormal).normalized;
            if (Vector3.Dot(normal, dir) > 0f) normal = -normal;
            hit.distance = near;
            hit.point = origin + dir * near;
            hit.normal = normal;
            return true;
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        Vector3 WorldCenter => transform.TransformPoint(center);
        float WorldRadius { get { var s = transform.lossyScale; return Math.Abs(radius) * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z))); } }

        public override Bounds bounds { get { var r = WorldRadius; return new Bounds(WorldCenter, new Vector3(2 * r, 2 * r, 2 * r)); } }

        public override Vector3 ClosestPoint(Vector3 position) => ServicesGeometry.ClosestOnSphere(position, WorldCenter, WorldRadius);

        internal override bool Cast(Vector3 origin, Vector3 dir, out RaycastHit hit) =>
            ServicesGeometry.RaySphere(origin, dir, WorldCenter, WorldRadius, out hit);
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        /// <summary>Axis of the capsule: 0 = X, 1 = Y, 2 = Z.</summary>
        public int direction { get; set; } = 1;

        public override Bounds bounds => ServicesGeometry.CapsuleBounds(transform, center, radius, height, direction);
        public override Vector3 ClosestPoint(Vector3 position) => ServicesGeometry.CapsuleClosest(transform, center, radius, height, direction, position);
        internal override bool Cast(Vector3 origin, Vector3 dir, out RaycastHit hit) =>
            ServicesGeometry.CapsuleCast(transform, center, radius, height, direction, origin, dir, out hit);
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }

        public override Bounds bounds =>
            sharedMesh == null ? new Bounds(transform.position, Vector3.zero) : ServicesGeometry.WorldBounds(transform, sharedMesh.bounds.min, sharedMesh.bounds.max);

        // The nearest point on the mesh surface (its triangles in world space).
        public override Vector3 ClosestPoint(Vector3 position)
        {
            if (sharedMesh == null) return position;
            var best = position;
            float bestSq = float.PositiveInfinity;
            ServicesGeometry.ForEachTriangle(transform, sharedMesh, (a, b, c) =>
            {
                var q = ServicesGeometry.ClosestOnTriangle(position, a, b, c);
                var sq = (q - position).sqrMagnitude;
                if (sq < bestSq) { bestSq = sq; best = q; }
            });
            return best;
        }

        // Front faces only (Unity's default: queries do not hit back faces).
        internal override bool Cast(Vector3 origin, Vector3 dir, out RaycastHit hit)
        {
            var found = default(RaycastHit);
            found.distance = float.PositiveInfinity;
            if (sharedMesh != null)
            {
                var s = transform.lossyScale;
                bool mirrored = s.x * s.y * s.z < 0f;
                ServicesGeometry.ForEachTriangle(transform, sharedMesh, (a, b, c) =>
                {
                    if (mirrored) { var swap = b; b = c; c = swap; }
                    var n = Vector3.Cross(b - a, c - a);
                    if (Vector3.Dot(n, dir) >= 0f) return;
                    if (ServicesGeometry.RayTriangle(origin, dir, a, b, c, out float t) && t < found.distance)
                    {
                        found.distance = t;
                        found.point = origin + dir * t;
                        found.normal = n.normalized;
                    }
                });
            }
            hit = found;
            return !float.IsPositiveInfinity(found.distance);
        }
    }

    /// <summary>The rig's capsule along Y: keeps its sizes; nothing moves or collides it here.</summary>
    public class CharacterController : Collider
    {
        public float stepOffset { get; set; } = 0.3f;
        public float skinWidth { get; set; } = 0.08f;
        public float minMoveDistance { get; set; } = 0.001f;
        public float height { get; set; } = 2f;
        public float radius { get; set; } = 0.5f;
        public Vector3 center { get; set; }

        public override Bounds bounds => ServicesGeometry.CapsuleBounds(transform, center, radius, height, 1);
        public override Vector3 ClosestPoint(Vector3 position) => ServicesGeometry.CapsuleClosest(transform, center, radius, height, 1, position);
        internal override bool Cast(Vector3 origin, Vector3 dir, out RaycastHit hit) =>
            ServicesGeometry.CapsuleCast(transform, center, radius, height, 1, origin, dir, out hit);
    }

    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
    }

    /// <summary>Shape maths shared by the collider and renderer stand-ins.</summary>
    static class ServicesGeometry
    {
        internal static float Get(Vector3 v, int i) => i == 0 ? v.x : i == 1 ? v.y : v.z;
        internal static Vector3 Axis(int i) => i == 0 ? new Vector3(1, 0, 0) : i == 1 ? new Vector3(0, 1, 0) : new Vector3(0, 0, 1);

        /// <summary>World AABB of the local box min..max under a transform (all 8 corners).</summary>
        internal static Bounds WorldBounds(Transform t, Vector3 min, Vector3 max)
        {
            var m = t.localToWorldMatrix;
            var b = new Bounds(m.MultiplyPoint3x4(min), Vector3.zero);
            for (int i = 1; i < 8; i++)
                b.Encapsulate(m.MultiplyPoint3x4(new Vector3((i & 1) == 0 ? min.x : max.x, (i & 2) == 0 ? min.y : max.y, (i & 4) == 0 ? min.z : max.z)));
            return b;
        }

        internal static Vector3 ClosestOnSphere(Vector3 p, Vector3 c, float r)
        {
            var offset = p - c;
            var dist = offset.magnitude;
            return dist <= r ? p : c + offset * (r / dist);
        }

        internal static Vector3 ClosestOnSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            var ab = b - a;
            var len = ab.sqrMagnitude;
            if (len < 1e-20f) return a;
            var t = Math.Clamp(Vector3.Dot(p - a, ab) / len, 0f, 1f);
            return a + ab * t;
        }

        internal static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, out RaycastHit hit)
        {
            hit = default(RaycastHit);
            var m = o - c;
            float b = Vector3.Dot(m, d), cc = Vector3.Dot(m, m) - r * r;
            if (cc <= 0f) return false; // starts inside
            float disc = b * b - cc;
            if (b > 0f || disc < 0f) return false;
            float t = -b - (float)Math.Sqrt(disc);
            if (t < 0f) return false;
            hit.distance = t;
            hit.point = o + d * t;
            hit.normal = r > 0f ? (hit.point - c) / r : -d;
            return true;
        }

        // World segment and radius of a capsule: radius scales with the larger cross-axis scale, height with its own axis.
        static void Capsule(Transform t, Vector3 center, float radius, float height, int direction, out Vector3 a, out Vector3 b, out float r)
        {
            var s = t.lossyScale;
            float along = Math.Abs(Get(s, direction));
            float across = Math.Max(Math.Abs(Get(s, (direction + 1) % 3)), Math.Abs(Get(s, (direction + 2) % 3)));
            r = Math.Abs(radius) * across;
            float half = Math.Max(Math.Abs(height) * along * 0.5f - r, 0f);
            var c = t.TransformPoint(center);
            var axis = t.TransformDirection(Axis(direction)).normalized;
            a = c - axis * half;
            b = c + axis * half;
        }

        internal static Bounds CapsuleBounds(Transform t, Vector3 center, float radius, float height, int direction)
        {
            Capsule(t, center, radius, height, direction, out var a, out var b, out var r);
            var ext = new Vector3(2 * r, 2 * r, 2 * r);
            var bounds = new Bounds(a, ext);
            bounds.Encapsulate(new Bounds(b, ext));
            return bounds;
        }

        internal static Vector3 CapsuleClosest(Transform t, Vector3 center, float radius, float height, int direction, Vector3 p)
        {
            Capsule(t, center, radius, height, direction, out var a, out var b, out var r);
            return ClosestOnSphere(p, ClosestOnSegment(p, a, b), r);
        }

        internal static bool CapsuleCast(Transform t, Vector3 center, float radius, float height, int direction, Vector3 o, Vector3 d, out RaycastHit hit)
        {
            Capsule(t, center, radius, height, direction, out var a, out var b, out var r);
            hit = default(RaycastHit);
            if ((ClosestOnSegment(o, a, b) - o).sqrMagnitude <= r * r) return false; // starts inside
            bool any = false;
            hit.distance = float.PositiveInfinity;
            foreach (var end in new[] { a, b })
                if (RaySphere(o, d, end, r, out var h) && h.distance < hit.distance) { hit = h; any = true; }
            var axis = b - a;
            float len = axis.magnitude;
            if (len > 1e-9f)
            {
                var u = axis / len;
                var m = o - a;
                var dp = d - u * Vector3.Dot(d, u);
                var mp = m - u * Vector3.Dot(m, u);
                float A = Vector3.Dot(dp, dp), B = Vector3.Dot(mp, dp), C = Vector3.Dot(mp, mp) - r * r;
                float disc = B * B - A * C;
                if (A > 1e-12f && disc >= 0f)
                {
                    float tt = (-B - (float)Math.Sqrt(disc)) / A;
                    var p = o + d * tt;
                    float along = Vector3.Dot(p - a, u);
                    if (tt >= 0f && along >= 0f && along <= len && tt < hit.distance)
                    {
                        hit.distance = tt;
                        hit.point = p;
                        hit.normal = (p - (a + u * along)).normalized;
                        any = true;
                    }
                }
            }
            return any;
        }

        internal static void ForEachTriangle(Transform t, Mesh mesh, Action<Vector3, Vector3, Vector3> visit)
        {
            var vertices = new List<Vector3>();
            mesh.GetVertices(vertices);
            var m = t.localToWorldMatrix;
            for (int i = 0; i < vertices.Count; i++) vertices[i] = m.MultiplyPoint3x4(vertices[i]);
            var indices = new List<int>();
            for (int s = 0; s < mesh.subMeshCount; s++)
            {
                mesh.GetTriangles(indices, s);
                for (int i = 0; i + 2 < indices.Count; i += 3)
                    visit(vertices[indices[i]], vertices[indices[i + 1]], vertices[indices[i + 2]]);
            }
        }

        // Möller–Trumbore, both windings (callers cull).
        internal static bool RayTriangle(Vector3 o, Vector3 d, Vector3 a, Vector3 b, Vector3 c, out float t)
        {
            t = 0f;
            var e1 = b - a; var e2 = c - a;
            var p = Vector3.Cross(d, e2);
            float det = Vector3.Dot(e1, p);
            if (Math.Abs(det) < 1e-12f) return false;
            float inv = 1f / det;
            var s = o - a;
            float u = Vector3.Dot(s, p) * inv;
            if (u < 0f || u > 1f) return false;
            var q = Vector3.Cross(s, e1);
            float v = Vector3.Dot(d, q) * inv;
            if (v < 0f || u + v > 1f) return false;
            t = Vector3.Dot(e2, q) * inv;
            return t >= 0f;
        }

        // Nearest point of triangle abc to p (Ericson, Real-Time Collision Detection 5.1.5).
        internal static Vector3 ClosestOnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            var ab = b - a; var ac = c - a; var ap = p - a;
            float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
            if (d1 <= 0f && d2 <= 0f) return a;
            var bp = p - b;
            float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0f && d4 <= d3) return b;
            float vc = d1 * d4 - d3 * d2;
            if (vc <= 0f && d1 >= 0f && d3 <= 0f) return a + ab * (d1 / (d1 - d3));
            var cp = p - c;
            float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0f && d5 <= d6) return c;
            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0f && d2 >= 0f && d6 <= 0f) return a + ac * (d2 / (d2 - d6));
            float va = d3 * d6 - d5 * d4;
            if (va <= 0f && d4 - d3 >= 0f && d5 - d6 >= 0f) return b + (c - b) * ((d4 - d3) / ((d4 - d3) + (d5 - d6)));
            float denom = 1f / (va + vb + vc);
            return a + ab * (vb * denom) + ac * (vc * denom);
        }
    }
}
