// Stand-in for the engine's colliders, rigidbodies, joints, collisions and physics materials: every
// value is held; collider bounds, closest points and ray entries come from the shapes and their transforms.
// There is no simulation (see Physics), so no collision is ever reported.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum PhysicsMaterialCombine { Average = 0, Minimum = 2, Multiply = 1, Maximum = 3 }

    public class PhysicsMaterial : Object
    {
        public PhysicsMaterial() { }
        public PhysicsMaterial(string name) { this.name = name; }

        public float dynamicFriction { get; set; } = 0.6f;
        public float staticFriction { get; set; } = 0.6f;
        public float bounciness { get; set; }
        public PhysicsMaterialCombine frictionCombine { get; set; } = PhysicsMaterialCombine.Average;
        public PhysicsMaterialCombine bounceCombine { get; set; } = PhysicsMaterialCombine.Average;
    }

    public class Collider : Component
    {
        private static readonly List<Collider> s_Live = new List<Collider>();
        private PhysicsMaterial m_Material;

        public Collider() { Track(this); }
        internal override void ResetForCopy() { base.ResetForCopy(); Track(this); }
        private static void Track(Collider c) { lock (s_Live) s_Live.Add(c); }

        /// <summary>The colliders alive now, the shapes the physics queries test (destroyed ones are dropped).</summary>
        internal static List<Collider> Alive()
        {
            lock (s_Live)
            {
                s_Live.RemoveAll(c => c.m_Destroyed);
                return new List<Collider>(s_Live);
            }
        }

        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public float contactOffset { get; set; } = 0.01f;
        public bool providesContacts { get; set; }
        public bool hasModifiableContacts { get; set; }
        public int layerOverridePriority { get; set; }
        public LayerMask includeLayers { get; set; }
        public LayerMask excludeLayers { get; set; }
        public PhysicsMaterial sharedMaterial { get => m_Material; set => m_Material = value; }

        /// <summary>This collider's own copy of its physics material (made on first use).</summary>
        public PhysicsMaterial material
        {
            get
            {
                if (m_Material == null || !m_Material.name.EndsWith(" (Instance)", StringComparison.Ordinal))
                {
                    var src = m_Material;
                    m_Material = new PhysicsMaterial((src != null ? src.name : "Default") + " (Instance)")
                    {
                        dynamicFriction = src?.dynamicFriction ?? 0.6f, staticFriction = src?.staticFriction ?? 0.6f,
                        bounciness = src?.bounciness ?? 0f, frictionCombine = src?.frictionCombine ?? PhysicsMaterialCombine.Average,
                        bounceCombine = src?.bounceCombine ?? PhysicsMaterialCombine.Average,
                    };
                }
                return m_Material;
            }
            set => m_Material = value;
        }

        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);
        public ArticulationBody attachedArticulationBody => null;

        /// <summary>The world box around the shape.</summary>
        public Bounds bounds
        {
            get
            {
                if (!enabled || !gameObject.activeInHierarchy) return new Bounds(Vector3.zero, Vector3.zero);
                Bounds? local = LocalShape();
                return local == null ? new Bounds(transform.position, Vector3.zero) : Frustum.Transform(transform.localToWorldMatrix, local.Value);
            }
        }

        internal virtual Bounds? LocalShape() => null;

        public Vector3 ClosestPoint(Vector3 position) => ClosestPointAt(position, transform.localToWorldMatrix);

        public Vector3 ClosestPointOnBounds(Vector3 position)
        {
            Bounds b = bounds;
            return b.Contains(position) ? position : b.ClosestPoint(position);
        }

        // Closest point of the shape placed by a local-to-world matrix (the point itself when inside).
        internal virtual Vector3 ClosestPointAt(Vector3 point, Matrix4x4 localToWorld)
        {
            Bounds? local = LocalShape();
            if (local == null) return localToWorld.MultiplyPoint3x4(Vector3.zero);
            Vector3 p = localToWorld.inverse.MultiplyPoint3x4(point);
            Bounds b = local.Value;
            Vector3 q = b.Contains(p) ? p : b.ClosestPoint(p);
            return localToWorld.MultiplyPoint3x4(q);
        }

        /// <summary>A ray against this collider alone.</summary>
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            return enabled && gameObject.activeInHierarchy && ray.direction.sqrMagnitude > 0f
                && Intersect(ray.origin, ray.direction.normalized, maxDistance, out hitInfo);
        }

        /// <summary>
        /// Where a ray (unit direction) first enters the shape within maxDistance. A ray that starts
        /// inside a solid shape does not hit it. Here the shape is its box, in its own space.
        /// </summary>
        internal virtual bool Intersect(Vector3 origin, Vector3 dir, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            Bounds? local = LocalShape();
            if (local == null) return false;
            Matrix4x4 toLocal = transform.localToWorldMatrix.inverse;
            if (!Slabs(toLocal.MultiplyPoint3x4(origin), toLocal.MultiplyVector(dir), local.Value, out float enter, out _, out Vector3 face)
                || enter < 0f || enter > maxDistance) return false;
            hit = Hit(origin + dir * enter, toLocal.transpose.MultiplyVector(face).normalized, enter);
            return true;
        }

        internal RaycastHit Hit(Vector3 point, Vector3 normal, float distance) =>
            new RaycastHit { m_Point = point, m_Normal = normal, m_Distance = distance, m_ColliderID = GetInstanceID() };

        /// <summary>
        /// The span of the line o + t·d inside the box (t may be negative), and the face it enters by.
        /// The ray parameter stays the world distance, because the space change is linear.
        /// </summary>
        internal static bool Slabs(Vector3 o, Vector3 d, Bounds box, out float enter, out float exit, out Vector3 face)
        {
            enter = float.NegativeInfinity;
            exit = float.PositiveInfinity;
            face = Vector3.zero;
            Vector3 min = box.min, max = box.max;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-9f)
                {
                    if (o[i] < min[i] || o[i] > max[i]) return false;
                    continue;
                }
                float near = (min[i] - o[i]) / d[i], far = (max[i] - o[i]) / d[i];
                float side = -1f;
                if (near > far) { (near, far) = (far, near); side = 1f; }
                if (near > enter) { enter = near; face = Vector3.zero; face[i] = side; }
                exit = Math.Min(exit, far);
            }
            return enter <= exit && exit >= 0f;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds? LocalShape() => new Bounds(center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override Bounds? LocalShape() => new Bounds(center, Vector3.one * (radius * 2f));

        internal override Vector3 ClosestPointAt(Vector3 point, Matrix4x4 localToWorld)
        {
            Vector3 c = localToWorld.MultiplyPoint3x4(center);
            Vector3 s = localToWorld.lossyScale;
            float r = radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
            Vector3 d = point - c;
            return d.magnitude <= r ? point : c + d.normalized * r;
        }

        internal override bool Intersect(Vector3 origin, Vector3 dir, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            Matrix4x4 toWorld = transform.localToWorldMatrix;
            Vector3 c = toWorld.MultiplyPoint3x4(center), s = toWorld.lossyScale;
            float r = radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
            Vector3 oc = origin - c;
            float b = Vector3.Dot(oc, dir), q = oc.sqrMagnitude - r * r;
            if (q < 0f || b > 0f || b * b - q < 0f) return false;
            float t = -b - (float)Math.Sqrt(b * b - q);
            if (t > maxDistance) return false;
            Vector3 p = origin + dir * t;
            hit = Hit(p, (p - c).normalized, t);
            return true;
        }
    }

    /// <summary>
    /// There is no Intersect override, so a ray hits the capsule's bounding box. Unity tests the
    /// rounded capsule, so corner hits here miss in Unity.
    /// </summary>
    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        /// <summary>The axis of the capsule: 0 = x, 1 = y, 2 = z.</summary>
        public int direction { get; set; } = 1;

        private Vector3 Axis => direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up;

        internal override Bounds? LocalShape()
        {
            Vector3 size = Vector3.one * (radius * 2f);
            float h = Math.Max(height, radius * 2f);
            if (direction == 0) size.x = h; else if (direction == 2) size.z = h; else size.y = h;
            return new Bounds(center, size);
        }

        internal override Vector3 ClosestPointAt(Vector3 point, Matrix4x4 localToWorld)
        {
            Vector3 s = localToWorld.lossyScale;
            float half = Math.Max(0f, height * 0.5f - radius);
            Vector3 a = localToWorld.MultiplyPoint3x4(center - Axis * half);
            Vector3 b = localToWorld.MultiplyPoint3x4(center + Axis * half);
            float r = radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
            Vector3 ab = b - a;
            float t = ab.sqrMagnitude > 0f ? Mathf.Clamp01(Vector3.Dot(point - a, ab) / ab.sqrMagnitude) : 0f;
            Vector3 onAxis = a + ab * t;
            Vector3 d = point - onAxis;
            return d.magnitude <= r ? point : onAxis + d.normalized * r;
        }
    }

    [Flags]
    public enum MeshColliderCookingOptions { None = 0, CookForFasterSimulation = 2, EnableMeshCleaning = 4, WeldColocatedVertices = 8, UseFastMidphase = 16 }

    public class MeshCollider : Collider
    {
        private Mesh m_Mesh;
        private Vector3[] m_Cooked = Array.Empty<Vector3>();
        private int[] m_CookedTriangles = Array.Empty<int>();

        /// <summary>The mesh; its triangles are taken (cooked) when it is set, as later edits are not seen.</summary>
        public Mesh sharedMesh
        {
            get => m_Mesh;
            set
            {
                m_Mesh = value;
                m_Cooked = value != null ? value.vertices : Array.Empty<Vector3>();
                m_CookedTriangles = value != null ? value.triangles : Array.Empty<int>();
            }
        }
        public bool convex { get; set; }
        public MeshColliderCookingOptions cookingOptions { get; set; } = MeshColliderCookingOptions.CookForFasterSimulation | MeshColliderCookingOptions.EnableMeshCleaning | MeshColliderCookingOptions.WeldColocatedVertices | MeshColliderCookingOptions.UseFastMidphase;
        internal override Bounds? LocalShape() => sharedMesh != null ? sharedMesh.bounds : (Bounds?)null;

        /// <summary>A convex mesh is hit as its box; otherwise the nearest front face (back faces when asked).</summary>
        internal override bool Intersect(Vector3 origin, Vector3 dir, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            // A convex mesh is tested as its local bounding box. Unity tests the convex hull, so
            // rays through the box corners hit here but not there.
            if (convex) return base.Intersect(origin, dir, maxDistance, out hit);
            Bounds? local = LocalShape();
            if (local == null) return false;
            Matrix4x4 toLocal = transform.localToWorldMatrix.inverse;
            Vector3 o = toLocal.MultiplyPoint3x4(origin), d = toLocal.MultiplyVector(dir);
            Bounds box = local.Value;
            box.Expand(1e-3f);
            if (!Slabs(o, d, box, out float enter, out _, out _) || enter > maxDistance) return false;
            float best = maxDistance;
            Vector3 bestNormal = Vector3.zero;
            bool found = false;
            Vector3[] v = m_Cooked;
            int[] tri = m_CookedTriangles;
            for (int i = 0; i + 2 < tri.Length; i += 3)
            {
                Vector3 a = v[tri[i]], e1 = v[tri[i + 1]] - a, e2 = v[tri[i + 2]] - a;
                Vector3 n = Vector3.Cross(e1, e2);
                float facing = Vector3.Dot(n, d);
                if (facing >= 0f && !Physics.queriesHitBackfaces) continue;
                // Möller–Trumbore: t along the ray, (u, w) inside the triangle.
                Vector3 p = Vector3.Cross(d, e2);
                float det = Vector3.Dot(e1, p);
                if (Math.Abs(det) < 1e-12f) continue;
                Vector3 s = o - a;
                float u = Vector3.Dot(s, p) / det;
                if (u < 0f || u > 1f) continue;
                Vector3 qv = Vector3.Cross(s, e1);
                float w = Vector3.Dot(d, qv) / det;
                if (w < 0f || u + w > 1f) continue;
                float t = Vector3.Dot(e2, qv) / det;
                if (t < 0f || t > best) continue;
                best = t;
                bestNormal = n;
                found = true;
            }
            if (!found) return false;
            hit = Hit(origin + dir * best, toLocal.transpose.MultiplyVector(bestNormal).normalized, best);
            return true;
        }
    }

    public sealed class ArticulationBody : Behaviour { }

    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }

    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotationX = 16, FreezeRotationY = 32,
        FreezeRotationZ = 64, FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126,
    }

    public enum CollisionDetectionMode { Discrete = 0, Continuous = 1, ContinuousDynamic = 2, ContinuousSpeculative = 3 }

    public enum RigidbodyInterpolation { None = 0, Interpolate = 1, Extrapolate = 2 }

    public class Rigidbody : Component
    {
        private Vector3 m_Velocity, m_AngularVelocity;
        private Vector3? m_CenterOfMass;
        private bool m_Sleeping;

        public float mass { get; set; } = 1f;
        public float linearDamping { get; set; }
        public float angularDamping { get; set; } = 0.05f;
        [Obsolete("drag has been renamed to linearDamping")] public float drag { get => linearDamping; set => linearDamping = value; }
        [Obsolete("angularDrag has been renamed to angularDamping")] public float angularDrag { get => angularDamping; set => angularDamping = value; }
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public bool detectCollisions { get; set; } = true;
        public RigidbodyConstraints constraints { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
        public float maxAngularVelocity { get; set; } = 7f;
        public float maxLinearVelocity { get; set; } = 1e16f;
        public float maxDepenetrationVelocity { get; set; } = 1e32f;
        public float sleepThreshold { get; set; } = 0.005f;
        public int solverIterations { get; set; } = 6;
        public int solverVelocityIterations { get; set; } = 1;
        public Vector3 inertiaTensor { get; set; } = Vector3.one;
        public Quaternion inertiaTensorRotation { get; set; } = Quaternion.identity;
        public bool automaticCenterOfMass { get; set; } = true;
        public bool automaticInertiaTensor { get; set; } = true;
        public LayerMask includeLayers { get; set; }
        public LayerMask excludeLayers { get; set; }

        public bool freezeRotation
        {
            get => (constraints & RigidbodyConstraints.FreezeRotation) == RigidbodyConstraints.FreezeRotation;
            set => constraints = value ? constraints | RigidbodyConstraints.FreezeRotation : constraints & ~RigidbodyConstraints.FreezeRotation;
        }

        public Vector3 linearVelocity { get => m_Velocity; set { m_Velocity = value; m_Sleeping = false; } }
        [Obsolete("velocity has been renamed to linearVelocity")] public Vector3 velocity { get => linearVelocity; set => linearVelocity = value; }
        public Vector3 angularVelocity { get => m_AngularVelocity; set { m_AngularVelocity = value; m_Sleeping = false; } }

        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        public Vector3 centerOfMass
        {
            get => m_CenterOfMass ?? Vector3.zero;
            set { m_CenterOfMass = value; automaticCenterOfMass = false; }
        }

        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);

        public void ResetCenterOfMass() { m_CenterOfMass = null; automaticCenterOfMass = true; }
        public void ResetInertiaTensor() { inertiaTensor = Vector3.one; automaticInertiaTensor = true; }

        /// <summary>
        /// The transform moves at once. Unity applies the move during the next physics step.
        /// </summary>
        public void MovePosition(Vector3 position) => transform.position = position;
        public void MoveRotation(Quaternion rot) => transform.rotation = rot;

        public void Move(Vector3 position, Quaternion rotation)
        {
            transform.position = position;
            transform.rotation = rotation;
        }

        public void Sleep() { m_Sleeping = true; m_Velocity = m_AngularVelocity = Vector3.zero; }
        public void WakeUp() => m_Sleeping = false;
        public bool IsSleeping() => m_Sleeping;

        // Forces change the velocity as one fixed step would; nothing moves the body by itself.
        private Vector3 DeltaV(Vector3 force, ForceMode mode)
        {
            float m = mass > 0f ? mass : 1f;
            return mode switch
            {
                ForceMode.Force => force / m * Time.fixedDeltaTime,
                ForceMode.Acceleration => force * Time.fixedDeltaTime,
                ForceMode.Impulse => force / m,
                _ => force,
            };
        }

        public void AddForce(Vector3 force) => AddForce(force, ForceMode.Force);

        /// <summary>
        /// The velocity changes immediately. Unity accumulates forces and applies them at the next
        /// physics step.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode)
        {
            if (isKinematic) return;
            m_Velocity += DeltaV(force, mode);
            m_Sleeping = false;
        }

        public void AddForce(float x, float y, float z) => AddForce(new Vector3(x, y, z), ForceMode.Force);
        public void AddForce(float x, float y, float z, ForceMode mode) => AddForce(new Vector3(x, y, z), mode);
        public void AddRelativeForce(Vector3 force) => AddForce(transform.TransformDirection(force), ForceMode.Force);
        public void AddRelativeForce(Vector3 force, ForceMode mode) => AddForce(transform.TransformDirection(force), mode);

        public void AddTorque(Vector3 torque) => AddTorque(torque, ForceMode.Force);

        /// <summary>
        /// The torque is added straight to angular velocity without the inertia tensor. Unity
        /// divides by the tensor, so bodies with other inertia turn at other rates.
        /// </summary>
        public void AddTorque(Vector3 torque, ForceMode mode)
        {
            if (isKinematic) return;
            m_AngularVelocity += DeltaV(torque, mode);
            m_Sleeping = false;
        }

        public void AddTorque(float x, float y, float z) => AddTorque(new Vector3(x, y, z), ForceMode.Force);
        public void AddTorque(float x, float y, float z, ForceMode mode) => AddTorque(new Vector3(x, y, z), mode);
        public void AddRelativeTorque(Vector3 torque) => AddTorque(transform.TransformDirection(torque), ForceMode.Force);
        public void AddRelativeTorque(Vector3 torque, ForceMode mode) => AddTorque(transform.TransformDirection(torque), mode);

        public void AddForceAtPosition(Vector3 force, Vector3 position) => AddForceAtPosition(force, position, ForceMode.Force);

        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode)
        {
            AddForce(force, mode);
            AddTorque(Vector3.Cross(position - worldCenterOfMass, force), mode);
        }

        public void AddExplosionForce(float explosionForce, Vector3 explosionPosition, float explosionRadius) =>
            AddExplosionForce(explosionForce, explosionPosition, explosionRadius, 0f, ForceMode.Force);

        public void AddExplosionForce(float explosionForce, Vector3 explosionPosition, float explosionRadius, float upwardsModifier) =>
            AddExplosionForce(explosionForce, explosionPosition, explosionRadius, upwardsModifier, ForceMode.Force);

        public void AddExplosionForce(float explosionForce, Vector3 explosionPosition, float explosionRadius, float upwardsModifier, ForceMode mode)
        {
            Vector3 from = explosionPosition - Vector3.up * upwardsModifier;
            Vector3 d = worldCenterOfMass - from;
            float dist = d.magnitude;
            if (explosionRadius > 0f && dist > explosionRadius) return;
            float falloff = explosionRadius > 0f ? 1f - dist / explosionRadius : 1f;
            AddForce((dist > 0f ? d / dist : Vector3.up) * (explosionForce * falloff), mode);
        }

        public Vector3 GetPointVelocity(Vector3 worldPoint) => m_Velocity + Vector3.Cross(m_AngularVelocity, worldPoint - worldCenterOfMass);
        public Vector3 GetRelativePointVelocity(Vector3 relativePoint) => GetPointVelocity(transform.TransformPoint(relativePoint));
        /// <summary>
        /// This always returns the given position. Unity returns the closest point on the bounds of
        /// the body's colliders.
        /// </summary>
        public Vector3 ClosestPointOnBounds(Vector3 position) => position;

        /// <summary>
        /// This never sweeps and always reports no hit. Unity sweeps the body's colliders along the
        /// direction.
        /// </summary>
        public bool SweepTest(Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            return false;
        }

        public RaycastHit[] SweepTestAll(Vector3 direction, float maxDistance = float.PositiveInfinity, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Array.Empty<RaycastHit>();

        /// <summary>
        /// This does nothing. Unity recomputes mass from the density and the colliders' volume.
        /// </summary>
        public void SetDensity(float density) { }
    }

    public struct ContactPoint
    {
        internal Vector3 m_Point, m_Normal, m_Impulse;
        internal Collider m_This, m_Other;
        internal float m_Separation;

        public Vector3 point => m_Point;
        public Vector3 normal => m_Normal;
        public Vector3 impulse => m_Impulse;
        public Collider thisCollider => m_This;
        public Collider otherCollider => m_Other;
        public float separation => m_Separation;
    }

    public class Collision
    {
        private ContactPoint[] m_Contacts = Array.Empty<ContactPoint>();

        public Collision() { }

        public Collider collider { get; internal set; }
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
        public ArticulationBody articulationBody => null;
        public Component body => rigidbody;
        public Transform transform => rigidbody != null ? rigidbody.transform : collider != null ? collider.transform : null;
        public GameObject gameObject => collider != null ? collider.gameObject : null;
        public Vector3 relativeVelocity { get; internal set; }
        public Vector3 impulse { get; internal set; }
        public int contactCount => m_Contacts.Length;
        public ContactPoint[] contacts => (ContactPoint[])m_Contacts.Clone();

        public ContactPoint GetContact(int index)
        {
            if (index < 0 || index >= m_Contacts.Length) throw new ArgumentOutOfRangeException(nameof(index), $"Cannot get contact at index {index}. There are {m_Contacts.Length} contact(s).");
            return m_Contacts[index];
        }

        public int GetContacts(ContactPoint[] contacts)
        {
            int n = Math.Min(contacts.Length, m_Contacts.Length);
            Array.Copy(m_Contacts, contacts, n);
            return n;
        }

        public int GetContacts(List<ContactPoint> contacts)
        {
            contacts.Clear();
            contacts.AddRange(m_Contacts);
            return m_Contacts.Length;
        }
    }

    public struct JointLimits
    {
        public float min, max, bounciness, bounceMinVelocity, contactDistance;
    }

    public struct JointSpring
    {
        public float spring, damper, targetPosition;
    }

    public struct JointMotor
    {
        public float targetVelocity, force;
        public bool freeSpin;
    }

    public class Joint : Component
    {
        public Rigidbody connectedBody { get; set; }
        public ArticulationBody connectedArticulationBody { get; set; }
        public Vector3 axis { get; set; } = Vector3.right;
        public Vector3 anchor { get; set; }
        public Vector3 connectedAnchor { get; set; }
        public bool autoConfigureConnectedAnchor { get; set; } = true;
        public float breakForce { get; set; } = float.PositiveInfinity;
        public float breakTorque { get; set; } = float.PositiveInfinity;
        public bool enableCollision { get; set; }
        public bool enablePreprocessing { get; set; } = true;
        public float massScale { get; set; } = 1f;
        public float connectedMassScale { get; set; } = 1f;
        /// <summary>
        /// Both are always zero. Unity reports the force and torque the joint applied in the last
        /// step.
        /// </summary>
        public Vector3 currentForce => Vector3.zero;
        public Vector3 currentTorque => Vector3.zero;
    }

    public class FixedJoint : Joint { }

    public class HingeJoint : Joint
    {
        public JointMotor motor { get; set; }
        public JointLimits limits { get; set; }
        public JointSpring spring { get; set; }
        public bool useMotor { get; set; }
        public bool useLimits { get; set; }
        public bool useSpring { get; set; }
        /// <summary>
        /// Both are always zero. Unity reports the hinge's current angular velocity and angle.
        /// </summary>
        public float velocity => 0f;
        public float angle => 0f;
    }

    public class SpringJoint : Joint
    {
        public float spring { get; set; } = 10f;
        public float damper { get; set; } = 0.2f;
        public float minDistance { get; set; }
        public float maxDistance { get; set; }
        public float tolerance { get; set; } = 0.025f;
    }

    public class CharacterJoint : Joint
    {
        public Vector3 swingAxis { get; set; } = Vector3.up;
        public bool enableProjection { get; set; }
    }

    public class ConfigurableJoint : Joint
    {
        public Vector3 secondaryAxis { get; set; } = Vector3.up;
        public Vector3 targetPosition { get; set; }
        public Quaternion targetRotation { get; set; } = Quaternion.identity;
        public Vector3 targetVelocity { get; set; }
        public Vector3 targetAngularVelocity { get; set; }
        public bool configuredInWorldSpace { get; set; }
        public bool swapBodies { get; set; }
    }
}
