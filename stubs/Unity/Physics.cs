// Stand-in for UnityEngine's physics queries: colliders as oriented boxes (a sphere or capsule by
// its bounding box), overlap queries by separating axes and ray casts by slabs.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
        public Transform transform => collider ? collider.transform : null;
    }

    /// <summary>
    /// Unlike Unity's, this body is never simulated: it has no gravity, velocity or collision
    /// response, so objects move only when code moves them.
    /// </summary>
    public class Rigidbody : Component
    {
    }

    public abstract class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        /// <summary>The collider's box in its own space.</summary>
        internal abstract Bounds Local { get; }

        internal void Box(out Vector3 center, out Vector3[] axes, out Vector3 half)
        {
            Bounds local = Local;
            Vector3 scale = transform.lossyScale;
            center = transform.TransformPoint(local.center);
            axes = new[] { transform.right, transform.up, transform.forward };
            half = Vector3.Scale(local.extents, new Vector3(Math.Abs(scale.x), Math.Abs(scale.y), Math.Abs(scale.z)));
        }

        public Bounds bounds
        {
            get
            {
                Box(out Vector3 center, out Vector3[] axes, out Vector3 half);
                Vector3 extents = Vector3.zero;
                for (int i = 0; i < 3; i++)
                    extents += new Vector3(Math.Abs(axes[i].x), Math.Abs(axes[i].y), Math.Abs(axes[i].z)) * half[i];
                return new Bounds(center, extents * 2f);
            }
        }

        /// <summary>The first hit of the ray on this collider within maxDistance; none from inside.</summary>
        public bool Raycast(Ray ray, out RaycastHit hit, float maxDistance)
        {
            hit = default;
            Box(out Vector3 center, out Vector3[] axes, out Vector3 half);
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            Vector3 normal = Vector3.zero;
            Vector3 offset = ray.origin - center;
            for (int i = 0; i < 3; i++)
            {
                float at = Vector3.Dot(offset, axes[i]), along = Vector3.Dot(ray.direction, axes[i]);
                if (Math.Abs(along) < 1e-7f)
                {
                    if (Math.Abs(at) > half[i]) return false;
                    continue;
                }
                float t1 = (-half[i] - at) / along, t2 = (half[i] - at) / along;
                if (Math.Min(t1, t2) > enter)
                {
                    enter = Math.Min(t1, t2);
                    normal = axes[i] * (along > 0f ? -1f : 1f);
                }
                exit = Math.Min(exit, Math.Max(t1, t2));
            }
            if (enter > exit || enter < 0f || enter > maxDistance) return false;
            hit = new RaycastHit { point = ray.GetPoint(enter), normal = normal, distance = enter, collider = this };
            return true;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds Local => new Bounds(center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override Bounds Local => new Bounds(center, Vector3.one * (radius * 2f));
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;

        internal override Bounds Local
        {
            get
            {
                Vector3 size = Vector3.one * (radius * 2f);
                size[direction] = Math.Max(size[direction], height);
                return new Bounds(center, size);
            }
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// Unity tests a mesh collider against the mesh itself. This stub uses the box of the
        /// mesh's bounds, or an empty box at the origin when there is no mesh.
        /// </summary>
        internal override Bounds Local => sharedMesh ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
    }

    public static class Physics
    {
        private static IEnumerable<Collider> Candidates(int layerMask, bool triggers)
            => GameObject.Live.Where(g => g.activeInHierarchy && (layerMask & (1 << g.layer)) != 0)
                .SelectMany(g => g.Components).OfType<Collider>().Where(c => c.enabled && (triggers || !c.isTrigger));

        /// <summary>Colliders whose box overlaps the given box, touching included.</summary>
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int mask)
        {
            Vector3[] axes = { orientation * Vector3.right, orientation * Vector3.up, orientation * Vector3.forward };
            int count = 0;
            foreach (Collider c in Candidates(mask, true))
            {
                if (count == results.Length) break;
                c.Box(out Vector3 otherCenter, out Vector3[] otherAxes, out Vector3 otherHalf);
                if (Overlap(center, axes, halfExtents, otherCenter, otherAxes, otherHalf)) results[count++] = c;
            }
            return count;
        }

        private static bool Overlap(Vector3 ca, Vector3[] a, Vector3 ha, Vector3 cb, Vector3[] b, Vector3 hb)
        {
            List<Vector3> tests = a.Concat(b).ToList();
            foreach (Vector3 u in a)
                foreach (Vector3 v in b)
                    tests.Add(Vector3.Cross(u, v));
            Vector3 delta = cb - ca;
            foreach (Vector3 axis in tests)
            {
                if (axis.sqrMagnitude < 1e-8f) continue;
                float ra = 0f, rb = 0f;
                for (int i = 0; i < 3; i++)
                {
                    ra += Math.Abs(Vector3.Dot(a[i], axis)) * ha[i];
                    rb += Math.Abs(Vector3.Dot(b[i], axis)) * hb[i];
                }
                if (Math.Abs(Vector3.Dot(delta, axis)) > ra + rb + 1e-4f) return false;
            }
            return true;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            bool found = false;
            Ray ray = new Ray(origin, direction);
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction != QueryTriggerInteraction.Ignore))
                if (c.Raycast(ray, out RaycastHit hit, maxDistance) && (!found || hit.distance < hitInfo.distance))
                {
                    hitInfo = hit;
                    found = true;
                }
            return found;
        }
    }
}
