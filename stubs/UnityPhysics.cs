// Stand-in for Unity's physics and navigation (UnityEngine, UnityEngine.AI): axis-aligned collider
// boxes, trigger colliders that send OnTriggerEnter when a collider with a Rigidbody enters their box,
// Rigidbody as a holder of its state (no simulation), and NavMesh.SamplePosition finding the top of
// the nearest solid box within the radius.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public abstract class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Vector3 center { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        /// <summary>World-space box; rotation is not applied.</summary>
        public abstract Bounds bounds { get; }

        protected Vector3 WorldCenter => transform.TransformPoint(center);
        protected Vector3 WorldScale => transform.lossyScale;
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 size { get; set; } = Vector3.one;

        public override Bounds bounds
        {
            get
            {
                Vector3 s = Vector3.Scale(size, WorldScale);
                return new Bounds(WorldCenter, new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z)));
            }
        }
    }

    public sealed class SphereCollider : Collider
    {
        public float radius { get; set; } = 0.5f;

        public override Bounds bounds
        {
            get
            {
                Vector3 s = WorldScale;
                float r = radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
                return new Bounds(WorldCenter, Vector3.one * (2f * r));
            }
        }
    }

    public sealed class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public bool isKinematic { get; set; }

        public Vector3 position
        {
            get => transform.position;
            set => transform.position = value;
        }

        public Quaternion rotation
        {
            get => transform.rotation;
            set => transform.rotation = value;
        }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        public Transform transform => collider != null ? collider.transform : null;
    }

    public static class Physics
    {
        private static readonly HashSet<(Collider trigger, Collider other)> contacts = new HashSet<(Collider, Collider)>();

        internal static IEnumerable<Collider> LiveColliders() =>
            Engine.AllGameObjects().Where(g => g.activeInHierarchy).SelectMany(g => g.GetComponents<Collider>()).Where(c => c.enabled);

        /// <summary>Sends OnTriggerEnter to both sides the first frame a rigidbody's collider overlaps a trigger.</summary>
        internal static void DetectTriggerContacts()
        {
            // Only OnTriggerEnter is sent, never Unity's OnTriggerStay or OnTriggerExit. Only a
            // solid collider with a Rigidbody counts as the mover, so a trigger whose own
            // Rigidbody carries it into a static collider gets no message here, though Unity sends
            // one.
            Collider[] all = LiveColliders().ToArray();
            Collider[] moving = all.Where(c => !c.isTrigger && c.attachedRigidbody != null).ToArray();
            var current = new HashSet<(Collider, Collider)>();
            foreach (Collider trigger in all.Where(c => c.isTrigger))
            {
                Bounds box = trigger.bounds;
                foreach (Collider other in moving)
                {
                    if (other.gameObject == trigger.gameObject || !box.Intersects(other.bounds))
                    {
                        continue;
                    }

                    current.Add((trigger, other));
                    if (!contacts.Contains((trigger, other)))
                    {
                        Send(trigger.gameObject, other);
                        Send(other.attachedRigidbody.gameObject, trigger);
                    }
                }
            }

            contacts.Clear();
            contacts.UnionWith(current);
        }

        private static void Send(GameObject target, Collider other)
        {
            foreach (MonoBehaviour behaviour in target.GetComponents<MonoBehaviour>())
            {
                if (behaviour && behaviour.isActiveAndEnabled)
                {
                    behaviour.SendMessageByName("OnTriggerEnter", other);
                }
            }
        }

        /// <summary>Casts against solid boxes; the nearest entry point within the distance is the hit.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = ~0, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            // Unlike Unity, queryTriggerInteraction is ignored and triggers are never hit, whereas
            // Unity's UseGlobal default hits them while Physics.queriesHitTriggers stays true. An
            // origin inside a box gives a hit at distance 0 here, while Unity skips colliders that
            // contain the origin.
            hitInfo = default;
            float best = maxDistance;
            foreach (Collider collider in LiveColliders().Where(c => !c.isTrigger && (layerMask & (1 << c.gameObject.layer)) != 0))
            {
                if (EntryDistance(collider.bounds, origin, direction.normalized, out float distance) && distance <= best)
                {
                    best = distance;
                    hitInfo = new RaycastHit { point = origin + direction.normalized * distance, distance = distance, collider = collider };
                }
            }

            return hitInfo.collider != null;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = ~0) =>
            Raycast(origin, direction, out _, maxDistance, layerMask);

        private static bool EntryDistance(Bounds box, Vector3 origin, Vector3 direction, out float distance)
        {
            float near = 0f, far = float.PositiveInfinity;
            float[] o = { origin.x, origin.y, origin.z }, d = { direction.x, direction.y, direction.z };
            float[] lo = { box.min.x, box.min.y, box.min.z }, hi = { box.max.x, box.max.y, box.max.z };
            for (int axis = 0; axis < 3; axis++)
            {
                if (Mathf.Abs(d[axis]) < 1e-6f)
                {
                    if (o[axis] < lo[axis] || o[axis] > hi[axis])
                    {
                        distance = 0f;
                        return false;
                    }

                    continue;
                }

                float t1 = (lo[axis] - o[axis]) / d[axis], t2 = (hi[axis] - o[axis]) / d[axis];
                near = Mathf.Max(near, Mathf.Min(t1, t2));
                far = Mathf.Min(far, Mathf.Max(t1, t2));
            }

            distance = near;
            return near <= far;
        }
    }
}

namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public bool hit { get; set; }
        public float distance { get; set; }
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        /// <summary>The walkable surface is the top face of every solid (non-trigger) box collider.</summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            // areaMask is ignored here, while Unity limits the result to the navmesh areas in the
            // mask.
            hit = default;
            float best = maxDistance;
            foreach (Collider collider in Physics.LiveColliders().Where(c => !c.isTrigger && c is BoxCollider && c.attachedRigidbody == null))
            {
                Bounds box = collider.bounds;
                var top = new Vector3(Mathf.Clamp(sourcePosition.x, box.min.x, box.max.x), box.max.y, Mathf.Clamp(sourcePosition.z, box.min.z, box.max.z));
                float distance = Vector3.Distance(sourcePosition, top);
                if (distance <= best)
                {
                    best = distance;
                    hit = new NavMeshHit { position = top, hit = true, distance = distance };
                }
            }

            return hit.hit;
        }
    }
}
