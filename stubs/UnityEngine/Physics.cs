// Stand-in for the Unity engine (UnityEngine): colliders, Rigidbody integration and physics queries against the scene's colliders.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public struct RaycastHit
    {
        internal Collider hitCollider;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => hitCollider;
        /// <summary>
        /// Unity gives the transform of the hit collider's attached Rigidbody when there is one;
        /// this stub always gives the collider's own transform, so a hit on a child collider names
        /// the child, not the body.
        /// </summary>
        public Transform transform => hitCollider != null ? hitCollider.transform : null;
    }

    // Shapes are measured in world space: boxes stay axis-aligned, scale comes from the transform.
    public abstract class Collider : Behaviour
    {
        public bool isTrigger { get; set; }
        public abstract Bounds bounds { get; }
        internal abstract float Distance(Vector3 p);   // signed distance to the surface
        public abstract Vector3 ClosestPoint(Vector3 position);
        internal static float MaxAbs(Vector3 v) => Math.Max(Math.Abs(v.x), Math.Max(Math.Abs(v.y), Math.Abs(v.z)));
        internal static Vector3 Abs(Vector3 v) => new Vector3(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z));
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        Vector3 WorldCenter => transform.TransformPoint(center);
        float WorldRadius => radius * MaxAbs(transform.lossyScale);
        public override Bounds bounds => new Bounds(WorldCenter, Vector3.one * (2f * WorldRadius));
        internal override float Distance(Vector3 p) => (p - WorldCenter).magnitude - WorldRadius;
        public override Vector3 ClosestPoint(Vector3 p)
        {
            Vector3 d = p - WorldCenter;
            return d.magnitude <= WorldRadius ? p : WorldCenter + d.normalized * WorldRadius;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public override Bounds bounds => new Bounds(transform.TransformPoint(center), Abs(Vector3.Scale(size, transform.lossyScale)));
        internal override float Distance(Vector3 p)
        {
            Bounds b = bounds;
            Vector3 q = Abs(p - b.center) - b.extents;
            Vector3 outside = Vector3.Max(q, Vector3.zero);
            return outside.magnitude + Math.Min(Math.Max(q.x, Math.Max(q.y, q.z)), 0f);
        }
        public override Vector3 ClosestPoint(Vector3 p) => bounds.ClosestPoint(p);
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        void Segment(out Vector3 a, out Vector3 b, out float r)
        {
            Vector3 s = Abs(transform.lossyScale);
            Vector3 axis = direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up;
            float axisScale = direction == 0 ? s.x : direction == 2 ? s.z : s.y;
            r = radius * (direction == 0 ? Math.Max(s.y, s.z) : direction == 2 ? Math.Max(s.x, s.y) : Math.Max(s.x, s.z));
            float half = Math.Max(0f, height * axisScale * 0.5f - r);
            Vector3 c = transform.TransformPoint(center);
            a = c - axis * half;
            b = c + axis * half;
        }
        static Vector3 OnSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float t = ab.sqrMagnitude < 1e-12f ? 0f : Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude);
            return a + ab * t;
        }
        public override Bounds bounds
        {
            get { Segment(out var a, out var b, out float r); var bb = new Bounds(a, Vector3.one * (2f * r)); bb.Encapsulate(new Bounds(b, Vector3.one * (2f * r))); return bb; }
        }
        internal override float Distance(Vector3 p) { Segment(out var a, out var b, out float r); return (p - OnSegment(p, a, b)).magnitude - r; }
        public override Vector3 ClosestPoint(Vector3 p)
        {
            Segment(out var a, out var b, out float r);
            Vector3 s = OnSegment(p, a, b), d = p - s;
            return d.magnitude <= r ? p : s + d.normalized * r;
        }
    }

    public class Rigidbody : Component
    {
        public float mass { get; set; } = 1f;
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        Vector3 force, impulse, torque, angularImpulse;
        Vector3? movePosition;

        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        /// <summary>
        /// This is always the transform's position here; Unity computes the world centre of mass
        /// from the attached colliders or a set centerOfMass, so the two differ for any shape whose
        /// centre is off the pivot.
        /// </summary>
        public Vector3 worldCenterOfMass => transform.position;

        public void AddForce(Vector3 f, ForceMode mode)
        {
            switch (mode)
            {
                case ForceMode.Force: force += f / mass; break;
                case ForceMode.Acceleration: force += f; break;
                case ForceMode.Impulse: impulse += f / mass; break;
                case ForceMode.VelocityChange: impulse += f; break;
            }
        }
        public void AddTorque(Vector3 t, ForceMode mode)
        {
            switch (mode)
            {
                // Torque is divided by mass here, while Unity turns torque into angular
                // acceleration through the inertia tensor, so the same torque spins a body
                // differently than in Unity.
                case ForceMode.Force: torque += t / mass; break;
                case ForceMode.Acceleration: torque += t; break;
                case ForceMode.Impulse: angularImpulse += t / mass; break;
                case ForceMode.VelocityChange: angularImpulse += t; break;
            }
        }
        public void MovePosition(Vector3 p) => movePosition = p;

        // Gravity comes before FixedUpdate, so a body that the game sets on the floor there ends the step at rest.
        internal void ApplyGravity(float dt)
        {
            if (!isKinematic && useGravity) velocity += Physics.gravity * dt;
        }

        // One fixed step: forces change the velocity, the velocity moves the body (no collision response).
        internal void Integrate(float dt)
        {
            if (movePosition.HasValue) { transform.position = movePosition.Value; movePosition = null; }
            if (!isKinematic)
            {
                Vector3 v = velocity + force * dt + impulse;
                velocity = v;
                Vector3 w = angularVelocity + torque * dt + angularImpulse;
                angularVelocity = w;
                transform.position += v * dt;
                if (w.sqrMagnitude > 1e-12f)
                    transform.rotation = Quaternion.AngleAxis(w.magnitude * dt * Mathf.Rad2Deg, w) * transform.rotation;
            }
            force = impulse = torque = angularImpulse = Vector3.zero;
        }
    }

    public static class Physics
    {
        const int DefaultRaycastLayers = ~4;
        const int AllLayers = -1;
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        internal static readonly HashSet<(int, int)> ignoredPairs = new HashSet<(int, int)>();

        internal static void ApplyGravity(float dt)
        {
            foreach (Rigidbody rb in Object.FindObjectsOfType<Rigidbody>()) if (!rb.isDestroyed) rb.ApplyGravity(dt);
        }

        internal static void Simulate(float dt)
        {
            foreach (Rigidbody rb in Object.FindObjectsOfType<Rigidbody>()) if (!rb.isDestroyed) rb.Integrate(dt);
        }

        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true)
        {
            var key = (Math.Min(a.GetInstanceID(), b.GetInstanceID()), Math.Max(a.GetInstanceID(), b.GetInstanceID()));
            if (ignore) ignoredPairs.Add(key); else ignoredPairs.Remove(key);
        }

        static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction q)
        {
            // UseGlobal is treated as Collide, which matches Unity only while its
            // queriesHitTriggers setting keeps its default of true; this stub has no such setting.
            bool triggers = q != QueryTriggerInteraction.Ignore;
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
                if (c.enabled && (layerMask & (1 << c.gameObject.layer)) != 0 && (triggers || !c.isTrigger)) yield return c;
        }

        // Sphere tracing along the ray against the collider's distance to its surface; a start inside the shape is no hit.
        static bool Cast(Collider c, Vector3 origin, Vector3 dir, float radius, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            float t = 0f;
            if (c.Distance(origin) - radius <= 0f) return false;
            for (int i = 0; i < 512; i++)
            {
                Vector3 p = origin + dir * t;
                float d = c.Distance(p) - radius;
                if (d < 1e-4f)
                {
                    Vector3 n = Normal(c, p);
                    hit = new RaycastHit { hitCollider = c, distance = t, normal = n, point = radius > 0f ? c.ClosestPoint(p) : p };
                    return true;
                }
                t += d;
                if (t > maxDistance) return false;
            }
            return false;
        }

        static Vector3 Normal(Collider c, Vector3 p)
        {
            const float e = 1e-3f;
            return new Vector3(
                c.Distance(p + new Vector3(e, 0f, 0f)) - c.Distance(p - new Vector3(e, 0f, 0f)),
                c.Distance(p + new Vector3(0f, e, 0f)) - c.Distance(p - new Vector3(0f, e, 0f)),
                c.Distance(p + new Vector3(0f, 0f, e)) - c.Distance(p - new Vector3(0f, 0f, e))).normalized;
        }

        static List<RaycastHit> CastAll(Vector3 origin, Vector3 direction, float radius, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            Vector3 dir = direction.normalized;
            if (dir == Vector3.zero) return hits;
            foreach (Collider c in Candidates(layerMask, q))
                if (Cast(c, origin, dir, radius, maxDistance, out RaycastHit h)) hits.Add(h);
            return hits;
        }

        static bool First(Vector3 origin, Vector3 direction, float radius, float maxDistance, int layerMask, QueryTriggerInteraction q, out RaycastHit hit)
        {
            var hits = CastAll(origin, direction, radius, maxDistance, layerMask, q);
            hit = default;
            if (hits.Count == 0) return false;
            hit = hits.OrderBy(h => h.distance).First();
            return true;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => First(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction, out _);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => First(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction, out hitInfo);
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => CastAll(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = CastAll(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction);
            int n = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = hits[i];
            return n;
        }
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => First(start, end - start, 0f, (end - start).magnitude, layerMask, queryTriggerInteraction, out _);
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => First(origin, direction, radius, maxDistance, layerMask, queryTriggerInteraction, out hitInfo);
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => CastAll(origin, direction, radius, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Candidates(layerMask, queryTriggerInteraction).Any(c => c.Distance(position) <= radius);
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Candidates(layerMask, queryTriggerInteraction).Where(c => c.Distance(position) <= radius).ToArray();
    }
}
