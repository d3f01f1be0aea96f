// Stand-in for the Unity engine (UnityEngine): layers, colliders as their world bounds, ray and sphere queries, a Rigidbody that falls and rests; a plain stand-in so the mod's code runs; not Unity's code.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
        Collide,
    }

    public enum CollisionDetectionMode
    {
        Discrete,
        ContinuousDynamic,
    }

    public enum RigidbodyInterpolation
    {
        None,
        Interpolate,
    }

    public partial struct LayerMask
    {
        // The layer table: Unity's built-in layers and the names the game uses.
        private static readonly string[] Names = BuildNames();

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
                "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "character",
                "character_net", "character_ghost", "hitbox", "character_noenv", "vehicle", "item",
            };
            for (int i = 0; i < game.Length; i++)
            {
                names[8 + i] = game[i];
            }
            return names;
        }

        public static int NameToLayer(string layerName) => Array.IndexOf(Names, layerName);

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string layerName in layerNames)
            {
                int layer = NameToLayer(layerName);
                if (layer >= 0)
                {
                    mask |= 1 << layer;
                }
            }
            return mask;
        }
    }

    public partial struct RaycastHit
    {
        internal Collider m_Collider;
        private Vector3 m_Point;
        private Vector3 m_Normal;
        private float m_Distance;

        public Collider collider => m_Collider;

        public Vector3 point { get => m_Point; set => m_Point = value; }

        public Vector3 normal { get => m_Normal; set => m_Normal = value; }

        public float distance { get => m_Distance; set => m_Distance = value; }
    }

    public partial class PhysicsMaterial : Object
    {
    }

    public partial class Collider : Component
    {
        private bool m_Enabled = true;
        private bool m_IsTrigger;
        private PhysicsMaterial m_Material;

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }

        public bool isTrigger { get => m_IsTrigger; set => m_IsTrigger = value; }

        public PhysicsMaterial sharedMaterial { get => m_Material; set => m_Material = value; }

        public Rigidbody attachedRigidbody => gameObject != null ? gameObject.GetComponentInParent<Rigidbody>(true) : null;

        // Answers as its world axis-aligned bounds.
        public Bounds bounds => WorldBounds(LocalBounds());

        internal virtual Bounds LocalBounds() => new Bounds(Vector3.zero, Vector3.zero);

        private Bounds WorldBounds(Bounds local)
        {
            Matrix4x4 m = transform.localToWorldMatrix;
            Vector3 lo = local.min;
            Vector3 hi = local.max;
            var world = new Bounds(m.MultiplyPoint3x4(lo), Vector3.zero);
            for (int i = 1; i < 8; i++)
            {
                world.Encapsulate(m.MultiplyPoint3x4(new Vector3((i & 1) == 0 ? lo.x : hi.x, (i & 2) == 0 ? lo.y : hi.y, (i & 4) == 0 ? lo.z : hi.z)));
            }
            return world;
        }

        /// <summary>
        /// Works on the world bounds box, so for a sphere, capsule, mesh or rotated box the point
        /// lies on that box, unlike Unity, which uses the collider's own shape.
        /// </summary>
        public Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);

        // Live for queries: enabled on an object active in the hierarchy.
        internal bool Queryable => m_Enabled && !m_Destroyed && gameObject != null && gameObject.activeInHierarchy;

        internal override void OnEngineAwake()
        {
            Physics.Colliders.Add(this);
        }

        internal override void OnEngineDestroy()
        {
            Physics.Colliders.Remove(this);
        }
    }

    public partial class BoxCollider : Collider
    {
        private Vector3 m_Center;
        private Vector3 m_Size = Vector3.one;

        public Vector3 center { get => m_Center; set => m_Center = value; }

        public Vector3 size { get => m_Size; set => m_Size = value; }

        internal override Bounds LocalBounds() => new Bounds(m_Center, m_Size);
    }

    public partial class SphereCollider : Collider
    {
        private Vector3 m_Center;
        private float m_Radius = 0.5f;

        public float radius { get => m_Radius; set => m_Radius = value; }

        internal override Bounds LocalBounds() => new Bounds(m_Center, Vector3.one * (2f * m_Radius));
    }

    public partial class CapsuleCollider : Collider
    {
        private Vector3 m_Center;
        private float m_Radius = 0.5f;
        private float m_Height = 2f;
        private int m_Direction = 1;

        public Vector3 center { get => m_Center; set => m_Center = value; }

        public float radius { get => m_Radius; set => m_Radius = value; }

        public float height { get => m_Height; set => m_Height = value; }

        internal override Bounds LocalBounds()
        {
            Vector3 size = Vector3.one * (2f * m_Radius);
            size[Mathf.Clamp(m_Direction, 0, 2)] = Mathf.Max(m_Height, 2f * m_Radius);
            return new Bounds(m_Center, size);
        }
    }

    public partial class MeshCollider : Collider
    {
        private Mesh m_Mesh;
        private bool m_Convex;

        public Mesh sharedMesh { get => m_Mesh; set => m_Mesh = value; }

        public bool convex { get => m_Convex; set => m_Convex = value; }

        internal override Bounds LocalBounds() => m_Mesh != null ? m_Mesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
    }

    // A plain body: in each fixed step an awake body falls under gravity and moves by its velocity
    // (its turning is not simulated) until it comes down on a collider below, then it sleeps.
    public partial class Rigidbody : Component
    {
        private float m_Mass = 1f;
        private float m_LinearDamping;
        private float m_AngularDamping = 0.05f;
        private bool m_UseGravity = true;
        private bool m_IsKinematic;
        private Vector3 m_LinearVelocity;
        private Vector3 m_AngularVelocity;
        private bool m_Sleeping;
        private float m_MaxAngularVelocity = 7f;
        private RigidbodyInterpolation m_Interpolation;
        private CollisionDetectionMode m_CollisionDetectionMode;

        public float mass { get => m_Mass; set => m_Mass = value; }
        public float linearDamping { get => m_LinearDamping; set => m_LinearDamping = value; }
        public float angularDamping { get => m_AngularDamping; set => m_AngularDamping = value; }
        public bool isKinematic { get => m_IsKinematic; set => m_IsKinematic = value; }
        public Vector3 linearVelocity { get => m_LinearVelocity; set { m_LinearVelocity = value; m_Sleeping = false; } }
        public Vector3 angularVelocity { get => m_AngularVelocity; set => m_AngularVelocity = value; }
        public float maxAngularVelocity { get => m_MaxAngularVelocity; set => m_MaxAngularVelocity = value; }
        /// <summary>
        /// Interpolation and collision detection mode are only stored and Step ignores both, unlike
        /// Unity, where they change how the body's transform is shown and how fast bodies are
        /// checked for hits.
        /// </summary>
        public RigidbodyInterpolation interpolation { get => m_Interpolation; set => m_Interpolation = value; }
        public CollisionDetectionMode collisionDetectionMode { get => m_CollisionDetectionMode; set => m_CollisionDetectionMode = value; }

        public bool IsSleeping() => m_Sleeping;

        internal override void OnEngineAwake() => Physics.Bodies.Add(this);

        internal override void OnEngineDestroy() => Physics.Bodies.Remove(this);

        // One fixed step: gravity and damping, then the move, stopped by the first collider in
        // the way; on one below (an upward face) the body comes to rest and sleeps, along a wall
        // it slides.
        internal void Step(float dt)
        {
            // Once asleep, a body stays put until linearVelocity is set, even if the collider
            // under it is moved or destroyed, unlike Unity, which wakes a body when its contacts
            // change.
            if (m_Sleeping || m_IsKinematic || (!m_UseGravity && m_LinearVelocity == Vector3.zero))
            {
                m_Sleeping = true;
                return;
            }
            if (m_UseGravity)
            {
                m_LinearVelocity += Physics.gravity * dt;
            }
            m_LinearVelocity *= 1f / (1f + m_LinearDamping * dt);
            Vector3 move = m_LinearVelocity * dt;
            if (!Physics.SweepBody(this, move, out float distance, out Vector3 normal))
            {
                transform.position += move;
                return;
            }
            transform.position += move.normalized * distance;
            if (normal.y > 0.5f)
            {
                // Landing stops the body dead, with no bounce or friction from sharedMaterial,
                // unlike Unity's contact solving.
                m_LinearVelocity = Vector3.zero;
                m_AngularVelocity = Vector3.zero;
                m_Sleeping = true;
                return;
            }
            m_LinearVelocity = Vector3.ProjectOnPlane(m_LinearVelocity, normal);
        }
    }

    public static partial class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = ~0;

        internal static readonly List<Collider> Colliders = new List<Collider>();
        internal static readonly List<Rigidbody> Bodies = new List<Rigidbody>();
        private static readonly HashSet<(int, int)> Ignored = new HashSet<(int, int)>();

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers { get; set; } = true;

        internal static void Reset()
        {
            Colliders.Clear();
            Bodies.Clear();
            Ignored.Clear();
            gravity = new Vector3(0f, -9.81f, 0f);
            queriesHitTriggers = true;
        }

        // ------------------------------------------------------------- simulation

        // Not Unity's API: the physics step of a fixed step, for every body on an active object.
        internal static void Simulate(float dt)
        {
            foreach (Rigidbody body in Bodies.ToArray())
            {
                if (!body.m_Destroyed && body.gameObject.activeInHierarchy)
                {
                    body.Step(dt);
                }
            }
        }

        // The body's own colliders, as one box, swept along the move against every other solid
        // collider's bounds (each grown by the box's half size): the nearest face met and how far.
        // A collider the box already overlaps stops it only when the box sinks into its top.
        internal static bool SweepBody(Rigidbody body, Vector3 move, out float distance, out Vector3 normal)
        {
            distance = move.magnitude;
            normal = Vector3.zero;
            if (distance < 1E-6f)
            {
                return false;
            }
            var own = new List<Collider>();
            var box = new Bounds(body.transform.position, Vector3.zero);
            foreach (Collider c in body.GetComponentsInChildren<Collider>())
            {
                if (c.Queryable && !c.isTrigger)
                {
                    if (own.Count == 0)
                    {
                        box = c.bounds;
                    }
                    box.Encapsulate(c.bounds);
                    own.Add(c);
                }
            }
            Vector3 dir = move / distance;
            bool found = false;
            foreach (Collider c in Colliders.ToArray())
            {
                if (!c.Queryable || c.isTrigger || own.Contains(c) || own.Exists(o => GetIgnoreCollision(o, c)))
                {
                    continue;
                }
                Bounds other = c.bounds;
                if (!RayBox(box.center, dir, other.min - box.extents, other.max + box.extents, out float enter, out float exit, out Vector3 face)
                    || exit < 0f)
                {
                    continue;
                }
                if (enter < 0f)
                {
                    if (dir.y >= 0f || box.center.y < other.max.y)
                    {
                        continue;
                    }
                    enter = 0f;
                    face = Vector3.up;
                }
                if (enter <= distance)
                {
                    distance = enter;
                    normal = face;
                    found = true;
                }
            }
            return found;
        }

        // ----------------------------------------------------------- collision pairs

        private static (int, int) Pair(Collider a, Collider b)
        {
            int x = a.GetInstanceID();
            int y = b.GetInstanceID();
            return x < y ? (x, y) : (y, x);
        }

        public static void IgnoreCollision(Collider collider1, Collider collider2) => IgnoreCollision(collider1, collider2, true);

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore)
        {
            if (collider1 == null || collider2 == null)
            {
                return;
            }
            if (ignore)
            {
                // The pair stays ignored until it is removed or Reset runs, even across
                // deactivation, unlike Unity, which forgets an ignored pair when either collider
                // is deactivated.
                Ignored.Add(Pair(collider1, collider2));
            }
            else
            {
                Ignored.Remove(Pair(collider1, collider2));
            }
        }

        public static bool GetIgnoreCollision(Collider collider1, Collider collider2) =>
            collider1 != null && collider2 != null && Ignored.Contains(Pair(collider1, collider2));

        // ------------------------------------------------------------------- rays

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            First(Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction, false), results);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Linecast(start, end, out _, layerMask, queryTriggerInteraction);

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 delta = end - start;
            return Raycast(start, delta, out hitInfo, delta.magnitude, layerMask, queryTriggerInteraction);
        }

        // ---------------------------------------------------------------- spheres

        // Unity's SphereCast does not report colliders the sphere already overlaps at its start.
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo,
            float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            First(Cast(origin, direction, radius, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);

        // The NonAlloc form also reports what the sphere overlaps at its start: distance 0, point zero.
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results,
            float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(Cast(origin, direction, radius, maxDistance, layerMask, queryTriggerInteraction, true), results);

        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Overlap(position, radius, layerMask, queryTriggerInteraction).Count > 0;

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Overlap(position, radius, layerMask, queryTriggerInteraction).ToArray();

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<Collider> found = Overlap(position, radius, layerMask, queryTriggerInteraction);
            int count = Math.Min(found.Count, results.Length);
            for (int i = 0; i < count; i++)
            {
                results[i] = found[i];
            }
            return count;
        }

        // ---------------------------------------------------------------- the work

        private static bool Accepts(Collider c, int layerMask, QueryTriggerInteraction query)
        {
            if (!c.Queryable || (layerMask & (1 << c.gameObject.layer)) == 0)
            {
                return false;
            }
            if (c.isTrigger)
            {
                return query == QueryTriggerInteraction.Collide || (query == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            }
            return true;
        }

        private static List<Collider> Overlap(Vector3 position, float radius, int layerMask, QueryTriggerInteraction query)
        {
            var found = new List<(Collider c, float d)>();
            foreach (Collider c in Colliders.ToArray())
            {
                if (!Accepts(c, layerMask, query))
                {
                    continue;
                }
                // The distance is to the collider's world bounds box, so a sphere near a shape's
                // empty corners counts as overlapping, unlike Unity, which tests the shape itself.
                float sqr = c.bounds.SqrDistance(position);
                if (sqr <= radius * radius)
                {
                    found.Add((c, sqr));
                }
            }
            found.Sort((a, b) => a.d.CompareTo(b.d));
            return found.ConvertAll(f => f.c);
        }

        private static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float radius, float maxDistance, int layerMask,
            QueryTriggerInteraction query, bool initialOverlaps)
        {
            var hits = new List<RaycastHit>();
            Vector3 dir = direction.normalized;
            if (dir.sqrMagnitude < 0.5f)
            {
                return hits;
            }
            foreach (Collider c in Colliders.ToArray())
            {
                if (Accepts(c, layerMask, query) && CastOne(c, origin, dir, radius, maxDistance, initialOverlaps, out RaycastHit hit))
                {
                    hits.Add(hit);
                }
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        // A ray (radius 0) or a sphere against the collider's world bounds grown by the radius.
        internal static bool CastOne(Collider c, Vector3 origin, Vector3 dir, float radius, float maxDistance, bool initialOverlaps,
            out RaycastHit hit)
        {
            hit = default;
            // Rays and sphere casts test the world bounds box, not the shape, so they can hit the
            // empty corners around a sphere, capsule, mesh or rotated box, unlike Unity.
            Bounds box = c.bounds;
            bool startsInside = radius > 0f ? box.SqrDistance(origin) <= radius * radius : box.Contains(origin);
            if (startsInside)
            {
                if (!initialOverlaps || radius <= 0f)
                {
                    return false;
                }
                hit.m_Collider = c;
                hit.point = Vector3.zero;
                hit.normal = -dir;
                hit.distance = 0f;
                return true;
            }
            Vector3 grow = Vector3.one * radius;
            if (!RayBox(origin, dir, box.min - grow, box.max + grow, out float enter, out float exit, out Vector3 normal)
                || enter < 0f || enter > maxDistance)
            {
                return false;
            }
            Vector3 center = origin + dir * enter;
            hit.m_Collider = c;
            hit.distance = enter;
            hit.normal = normal;
            hit.point = radius > 0f ? box.ClosestPoint(center) : center;
            return true;
        }

        // Slab test: where the line enters and leaves the box, and the face it enters by.
        internal static bool RayBox(Vector3 origin, Vector3 dir, Vector3 min, Vector3 max, out float enter, out float exit, out Vector3 normal)
        {
            enter = float.NegativeInfinity;
            exit = float.PositiveInfinity;
            normal = Vector3.zero;
            for (int axis = 0; axis < 3; axis++)
            {
                float o = origin[axis];
                float d = dir[axis];
                if (Math.Abs(d) < 1E-12f)
                {
                    if (o < min[axis] || o > max[axis])
                    {
                        return false;
                    }
                    continue;
                }
                float t1 = (min[axis] - o) / d;
                float t2 = (max[axis] - o) / d;
                float sign = -1f;
                if (t1 > t2)
                {
                    (t1, t2) = (t2, t1);
                    sign = 1f;
                }
                if (t1 > enter)
                {
                    enter = t1;
                    normal = Vector3.zero;
                    normal[axis] = sign;
                }
                exit = Math.Min(exit, t2);
                if (enter > exit)
                {
                    return false;
                }
            }
            return true;
        }

        private static bool First(List<RaycastHit> hits, out RaycastHit hitInfo)
        {
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        private static int Fill(List<RaycastHit> hits, RaycastHit[] results)
        {
            int count = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < count; i++)
            {
                results[i] = hits[i];
            }
            return count;
        }
    }
}
