// Stand-in for UnityEngine's physics (Physics, Collider kinds, Rigidbody, joints) without meshes: shapes are bounds.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }
    [Flags] public enum RigidbodyConstraints { None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64, FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126 }

    public struct RaycastHit
    {
        internal Collider m_Collider;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => m_Collider;
        public Rigidbody rigidbody => m_Collider != null ? m_Collider.attachedRigidbody : null;
        public Transform transform => rigidbody != null ? rigidbody.transform : m_Collider != null ? m_Collider.transform : null;
    }

    public class PhysicsMaterial : Object
    {
        public PhysicsMaterial() { }
    }

    public class Collider : Component
    {
        bool m_enabled = true;
        public bool enabled { get => m_enabled; set => m_enabled = value; }
        public bool isTrigger { get; set; }
        public PhysicsMaterial sharedMaterial { get; set; }
        public PhysicsMaterial material { get => sharedMaterial ?? (sharedMaterial = new PhysicsMaterial()); set => sharedMaterial = value; }
        public Rigidbody attachedRigidbody => gameObject.GetComponentInParent<Rigidbody>(true);
        public virtual Bounds bounds => new Bounds(transform.position, transform.lossyScale);
        internal Bounds Box(Vector3 localCenter, Vector3 localSize)
        {
            var t = transform; var b = new Bounds(t.TransformPoint(localCenter), Vector3.zero);
            for (int i = 0; i < 8; i++)
                b.Encapsulate(t.TransformPoint(localCenter + Vector3.Scale(localSize * 0.5f, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
            return b;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public override Bounds bounds => Box(center, size);
    }
    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public override Bounds bounds { get { var s = transform.lossyScale; var r = radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z)); return new Bounds(transform.TransformPoint(center), Vector3.one * 2 * r); } }
    }
    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        public override Bounds bounds { get { var s = Vector3.one * radius * 2; s[direction] = Mathf.Max(height, radius * 2); return Box(center, s); } }
    }
    /// <summary>
    /// Its bounds ignore sharedMesh and are the box of the transform's position and lossy scale
    /// from the Collider base. Unity bounds the mesh itself.
    /// </summary>
    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Rigidbody : Component
    {
        Vector3 v, w;
        public Vector3 linearVelocity { get => v; set => v = value; }
        public Vector3 angularVelocity { get => w; set => w = value; }
        public float mass { get; set; } = 1f;
        public float linearDamping { get; set; }
        public float angularDamping { get; set; } = 0.05f;
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public RigidbodyConstraints constraints { get; set; }
        public float maxAngularVelocity { get; set; } = 7f;
        public Vector3 centerOfMass { get; set; }
        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);
        public Vector3 position { get => transform.position; set => transform.position = value; }
        bool sleeping;
        public void AddForce(Vector3 force, ForceMode mode) { if (isKinematic) return; sleeping = false; v += Delta(force, mode); }
        Vector3 Delta(Vector3 f, ForceMode mode)
        {
            var m = Math.Max(mass, 1e-7f);
            switch (mode) { case ForceMode.Force: return f / m * Time.fixedDeltaTime; case ForceMode.Acceleration: return f * Time.fixedDeltaTime; case ForceMode.Impulse: return f / m; default: return f; }
        }
        // One step of motion: velocities move the body, damped by drag. A body at rest stays where it was put (there are no
        // shapes to stand on but the level's floor); a moving one falls onto the collider it lands on and slides there, its
        // horizontal speed dying away by friction (0.6) until it comes to rest.
        internal void Step(float dt)
        {
            if (isKinematic || sleeping || !gameObject.activeInHierarchy) return;
            if (useGravity && v.sqrMagnitude > 0) v.y -= 9.81f * dt;
            if ((constraints & RigidbodyConstraints.FreezePositionX) != 0) v.x = 0;
            if ((constraints & RigidbodyConstraints.FreezePositionY) != 0) v.y = 0;
            if ((constraints & RigidbodyConstraints.FreezePositionZ) != 0) v.z = 0;
            // Any one of the three rotation bits zeroes the whole angular velocity, while Unity
            // freezes only the named axes. FreezeRotationY alone, for example, also stops a spin
            // about x here.
            if ((constraints & RigidbodyConstraints.FreezeRotation) != 0) w = Vector3.zero;
            w = Vector3.ClampMagnitude(w, maxAngularVelocity);
            var from = transform.position + Vector3.up * 0.01f;
            if (v.sqrMagnitude > 0) transform.position += v * dt;
            if (v.y < 0 && Physics.Raycast(from, Vector3.down, out var ground, from.y - transform.position.y, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
            { transform.position = new Vector3(transform.position.x, ground.point.y, transform.position.z); v.y = 0; v = Vector3.MoveTowards(v, Vector3.zero, 0.6f * 9.81f * dt); }
            if (w.sqrMagnitude > 0) transform.rotation = Quaternion.AngleAxis(w.magnitude * dt * Mathf.Rad2Deg, w) * transform.rotation;
            v *= 1f / (1f + linearDamping * dt); w *= 1f / (1f + angularDamping * dt);
        }
    }

    public class Joint : Component
    {
        public Rigidbody connectedBody { get; set; }
        public Vector3 anchor { get; set; }
        public Vector3 connectedAnchor { get; set; }
        public bool autoConfigureConnectedAnchor { get; set; } = true;
        public float breakForce { get; set; } = float.PositiveInfinity;
        public bool enableCollision { get; set; }
    }
    /// <summary>
    /// Joint settings are only stored, since Step never reads them. A connected body is not pulled,
    /// no spring or damper acts, and breakForce never breaks the joint, unlike Unity's joints.
    /// </summary>
    public class SpringJoint : Joint
    {
        public float spring { get; set; } = 10f;
        public float damper { get; set; } = 0.2f;
        public float minDistance { get; set; }
        public float maxDistance { get; set; }
        public float tolerance { get; set; } = 0.025f;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;
        public static bool queriesHitTriggers { get; set; } = true;

        internal static void Simulate(float step) { foreach (var o in Object.live.ToArray()) if (o is Rigidbody rb && !rb.destroyed) rb.Step(step); }

        static IEnumerable<Collider> Colliders(int mask, QueryTriggerInteraction q)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers;
            foreach (var o in Object.live.ToArray())
                if (o is Collider c && !c.destroyed && c.enabled && c.gameObject.activeInHierarchy && (mask & (1 << c.gameObject.layer)) != 0 && (triggers || !c.isTrigger)) yield return c;
        }
        // A cast of a point (or a box of half size 'grow') along dir: hits the collider's bounds grown by grow.
        internal static bool Cast(Collider c, Vector3 origin, Vector3 dir, float maxDistance, Vector3 grow, out RaycastHit hit)
        {
            hit = default; dir = dir.normalized; if (dir == Vector3.zero) return false;
            var b = c.bounds; b.extents += grow;
            // A collider whose grown bounds already hold the origin is not reported, also for
            // sphere and box casts. Unity's SphereCastAll and BoxCastAll return such colliders
            // with distance 0.
            if (b.Contains(origin) || !b.IntersectRay(new Ray(origin, dir), out var d) || d > maxDistance) return false;
            var p = origin + dir * d; Vector3 n = Vector3.zero, rel = p - b.center; float best = -1;
            for (int i = 0; i < 3; i++) { var e = b.extents[i] > 0 ? Mathf.Abs(rel[i]) / b.extents[i] : 0; if (e > best) { best = e; n = Vector3.zero; n[i] = Mathf.Sign(rel[i]); } }
            hit = new RaycastHit { m_Collider = c, distance = d, point = b.ClosestPoint(p) - Vector3.Scale(grow, n), normal = n };
            return true;
        }
        static RaycastHit[] All(Vector3 origin, Vector3 dir, float maxDistance, Vector3 grow, int mask, QueryTriggerInteraction q)
        {
            var l = new List<RaycastHit>();
            foreach (var c in Colliders(mask, q)) if (Cast(c, origin, dir, maxDistance, grow, out var h)) l.Add(h);
            // Hits come back sorted nearest first, so the NonAlloc forms keep the nearest ones
            // when results is short. Unity gives RaycastAll's hits in no set order.
            return l.OrderBy(h => h.distance).ToArray();
        }
        static int Fill<T>(T[] from, T[] into) { int n = Math.Min(from.Length, into?.Length ?? 0); Array.Copy(from, into ?? new T[0], n); return n; }
        static bool First(RaycastHit[] hits, out RaycastHit hit) { hit = hits.Length > 0 ? hits[0] : default; return hits.Length > 0; }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => First(All(origin, direction, maxDistance, Vector3.zero, layerMask, queryTriggerInteraction), out hitInfo);
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => All(origin, direction, maxDistance, Vector3.zero, layerMask, queryTriggerInteraction);
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Fill(RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction), results);
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Linecast(start, end, out _, layerMask, queryTriggerInteraction);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);

        /// <summary>
        /// The sphere is grown as a cube of half size radius. A sweep passing up to √3·r ≈ 1.73·r
        /// from a corner of a collider's bounds still hits, where Unity's sphere reaches only r.
        /// </summary>
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => All(origin, direction, maxDistance, Vector3.one * radius, layerMask, queryTriggerInteraction);
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Fill(SphereCastAll(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction), results);
        /// <summary>
        /// The oriented box is swapped for the axis-aligned box around it (Grown). A cube of half
        /// size 1 turned 45° about y sweeps as a box of half size about 1.41 in x and z, unlike
        /// Unity's oriented sweep.
        /// </summary>
        public static RaycastHit[] BoxCastAll(Vector3 center, Vector3 halfExtents, Vector3 direction, Quaternion orientation, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => All(center, direction, maxDistance, Grown(halfExtents, orientation), layerMask, queryTriggerInteraction);
        public static int BoxCastNonAlloc(Vector3 center, Vector3 halfExtents, Vector3 direction, RaycastHit[] results, Quaternion orientation, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Fill(BoxCastAll(center, halfExtents, direction, orientation, maxDistance, layerMask, queryTriggerInteraction), results);
        static Vector3 Grown(Vector3 half, Quaternion q)
        {
            var b = new Bounds(Vector3.zero, Vector3.zero);
            for (int i = 0; i < 8; i++) b.Encapsulate(q * Vector3.Scale(half, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
            return b.extents;
        }

        static float SegDist(Bounds b, Vector3 p0, Vector3 p1)
        {
            float best = float.MaxValue; int n = Math.Max(1, Mathf.CeilToInt((p1 - p0).magnitude / 0.05f));
            for (int i = 0; i <= n; i++) best = Math.Min(best, b.SqrDistance(Vector3.Lerp(p0, p1, i / (float)n)));
            return Mathf.Sqrt(best);
        }
        /// <summary>
        /// This test and OverlapCapsule measure distance to each collider's world bounds, not its
        /// shape. A sphere collider therefore counts as touched near its box corners, unlike in
        /// Unity.
        /// </summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Colliders(layerMask, queryTriggerInteraction).Where(c => c.bounds.SqrDistance(position) <= radius * radius).ToArray();
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Fill(OverlapSphere(position, radius, layerMask, queryTriggerInteraction), results);
        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Colliders(layerMask, queryTriggerInteraction).Where(c => SegDist(c.bounds, point0, point1) <= radius).ToArray();
        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Fill(OverlapCapsule(point0, point1, radius, layerMask, queryTriggerInteraction), results);
    }
}

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }

    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public int mask { get; set; }
        public bool hit { get; set; }
    }

    public sealed class NavMeshPath
    {
        internal Vector3[] m_corners = new Vector3[0];
        public Vector3[] corners => (Vector3[])m_corners.Clone();
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
        public void ClearCorners() { m_corners = new Vector3[0]; status = NavMeshPathStatus.PathInvalid; }
    }

    // The whole world is walkable: a sample finds the point itself, a path is the straight line, no edges block.
    public static class NavMesh
    {
        public const int AllAreas = -1;
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = sourcePosition, normal = Vector3.up, distance = 0, mask = 1, hit = true }; return true;
        }
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            path.m_corners = new[] { sourcePosition, targetPosition }; path.status = NavMeshPathStatus.PathComplete; return true;
        }
        public static bool FindClosestEdge(Vector3 sourcePosition, out NavMeshHit hit, int areaMask) { hit = new NavMeshHit { position = sourcePosition, distance = float.PositiveInfinity, normal = Vector3.up }; return false; }
        public static bool Raycast(Vector3 sourcePosition, Vector3 targetPosition, out NavMeshHit hit, int areaMask)
        {
            hit = new NavMeshHit { position = targetPosition, distance = (targetPosition - sourcePosition).magnitude, normal = Vector3.up }; return false;
        }
    }

    // An agent with a path walks its object along it (straight) at its speed each frame, after the scripts' Update, and
    // stops at its end; ResetPath stops it.
    public class NavMeshAgent : Behaviour
    {
        public float speed { get; set; } = 3.5f;
        public float acceleration { get; set; } = 8f;
        public int areaMask { get; set; } = NavMesh.AllAreas;
        public bool hasPath { get; private set; }
        public NavMeshPath path { get; set; } = new NavMeshPath();
        public bool SetDestination(Vector3 target) { hasPath = NavMesh.CalculatePath(transform.position, target, areaMask, path); return hasPath; }
        public void ResetPath() { hasPath = false; path.ClearCorners(); }
        internal static void Walk(float dt)
        {
            // Acceleration is ignored and the rotation is left as it is. The agent moves at full
            // speed from the first frame toward the path's last corner, while Unity's agent speeds
            // up and by default turns to face its way.
            foreach (var o in Object.live.ToArray())
                if (o is NavMeshAgent a && !a.destroyed && a.enabled && a.hasPath && a.gameObject.activeInHierarchy)
                    a.transform.position = Vector3.MoveTowards(a.transform.position, a.path.m_corners[a.path.m_corners.Length - 1], a.speed * dt);
        }
    }
}
