// Stand-in for the Unity engine's physics queries (stubs/): box and sphere colliders and the
// ray and line casts the TORMERO plugins make, computed exactly; no simulation. Not Unity's code.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    /// <summary>Where a cast met a collider.</summary>
    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
        public Transform transform => collider != null ? collider.transform : null;
    }

    /// <summary>Base of the colliders.</summary>
    public abstract class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        /// <summary>The first entry of a ray (unit direction) into the shape; a ray starting inside does not hit.</summary>
        internal abstract bool Cast(Vector3 origin, Vector3 direction, out float distance, out Vector3 normal);
    }

    /// <summary>A box of size about centre, in the object's space.</summary>
    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override bool Cast(Vector3 origin, Vector3 direction, out float distance, out Vector3 normal)
        {
            distance = 0; normal = Vector3.zero;
            Vector3 o = transform.InverseTransformPoint(origin) - center;
            Vector3 d = transform.InverseTransformPoint(origin + direction) - transform.InverseTransformPoint(origin);
            float[] os = { o.x, o.y, o.z }, ds = { d.x, d.y, d.z }, half = { size.x / 2, size.y / 2, size.z / 2 };
            float near = float.NegativeInfinity, far = float.PositiveInfinity; int axis = -1; float sign = 0;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(ds[i]) < 1e-9f) { if (Math.Abs(os[i]) > half[i]) return false; continue; }
                float t1 = (-half[i] - os[i]) / ds[i], t2 = (half[i] - os[i]) / ds[i];
                float enter = Math.Min(t1, t2), exit = Math.Max(t1, t2);
                if (enter > near) { near = enter; axis = i; sign = ds[i] > 0 ? -1 : 1; }
                far = Math.Min(far, exit);
            }
            if (axis < 0 || near > far || near < 0) return false;
            var local = new Vector3(axis == 0 ? sign : 0, axis == 1 ? sign : 0, axis == 2 ? sign : 0);
            Vector3 s = transform.lossyScale;
            normal = (transform.rotation * new Vector3(local.x / s.x, local.y / s.y, local.z / s.z)).normalized;
            distance = near;
            return true;
        }
    }

    /// <summary>A sphere of radius about centre, scaled by the largest axis.</summary>
    public sealed class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = .5f;
        internal override bool Cast(Vector3 origin, Vector3 direction, out float distance, out Vector3 normal)
        {
            distance = 0; normal = Vector3.zero;
            Vector3 s = transform.lossyScale, c = transform.TransformPoint(center);
            float r = radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
            Vector3 m = origin - c;
            float b = Vector3.Dot(m, direction), q = m.sqrMagnitude - r * r;
            if (q <= 0) return false;
            float disc = b * b - q;
            if (b > 0 || disc < 0) return false;
            distance = -b - (float)Math.Sqrt(disc);
            normal = (origin + direction * distance - c).normalized;
            return true;
        }
    }

    /// <summary>Ray and line casts against enabled colliders on active objects.</summary>
    public static class Physics
    {
        static IEnumerable<RaycastHit> Cast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
        {
            Vector3 dir = direction.normalized;
            if (dir.sqrMagnitude < 1e-10f) yield break;
            foreach (Collider c in Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
            {
                if (!c.enabled || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.isTrigger && triggers == QueryTriggerInteraction.Ignore) continue;
                if (c.Cast(origin, dir, out float d, out Vector3 n) && d <= maxDistance)
                    yield return new RaycastHit { point = origin + dir * d, normal = n, distance = d, collider = c };
            }
        }
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
        {
            var hits = Cast(origin, direction, maxDistance, layerMask, triggers).OrderBy(h => h.distance).ToList();
            hit = hits.FirstOrDefault();
            return hits.Count > 0;
        }
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction triggers) =>
            Cast(origin, direction, maxDistance, layerMask, triggers).ToArray();
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hit, int layerMask, QueryTriggerInteraction triggers) =>
            Raycast(start, end - start, out hit, (end - start).magnitude, layerMask, triggers);
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction triggers) =>
            Linecast(start, end, out _, layerMask, triggers);
    }
}
