// Stand-in for Unity's physics (UnityEngine.Rigidbody, Collider, Physics, RaycastHit, LayerMask):
// written from how the mod calls it. Bodies move by their velocity each fixed step, with no
// collision response; casts and overlaps test every collider as a world-space box.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }

    /// <summary>
    /// Unity's third member, Collide, is not defined here.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal, Ignore }

    public class Rigidbody : Component
    {
        internal static readonly List<Rigidbody> s_all = new List<Rigidbody>();

        [SerializeField] private bool m_isKinematic;
        [SerializeField] private bool m_useGravity = true;
        [SerializeField] private float m_mass = 1f;
        private Vector3 m_velocity;

        public Rigidbody() { s_all.Add(this); }

        public Vector3 linearVelocity { get { return m_velocity; } set { m_velocity = value; } }
        public bool isKinematic { get { return m_isKinematic; } set { m_isKinematic = value; } }
        public bool useGravity { get { return m_useGravity; } set { m_useGravity = value; } }

        public Vector3 position { get { return transform.position; } set { transform.position = value; } }

        /// <summary>
        /// Both methods set the transform at once, whereas Unity applies MovePosition and
        /// MoveRotation during the next physics step.
        /// </summary>
        public void MovePosition(Vector3 p) { transform.position = p; }
        public void MoveRotation(Quaternion r) { transform.rotation = r; }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            switch (mode)
            {
                // The velocity changes as soon as this is called. Unity gathers forces and applies
                // them in the next physics step, and AddForce has no effect on kinematic bodies
                // there.
                case ForceMode.Force: m_velocity += force / m_mass * Time.fixedDeltaTime; break;
                case ForceMode.Acceleration: m_velocity += force * Time.fixedDeltaTime; break;
                case ForceMode.Impulse: m_velocity += force / m_mass; break;
                case ForceMode.VelocityChange: m_velocity += force; break;
            }
        }

        internal void Step(float step)
        {
            if (m_isKinematic || !gameObject.activeInHierarchy) return;
            if (m_useGravity) m_velocity += Physics.gravity * step;
            transform.position += m_velocity * step;
        }
    }

    public class Collider : Component
    {
        internal static readonly List<Collider> s_all = new List<Collider>();

        [SerializeField] private bool m_enabled = true;
        [SerializeField] private bool m_isTrigger;

        public Collider() { s_all.Add(this); }

        public bool enabled { get { return m_enabled; } set { m_enabled = value; } }
        public bool isTrigger { get { return m_isTrigger; } set { m_isTrigger = value; } }

        // The collider's own box in local space.
        internal virtual Bounds LocalBox() { return new Bounds(Vector3.zero, Vector3.one); }

        /// <summary>
        /// The box is computed even for a disabled collider or an inactive object, whereas Unity
        /// returns an empty box in those cases.
        /// </summary>
        public Bounds bounds
        {
            get
            {
                Bounds local = LocalBox();
                Matrix4x4 m = transform.localToWorldMatrix;
                Vector3 min = local.min, max = local.max;
                var b = new Bounds(m.MultiplyPoint3x4(min), Vector3.zero);
                for (int i = 1; i < 8; i++)
                {
                    var corner = new Vector3((i & 1) != 0 ? max.x : min.x, (i & 2) != 0 ? max.y : min.y, (i & 4) != 0 ? max.z : min.z);
                    b.Encapsulate(m.MultiplyPoint3x4(corner));
                }
                return b;
            }
        }
    }

    public class BoxCollider : Collider
    {
        [SerializeField] private Vector3 m_center;
        [SerializeField] private Vector3 m_size = Vector3.one;

        public Vector3 center { get { return m_center; } set { m_center = value; } }
        public Vector3 size { get { return m_size; } set { m_size = value; } }

        internal override Bounds LocalBox() { return new Bounds(m_center, m_size); }
    }

    public class SphereCollider : Collider
    {
        [SerializeField] private Vector3 m_center;
        [SerializeField] private float m_radius = 0.5f;

        public Vector3 center { get { return m_center; } set { m_center = value; } }

        internal override Bounds LocalBox() { return new Bounds(m_center, Vector3.one * (2f * m_radius)); }
    }

    public class CapsuleCollider : Collider
    {
        [SerializeField] private Vector3 m_center;
        [SerializeField] private float m_radius = 0.5f;
        [SerializeField] private float m_height = 2f;
        [SerializeField] private int m_direction = 1;

        public Vector3 center { get { return m_center; } set { m_center = value; } }

        internal override Bounds LocalBox()
        {
            Vector3 size = Vector3.one * (2f * m_radius);
            size[m_direction] = Mathf.Max(m_height, 2f * m_radius);
            return new Bounds(m_center, size);
        }
    }

    public struct RaycastHit
    {
        internal Collider m_collider;

        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => m_collider;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);
        public const int AllLayers = ~0;

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        // One fixed step; the frame loop calls it after each FixedUpdate.
        public static void Simulate(float step)
        {
            Rigidbody.s_all.RemoveAll(b => b.m_destroyed);
            foreach (Rigidbody b in Rigidbody.s_all.ToArray()) if (!b.m_destroyed) b.Step(step);
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Fill(Cast(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction), results);
        }

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Nearest(Cast(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);
        }

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Fill(Cast(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction), results);
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var found = new List<Collider>();
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
            {
                Bounds b = c.bounds;
                Vector3 nearest = Vector3.Min(Vector3.Max(position, b.min), b.max);
                if ((nearest - position).sqrMagnitude <= radius * radius) found.Add(c);
            }
            return found.ToArray();
        }

        private static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction q)
        {
            Collider.s_all.RemoveAll(c => c.m_destroyed);
            foreach (Collider c in Collider.s_all.ToArray())
            {
                if (c.m_destroyed || !c.enabled || c.gameObject == null || !c.gameObject.activeInHierarchy) continue;
                if ((layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.isTrigger && q == QueryTriggerInteraction.Ignore) continue;
                yield return c;
            }
        }

        // Every collider along the ray, each a box grown by the cast's radius.
        private static List<RaycastHit> Cast(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            if (direction.sqrMagnitude < 1e-12f) return hits;
            Vector3 dir = direction.normalized;
            foreach (Collider c in Candidates(layerMask, q))
            {
                Bounds box = c.bounds, grown = box;
                grown.Expand(2f * radius);
                if (!RayBox(origin, dir, grown, out float dist, out Vector3 normal) || dist > maxDistance) continue;
                // The point is where the cast first touches the box itself.
                Vector3 point = dist == 0f ? origin : Vector3.Min(Vector3.Max(origin + dir * dist, box.min), box.max);
                hits.Add(new RaycastHit { m_collider = c, distance = dist, normal = normal, point = point });
            }
            return hits;
        }

        // The slab test: where the ray enters the box, 0 when it starts inside.
        private static bool RayBox(Vector3 origin, Vector3 dir, Bounds b, out float dist, out Vector3 normal)
        {
            dist = 0f;
            normal = -dir;
            // A ray that starts inside the box counts as a hit at distance 0 in this stub, whereas
            // Unity's Raycast and SphereCast skip any collider they start inside.
            if (b.Contains(origin)) return true;
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            int axis = -1;
            Vector3 min = b.min, max = b.max;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(dir[i]) < 1e-12f)
                {
                    if (origin[i] < min[i] || origin[i] > max[i]) return false;
                    continue;
                }
                float t0 = (min[i] - origin[i]) / dir[i], t1 = (max[i] - origin[i]) / dir[i];
                if (t0 > t1) (t0, t1) = (t1, t0);
                if (t0 > enter) { enter = t0; axis = i; }
                if (t1 < exit) exit = t1;
            }
            if (axis < 0 || enter > exit || enter < 0f) return false;
            dist = enter;
            normal = Vector3.zero;
            normal[axis] = dir[axis] > 0f ? -1f : 1f;
            return true;
        }

        private static bool Nearest(List<RaycastHit> hits, out RaycastHit hitInfo)
        {
            hitInfo = default;
            if (hits.Count == 0) return false;
            hitInfo = hits[0];
            foreach (RaycastHit h in hits) if (h.distance < hitInfo.distance) hitInfo = h;
            return true;
        }

        private static int Fill(List<RaycastHit> hits, RaycastHit[] results)
        {
            int n = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = hits[i];
            return n;
        }
    }

    /// <summary>
    /// Unlike Unity's LayerMask, this struct holds no value and has no conversion to or from int,
    /// so only its static name lookups can be used.
    /// </summary>
    public struct LayerMask
    {
        private static readonly string[] s_names = BuildNames();

        /// <summary>
        /// The layer names are fixed in code here, whereas Unity reads them from the project's tag
        /// and layer settings. Unnamed slots stay null, so NameToLayer gives -1 for them, as Unity
        /// does for unknown names.
        /// </summary>
        private static string[] BuildNames()
        {
            var names = new string[32];
            names[0] = "Default";
            names[1] = "TransparentFX";
            names[2] = "Ignore Raycast";
            names[4] = "Water";
            names[5] = "UI";
            string[] game =
            {
                "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "character", "character_net",
                "character_ghost", "hitbox", "character_noenv", "vehicle", "item", "effect", "Hidden", "blocker",
                "smoke", "WaterVolume", "viewblock", "pathblock"
            };
            Array.Copy(game, 0, names, 8, game.Length);
            return names;
        }

        public static int NameToLayer(string layerName) { return layerName == null ? -1 : Array.IndexOf(s_names, layerName); }

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }
}
