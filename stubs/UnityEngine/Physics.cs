// Stand-in for Unity's physics: Rigidbody, colliders and a ray query that hits box colliders
// (axis-aligned in world space), plus Camera.
using System;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float distance { get; internal set; }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            Vector3 scale = transform.lossyScale;
            Vector3 middle = transform.position + Vector3.Scale(scale, center);
            Vector3 half = Vector3.Scale(scale, size) * 0.5f;
            float[] o = { origin.x, origin.y, origin.z }, d = { direction.x, direction.y, direction.z };
            float[] lo = { middle.x - Math.Abs(half.x), middle.y - Math.Abs(half.y), middle.z - Math.Abs(half.z) };
            float[] hi = { middle.x + Math.Abs(half.x), middle.y + Math.Abs(half.y), middle.z + Math.Abs(half.z) };
            float enter = 0f, exit = maxDistance;
            int axis = -1;
            float sign = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-8f)
                {
                    if (o[i] < lo[i] || o[i] > hi[i]) return false;
                    continue;
                }
                float t1 = (lo[i] - o[i]) / d[i], t2 = (hi[i] - o[i]) / d[i];
                float near = Math.Min(t1, t2), far = Math.Max(t1, t2);
                if (near > enter) { enter = near; axis = i; sign = d[i] > 0f ? -1f : 1f; }
                exit = Math.Min(exit, far);
                if (enter > exit) return false;
            }
            if (axis < 0) return false; // the ray starts inside the box
            var normal = new Vector3(axis == 0 ? sign : 0f, axis == 1 ? sign : 0f, axis == 2 ? sign : 0f);
            hit = new RaycastHit { collider = this, distance = enter, point = origin + direction * enter, normal = normal };
            return true;
        }
    }

    /// <summary>
    /// In this stub RaycastNonAlloc tests only box colliders, so a capsule never reports a hit,
    /// unlike Unity, where rays also hit capsule colliders.
    /// </summary>
    public sealed class CapsuleCollider : Collider { }

    public sealed class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public bool isSleeping { get; private set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public void Sleep() => isSleeping = true;
        public void WakeUp() => isSleeping = false;
    }

    public static class Physics
    {
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            Vector3 dir = direction.normalized;
            int count = 0;
            foreach (BoxCollider box in Object.FindObjectsOfType<BoxCollider>().Where(b => b.enabled))
            {
                if ((layerMask & (1 << box.gameObject.layer)) == 0) continue;
                if (box.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore) continue;
                if (count < results.Length && box.Raycast(origin, dir, maxDistance, out RaycastHit hit)) results[count++] = hit;
            }
            return count;
        }

        /// <summary>
        /// Does nothing in this stub; in Unity it pushes pending Transform changes into the physics
        /// scene.
        /// </summary>
        public static void SyncTransforms() { }
    }

    public sealed class Camera : Behaviour
    {
        /// <summary>
        /// This stub ignores tags and returns the first enabled camera, unlike Unity, which returns
        /// the first enabled camera tagged MainCamera.
        /// </summary>
        public static Camera main => Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled);
    }
}
