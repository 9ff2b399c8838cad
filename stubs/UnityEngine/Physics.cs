// Stand-in for the Unity engine (no registry serves it): colliders and ray casts against their boxes,
// done for real; a sphere, capsule or mesh collider is tested against its bounding box.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float distance { get; internal set; }
        public Transform transform => collider != null ? collider.transform : null;
        public Rigidbody rigidbody => collider != null ? collider.GetComponent<Rigidbody>() : null;
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public abstract class Collider : Component
    {
        bool m_Enabled = true;
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public bool isTrigger { get; set; }
        public Material sharedMaterial { get; set; }

        // The collider's box in its own object's space.
        internal abstract Bounds LocalBox { get; }

        public Bounds bounds
        {
            get
            {
                var box = LocalBox;
                var b = new Bounds(transform.TransformPoint(box.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                {
                    var c = new Vector3((i & 1) == 0 ? box.min.x : box.max.x, (i & 2) == 0 ? box.min.y : box.max.y, (i & 4) == 0 ? box.min.z : box.max.z);
                    b.Encapsulate(transform.TransformPoint(c));
                }
                return b;
            }
        }

        public bool Raycast(Ray ray, out RaycastHit hit, float maxDistance)
        {
            hit = default;
            // The ray is taken into the collider's space, where its box is axis-aligned.
            var o = transform.InverseTransformPoint(ray.origin);
            var far = transform.InverseTransformPoint(ray.origin + ray.direction);
            var local = new Ray(o, far - o);
            if (!LocalBox.IntersectRay(local, out var d)) return false;
            var point = transform.TransformPoint(local.GetPoint(d));
            var distance = Vector3.Distance(ray.origin, point);
            if (distance > maxDistance) return false;
            // The normal here is the reversed ray direction. Unity reports the normal of the
            // surface that was hit.
            hit = new RaycastHit { collider = this, point = point, distance = distance, normal = -ray.direction };
            return true;
        }

        public Vector3 ClosestPoint(Vector3 p)
        {
            var b = bounds;
            return new Vector3(Mathf.Clamp(p.x, b.min.x, b.max.x), Mathf.Clamp(p.y, b.min.y, b.max.y), Mathf.Clamp(p.z, b.min.z, b.max.z));
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalBox => new Bounds(center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override Bounds LocalBox => new Bounds(center, Vector3.one * radius * 2f);
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        internal override Bounds LocalBox => new Bounds(center, new Vector3(radius * 2f, height, radius * 2f));
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
        internal override Bounds LocalBox => sharedMesh != null ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
    }

    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public Vector3 velocity { get; set; }
    }

    public struct LayerMask
    {
        public int value;
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
        /// <summary>
        /// Every bit is set, whatever names are given. Unity sets only the bits of the named
        /// layers.
        /// </summary>
        public static int GetMask(params string[] names) => ~0;
        /// <summary>
        /// Any name gives 0. Unity gives the layer's index, or -1 for a name with no layer.
        /// </summary>
        public static int NameToLayer(string name) => 0;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~4;
        public static bool queriesHitTriggers { get; set; } = true;

        static IEnumerable<RaycastHit> Hits(Ray ray, float maxDistance)
        {
            foreach (var go in Host.AllObjects.ToArray())
            {
                if (!go || !go.activeInHierarchy) continue;
                foreach (var c in go.m_Components.OfType<Collider>().ToArray())
                    if (c && c.enabled && c.Raycast(ray, out var hit, maxDistance)) yield return hit;
            }
        }

        /// <summary>
        /// The layer mask, the trigger argument and queriesHitTriggers are all ignored here, so
        /// every enabled collider can be hit, trigger or not. Unity filters hits by all three.
        /// </summary>
        public static bool Raycast(Ray ray, out RaycastHit hit, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            hit = default;
            var found = false;
            foreach (var h in Hits(ray, maxDistance))
                if (!found || h.distance < hit.distance) { hit = h; found = true; }
            return found;
        }
        public static bool Raycast(Ray ray, float maxDistance = float.PositiveInfinity) => Raycast(ray, out _, maxDistance);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers) => Raycast(new Ray(origin, direction), out hit, maxDistance);
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers) => Hits(ray, maxDistance).ToArray();
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers) => RaycastAll(new Ray(origin, direction), maxDistance);
        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers)
        {
            int n = 0;
            foreach (var h in Hits(ray, maxDistance)) { if (n >= results.Length) break; results[n++] = h; }
            return n;
        }
        // Colliders read their transforms at every query, so there is nothing to sync.
        public static void SyncTransforms() { }
    }
}
