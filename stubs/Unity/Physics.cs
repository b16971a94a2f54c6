// Stand-in for Unity's physics (engine, not served here): colliders answer queries with their world-space
// boxes, so rays, overlaps and penetration work on axis-aligned bounds. Only the members src/ uses.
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

    public struct LayerMask
    {
        static readonly string[] names = new string[32];
        static LayerMask()
        {
            string[] known = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character", "piece", "terrain",
                "item", "ghost", "character_trigger", "static_solid", "piece_nonsolid", "character_ghost", "hitbox", "skybox", "Default_small",
                "WaterVolume", "weapon", "blocker", "pathblocker", "viewblock", "character_net", "character_noenv", "vehicle" };
            Array.Copy(known, names, known.Length);
        }
        public static int NameToLayer(string name) => Array.IndexOf(names, name);
        public static int GetMask(params string[] layers) => layers.Select(NameToLayer).Where(i => i >= 0).Aggregate(0, (m, i) => m | 1 << i);
    }

    public class Collider : Component
    {
        public bool enabled = true, isTrigger;
        /// <summary>The collider's own box in local space.</summary>
        protected virtual Bounds Local => new(Vector3.zero, Vector3.zero);
        public Bounds bounds
        {
            get
            {
                Bounds local = Local;
                var box = new Bounds(transform.TransformPoint(local.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    box.Encapsulate(transform.TransformPoint(local.center + Vector3.Scale(local.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return box;
            }
        }
        public Vector3 ClosestPoint(Vector3 p) => bounds.ClosestPoint(p);
        public bool Raycast(Ray ray, out RaycastHit hit, float maxDistance) => Physics.Cast(this, bounds, ray.origin, ray.direction, maxDistance, out hit);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        protected override Bounds Local => new(center, size);
    }

    /// <summary>
    /// Spheres are queried as their bounding box here, while Unity tests the sphere itself;
    /// capsules and meshes below are boxed the same way.
    /// </summary>
    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        protected override Bounds Local => new(center, Vector3.one * radius * 2);
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f, height = 2f;
        public int direction = 1;
        protected override Bounds Local
        {
            get { Vector3 size = Vector3.one * radius * 2; size[direction] = Mathf.Max(height, radius * 2); return new(center, size); }
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        public bool convex;
        protected override Bounds Local => sharedMesh ? sharedMesh.bounds : base.Local;
    }

    public class Rigidbody : Component
    {
        public Vector3 position { get => transform.position; set => transform.position = value; }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);
        static IEnumerable<Collider> Colliders(int mask, QueryTriggerInteraction triggers) =>
            Engine.Live().Where(g => g.activeInHierarchy && (mask & 1 << g.layer) != 0).SelectMany(g => g.GetComponents<Collider>())
                .Where(c => c.enabled && (!c.isTrigger || triggers != QueryTriggerInteraction.Ignore));

        /// <summary>
        /// A ray starting inside the box hits here at distance 0 with the normal facing back along
        /// the ray, while Unity's raycasts skip a collider the ray starts inside.
        /// </summary>
        internal static bool Cast(Collider c, Bounds b, Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            direction = direction.normalized;
            float near = 0, far = maxDistance;
            int axis = -1;
            float sign = 0;
            for (int i = 0; i < 3; i++)
            {
                if (MathF.Abs(direction[i]) < 1e-8f)
                {
                    if (origin[i] < b.min[i] || origin[i] > b.max[i]) return false;
                    continue;
                }
                float t1 = (b.min[i] - origin[i]) / direction[i], t2 = (b.max[i] - origin[i]) / direction[i];
                float enter = MathF.Min(t1, t2), exit = MathF.Max(t1, t2);
                if (enter > near) { near = enter; axis = i; sign = -MathF.Sign(direction[i]); }
                far = MathF.Min(far, exit);
                if (near > far) return false;
            }
            Vector3 normal = Vector3.zero;
            if (axis >= 0) normal[axis] = sign;
            else normal = -direction;
            hit = new RaycastHit { point = origin + direction * near, normal = normal, distance = near, collider = c };
            return true;
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction triggers = QueryTriggerInteraction.UseGlobal) =>
            Colliders(layerMask, triggers).Select(c => Cast(c, c.bounds, origin, direction, maxDistance, out RaycastHit h) ? h : (RaycastHit?)null)
                .Where(h => h.HasValue).Select(h => h.Value).ToArray();

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction triggers = QueryTriggerInteraction.UseGlobal)
        {
            RaycastHit[] hits = RaycastAll(origin, direction, maxDistance, layerMask, triggers).OrderBy(h => h.distance).ToArray();
            hit = hits.FirstOrDefault();
            return hits.Length > 0;
        }

        public static bool Raycast(Ray ray, out RaycastHit hit, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers) =>
            Raycast(ray.origin, ray.direction, out hit, maxDistance, layerMask);

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = ~0,
            QueryTriggerInteraction triggers = QueryTriggerInteraction.UseGlobal)
        {
            // The orientation is ignored and the box stays axis-aligned, unlike Unity, which
            // rotates it.
            var box = new Bounds(center, halfExtents * 2);
            return Colliders(layerMask, triggers).Where(c => c.bounds.Intersects(box)).ToArray();
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = ~0,
            QueryTriggerInteraction triggers = QueryTriggerInteraction.UseGlobal) =>
            Colliders(layerMask, triggers).Where(c => (c.bounds.ClosestPoint(position) - position).sqrMagnitude <= radius * radius).ToArray();

        public static bool ComputePenetration(Collider a, Vector3 positionA, Quaternion rotationA, Collider b, Vector3 positionB, Quaternion rotationB,
            out Vector3 direction, out float distance)
        {
            // Both rotations are ignored and only bounding boxes are compared, so the direction
            // lies along one world axis; Unity uses the given rotations and the real shapes.
            Bounds x = a.bounds, y = b.bounds;
            x.center += positionA - a.transform.position;
            y.center += positionB - b.transform.position;
            direction = Vector3.zero;
            distance = 0;
            if (!x.Intersects(y)) return false;
            distance = float.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                float push = MathF.Min(y.max[i] - x.min[i], x.max[i] - y.min[i]);
                if (push < distance) { distance = push; direction = Vector3.zero; direction[i] = x.center[i] < y.center[i] ? -1 : 1; }
            }
            return true;
        }

        /// <summary>
        /// Empty, as bounds read the transforms on each query; Unity pushes transform changes to
        /// its physics engine here.
        /// </summary>
        public static void SyncTransforms() { }
    }
}
