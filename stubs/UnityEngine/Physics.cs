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
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
    public enum PhysicsMaterialCombine { Average, Minimum = 2, Multiply = 1, Maximum = 3 }

    public struct RaycastHit
    {
        internal Collider m_Collider;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => m_Collider;
        public Rigidbody rigidbody => m_Collider != null ? m_Collider.attachedRigidbody : null;
        public Transform transform => rigidbody != null ? rigidbody.transform : m_Collider != null ? m_Collider.transform : null;
        public int colliderInstanceID => m_Collider != null ? m_Collider.GetInstanceID() : 0;
    }

    public class PhysicsMaterial : Object
    {
        public float dynamicFriction { get; set; } = 0.6f;
        public float staticFriction { get; set; } = 0.6f;
        public float bounciness { get; set; }
        public PhysicsMaterialCombine frictionCombine { get; set; }
        public PhysicsMaterialCombine bounceCombine { get; set; }
        public PhysicsMaterial() { }
        public PhysicsMaterial(string name) { this.name = name; }
    }

    public class Collider : Component
    {
        bool m_enabled = true;
        public bool enabled { get => m_enabled; set => m_enabled = value; }
        public bool isTrigger { get; set; }
        public float contactOffset { get; set; } = 0.01f;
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
        public Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);
        public Vector3 ClosestPointOnBounds(Vector3 position) => bounds.ClosestPoint(position);
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance) => Physics.Cast(this, ray.origin, ray.direction, maxDistance, Vector3.zero, out hitInfo);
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
    public class MeshCollider : Collider
    {
        public bool convex { get; set; }
        public Mesh sharedMesh { get; set; }
    }
    public class CharacterController : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public Vector3 velocity { get; private set; }
        public bool isGrounded => true;
        public override Bounds bounds { get { var s = Vector3.one * radius * 2; s.y = Mathf.Max(height, radius * 2); return Box(center, s); } }
        public void Move(Vector3 motion) { transform.position += motion; velocity = Time.deltaTime > 0 ? motion / Time.deltaTime : Vector3.zero; }
        public void SimpleMove(Vector3 speed) => Move(speed * Time.deltaTime);
    }

    public class Rigidbody : Component
    {
        Vector3 v, w;
        public Vector3 linearVelocity { get => v; set => v = value; }
        public Vector3 velocity { get => v; set => v = value; }
        public Vector3 angularVelocity { get => w; set => w = value; }
        public float mass { get; set; } = 1f;
        public float linearDamping { get; set; }
        public float drag { get => linearDamping; set => linearDamping = value; }
        public float angularDamping { get; set; } = 0.05f;
        public float angularDrag { get => angularDamping; set => angularDamping = value; }
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public bool detectCollisions { get; set; } = true;
        public bool freezeRotation { get => (constraints & RigidbodyConstraints.FreezeRotation) == RigidbodyConstraints.FreezeRotation; set => constraints = value ? constraints | RigidbodyConstraints.FreezeRotation : constraints & ~RigidbodyConstraints.FreezeRotation; }
        public RigidbodyConstraints constraints { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public float maxAngularVelocity { get; set; } = 7f;
        public float maxLinearVelocity { get; set; } = 1e16f;
        public Vector3 centerOfMass { get; set; }
        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        bool sleeping;
        public bool IsSleeping() => sleeping;
        public void Sleep() { sleeping = true; v = w = Vector3.zero; }
        public void WakeUp() => sleeping = false;
        public void MovePosition(Vector3 position) => transform.position = position;
        public void MoveRotation(Quaternion rot) => transform.rotation = rot;
        public void AddForce(Vector3 force) => AddForce(force, ForceMode.Force);
        public void AddForce(float x, float y, float z) => AddForce(new Vector3(x, y, z));
        public void AddForce(Vector3 force, ForceMode mode) { if (isKinematic) return; sleeping = false; v += Delta(force, mode); }
        public void AddRelativeForce(Vector3 force, ForceMode mode = ForceMode.Force) => AddForce(transform.TransformDirection(force), mode);
        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force) { if (isKinematic) return; sleeping = false; w += Delta(torque, mode); }
        public void AddRelativeTorque(Vector3 torque, ForceMode mode = ForceMode.Force) => AddTorque(transform.TransformDirection(torque), mode);
        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force) { AddForce(force, mode); AddTorque(Vector3.Cross(position - worldCenterOfMass, force), mode); }
        public void AddExplosionForce(float explosionForce, Vector3 explosionPosition, float explosionRadius, float upwardsModifier = 0f, ForceMode mode = ForceMode.Force)
        {
            var d = worldCenterOfMass - explosionPosition; var dist = d.magnitude;
            if (explosionRadius > 0 && dist > explosionRadius) return;
            var dir = (dist > 0 ? d / dist : Vector3.up) + Vector3.up * upwardsModifier;
            AddForce(dir.normalized * explosionForce * (explosionRadius > 0 ? 1 - dist / explosionRadius : 1), mode);
        }
        public Vector3 GetPointVelocity(Vector3 worldPoint) => v + Vector3.Cross(w, worldPoint - worldCenterOfMass);
        Vector3 Delta(Vector3 f, ForceMode mode)
        {
            var m = Math.Max(mass, 1e-7f);
            switch (mode) { case ForceMode.Force: return f / m * Time.fixedDeltaTime; case ForceMode.Acceleration: return f * Time.fixedDeltaTime; case ForceMode.Impulse: return f / m; default: return f; }
        }
        // One step of motion: velocities move the body (no ground to fall on, so no gravity), damped by drag.
        internal void Step(float dt)
        {
            if (isKinematic || sleeping || !gameObject.activeInHierarchy) return;
            if ((constraints & RigidbodyConstraints.FreezePositionX) != 0) v.x = 0;
            if ((constraints & RigidbodyConstraints.FreezePositionY) != 0) v.y = 0;
            if ((constraints & RigidbodyConstraints.FreezePositionZ) != 0) v.z = 0;
            if ((constraints & RigidbodyConstraints.FreezeRotation) != 0) w = Vector3.zero;
            w = Vector3.ClampMagnitude(w, maxAngularVelocity);
            if (v.sqrMagnitude > 0) transform.position += v * dt;
            if (w.sqrMagnitude > 0) transform.rotation = Quaternion.AngleAxis(w.magnitude * dt * Mathf.Rad2Deg, w) * transform.rotation;
            v *= 1f / (1f + linearDamping * dt); w *= 1f / (1f + angularDamping * dt);
        }
    }

    public class Joint : Component
    {
        public Rigidbody connectedBody { get; set; }
        public Vector3 anchor { get; set; }
        public Vector3 connectedAnchor { get; set; }
        public Vector3 axis { get; set; } = Vector3.right;
        public bool autoConfigureConnectedAnchor { get; set; } = true;
        public float breakForce { get; set; } = float.PositiveInfinity;
        public float breakTorque { get; set; } = float.PositiveInfinity;
        public bool enableCollision { get; set; }
        public bool enablePreprocessing { get; set; } = true;
        public float massScale { get; set; } = 1f;
        public float connectedMassScale { get; set; } = 1f;
        public Vector3 currentForce => Vector3.zero;
    }
    public class SpringJoint : Joint
    {
        public float spring { get; set; } = 10f;
        public float damper { get; set; } = 0.2f;
        public float minDistance { get; set; }
        public float maxDistance { get; set; }
        public float tolerance { get; set; } = 0.025f;
    }
    public class FixedJoint : Joint { }
    public class HingeJoint : Joint { public bool useSpring { get; set; } public bool useLimits { get; set; } public bool useMotor { get; set; } public float angle => 0f; }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 4;
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;
        public static Vector3 gravity { get; set; } = new Vector3(0, -9.81f, 0);
        public static bool queriesHitTriggers { get; set; } = true;
        public static bool queriesHitBackfaces { get; set; }
        public static bool autoSyncTransforms { get; set; }
        public static void SyncTransforms() { }
        static readonly HashSet<(Collider, Collider)> ignored = new HashSet<(Collider, Collider)>();
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true) { if (ignore) ignored.Add((collider1, collider2)); else ignored.Remove((collider1, collider2)); }
        public static bool GetIgnoreCollision(Collider collider1, Collider collider2) => ignored.Contains((collider1, collider2)) || ignored.Contains((collider2, collider1));
        static readonly HashSet<int> ignoredLayers = new HashSet<int>();
        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true) { var k = Math.Min(layer1, layer2) * 32 + Math.Max(layer1, layer2); if (ignore) ignoredLayers.Add(k); else ignoredLayers.Remove(k); }
        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => ignoredLayers.Contains(Math.Min(layer1, layer2) * 32 + Math.Max(layer1, layer2));

        public static void Simulate(float step) { foreach (var o in Object.live.ToArray()) if (o is Rigidbody rb && !rb.destroyed) rb.Step(step); }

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
            return l.OrderBy(h => h.distance).ToArray();
        }
        static int Fill<T>(T[] from, T[] into) { int n = Math.Min(from.Length, into?.Length ?? 0); Array.Copy(from, into ?? new T[0], n); return n; }
        static bool First(RaycastHit[] hits, out RaycastHit hit) { hit = hits.Length > 0 ? hits[0] : default; return hits.Length > 0; }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => First(All(origin, direction, maxDistance, Vector3.zero, layerMask, queryTriggerInteraction), out hitInfo);
        public static bool Raycast(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Raycast(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => All(origin, direction, maxDistance, Vector3.zero, layerMask, queryTriggerInteraction);
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Fill(RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction), results);
        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => RaycastNonAlloc(ray.origin, ray.direction, results, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Linecast(start, end, out _, layerMask, queryTriggerInteraction);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => First(All(origin, direction, maxDistance, Vector3.one * radius, layerMask, queryTriggerInteraction), out hitInfo);
        public static bool SphereCast(Ray ray, float radius, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => SphereCast(ray.origin, radius, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => All(origin, direction, maxDistance, Vector3.one * radius, layerMask, queryTriggerInteraction);
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Fill(SphereCastAll(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction), results);
        public static bool BoxCast(Vector3 center, Vector3 halfExtents, Vector3 direction, out RaycastHit hitInfo, Quaternion orientation, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => First(BoxCastAll(center, halfExtents, direction, orientation, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);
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
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Colliders(layerMask, queryTriggerInteraction).Where(c => c.bounds.SqrDistance(position) <= radius * radius).ToArray();
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Fill(OverlapSphere(position, radius, layerMask, queryTriggerInteraction), results);
        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => OverlapSphere(position, radius, layerMask, queryTriggerInteraction).Length > 0;
        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Colliders(layerMask, queryTriggerInteraction).Where(c => SegDist(c.bounds, point0, point1) <= radius).ToArray();
        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Fill(OverlapCapsule(point0, point1, radius, layerMask, queryTriggerInteraction), results);
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => OverlapCapsule(start, end, radius, layerMask, queryTriggerInteraction).Length > 0;
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var b = new Bounds(center, Grown(halfExtents, orientation.w == 0 && orientation.x == 0 && orientation.y == 0 && orientation.z == 0 ? Quaternion.identity : orientation) * 2);
            return Colliders(layerMask, queryTriggerInteraction).Where(c => c.bounds.Intersects(b)).ToArray();
        }
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation = default, int mask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Fill(OverlapBox(center, halfExtents, orientation, mask, queryTriggerInteraction), results);
        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layermask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => OverlapBox(center, halfExtents, orientation, layermask, queryTriggerInteraction).Length > 0;
    }
}

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }
    public enum ObstacleAvoidanceType { NoObstacleAvoidance, LowQualityObstacleAvoidance, MedQualityObstacleAvoidance, GoodQualityObstacleAvoidance, HighQualityObstacleAvoidance }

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
        public int GetCornersNonAlloc(Vector3[] results) { int n = Math.Min(results.Length, m_corners.Length); Array.Copy(m_corners, results, n); return n; }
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
        public static int GetAreaFromName(string areaName) => areaName == "Walkable" ? 0 : areaName == "Not Walkable" ? 1 : areaName == "Jump" ? 2 : -1;
    }

    public class NavMeshAgent : Behaviour
    {
        public Vector3 destination { get => dest; set => SetDestination(value); }
        Vector3 dest;
        public float speed { get; set; } = 3.5f;
        public float angularSpeed { get; set; } = 120f;
        public float acceleration { get; set; } = 8f;
        public float stoppingDistance { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public float baseOffset { get; set; }
        public bool autoBraking { get; set; } = true;
        public bool autoRepath { get; set; } = true;
        public bool updatePosition { get; set; } = true;
        public bool updateRotation { get; set; } = true;
        public bool isStopped { get; set; }
        public int areaMask { get; set; } = NavMesh.AllAreas;
        public int agentTypeID { get; set; }
        public ObstacleAvoidanceType obstacleAvoidanceType { get; set; }
        public Vector3 velocity { get; set; }
        public Vector3 desiredVelocity => hasPath && !isStopped ? (dest - transform.position).normalized * speed : Vector3.zero;
        public Vector3 nextPosition { get => transform.position; set => transform.position = value; }
        public bool hasPath { get; private set; }
        public bool pathPending => false;
        public bool isOnNavMesh => true;
        public bool isOnOffMeshLink => false;
        public NavMeshPath path { get; set; } = new NavMeshPath();
        public NavMeshPathStatus pathStatus => path.status;
        public float remainingDistance => hasPath ? (dest - transform.position).magnitude : 0f;
        public Vector3 steeringTarget => dest;
        public bool SetDestination(Vector3 target) { dest = target; hasPath = NavMesh.CalculatePath(transform.position, target, areaMask, path); return hasPath; }
        public bool SetPath(NavMeshPath p) { path = p; hasPath = p.m_corners.Length > 0; if (hasPath) dest = p.m_corners[p.m_corners.Length - 1]; return hasPath; }
        public void ResetPath() { hasPath = false; path.ClearCorners(); }
        public bool Warp(Vector3 newPosition) { transform.position = newPosition; ResetPath(); return true; }
        public void Move(Vector3 offset) => transform.position += offset;
        public bool CalculatePath(Vector3 targetPosition, NavMeshPath p) => NavMesh.CalculatePath(transform.position, targetPosition, areaMask, p);
        public bool SamplePathPosition(int areaMask, float maxDistance, out NavMeshHit hit) => NavMesh.SamplePosition(transform.position, out hit, maxDistance, areaMask);
        public bool FindClosestEdge(out NavMeshHit hit) => NavMesh.FindClosestEdge(transform.position, out hit, areaMask);
    }
}
