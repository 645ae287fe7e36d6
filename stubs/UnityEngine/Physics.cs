// Stand-in for the Unity engine's physics (no Unity here): rigid bodies, colliders and ray casts,
// with no contact solver.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Only two of Unity's force modes: Unity also has Impulse and VelocityChange, so AddForce here
    /// treats any mode but Acceleration as Force.
    /// </summary>
    public enum ForceMode
    {
        Force = 0,
        Acceleration = 5
    }

    /// <summary>
    /// Unity also has a Collide member, which is absent here.
    /// </summary>
    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore
    }

    /// <summary>
    /// Ray casts against the box and sphere colliders of active objects, and the step that moves
    /// the rigid bodies by the forces added since the last step. It applies no gravity of its own.
    /// </summary>
    public static class Physics
    {
        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);

        /// <summary>The physics step after each FixedUpdate pass.</summary>
        internal static void Simulate(float step)
        {
            foreach (GameObject go in PlayerLoop.AllGameObjects())
                if (go.activeInHierarchy)
                    foreach (Rigidbody rb in go.GetComponents<Rigidbody>())
                        rb.Integrate(step);
        }

        /// <summary>The nearest hit; a collider the ray starts inside is not hit. Triggers are hit.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = new RaycastHit();
            bool found = false;
            foreach (RaycastHit hit in Cast(origin, direction, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal))
            {
                if (!found || hit.distance < hitInfo.distance)
                    hitInfo = hit;
                found = true;
            }
            return found;
        }

        /// <summary>Up to results.Length hits, in no particular order; returns how many.</summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            int count = 0;
            foreach (RaycastHit hit in Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction))
            {
                if (count == results.Length)
                    break;
                results[count++] = hit;
            }
            return count;
        }

        /// <summary>No layer pair is ignored: nothing in the project sets one.</summary>
        public static bool GetIgnoreLayerCollision(int layer1, int layer2) { return false; }

        private static IEnumerable<RaycastHit> Cast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
        {
            Vector3 dir = direction.normalized;
            if (dir.sqrMagnitude == 0f)
                yield break;
            foreach (GameObject go in PlayerLoop.AllGameObjects())
            {
                if (!go.activeInHierarchy || (layerMask & (1 << go.layer)) == 0)
                    continue;
                foreach (Collider col in go.GetComponents<Collider>())
                {
                    if (col.isTrigger && triggers == QueryTriggerInteraction.Ignore)
                        continue;
                    RaycastHit hit;
                    if (col.Intersect(origin, dir, out hit) && hit.distance <= maxDistance)
                        yield return hit;
                }
            }
        }
    }

    /// <summary>
    /// A rigid body moved by the physics step: the forces added since the last step change the
    /// velocity, the torques about the centre of mass change the angular velocity through the
    /// inertia tensor (body axes), then the body moves and turns about its centre of mass.
    /// </summary>
    public class Rigidbody : Component
    {
        /// <summary>
        /// Unity's drag, useGravity, isKinematic and maxAngularVelocity are absent, so bodies have
        /// no linear drag, no gravity and no cap on angular velocity.
        /// </summary>
        public float mass = 1f;
        public Vector3 velocity;
        public Vector3 angularVelocity;
        public float angularDrag = 0.05f;
        /// <summary>
        /// Unity derives the centre of mass and inertia tensor from the colliders unless set. Here
        /// they stay zero and one until set, and the tensor has no rotation.
        /// </summary>
        public Vector3 centerOfMass;
        public Vector3 inertiaTensor = Vector3.one;

        private Vector3 acceleration;
        private Vector3 torque;

        public Vector3 worldCenterOfMass { get { return transform.TransformPoint(centerOfMass); } }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            acceleration += mode == ForceMode.Acceleration ? force : force / mass;
        }

        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force)
        {
            AddForce(force, mode);
            torque += Vector3.Cross(position - worldCenterOfMass, mode == ForceMode.Acceleration ? force * mass : force);
        }

        public Vector3 GetPointVelocity(Vector3 worldPoint) { return velocity + Vector3.Cross(angularVelocity, worldPoint - worldCenterOfMass); }

        internal void Integrate(float dt)
        {
            Quaternion rot = transform.rotation;
            Vector3 localTorque = Quaternion.Inverse(rot) * torque;
            Vector3 localAngVel = Quaternion.Inverse(rot) * angularVelocity;
            localAngVel += dt * new Vector3(localTorque.x / inertiaTensor.x, localTorque.y / inertiaTensor.y, localTorque.z / inertiaTensor.z);
            velocity += acceleration * dt;
            angularVelocity = (rot * localAngVel) * Mathf.Clamp01(1f - angularDrag * dt);
            acceleration = Vector3.zero;
            torque = Vector3.zero;

            Vector3 com = worldCenterOfMass;
            Quaternion turn = Quaternion.AngleAxis(angularVelocity.magnitude * dt * Mathf.Rad2Deg, angularVelocity);
            Quaternion q = turn * rot;
            float n = Mathf.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            transform.rotation = new Quaternion(q.x / n, q.y / n, q.z / n, q.w / n);
            transform.position = com + velocity * dt + turn * (transform.position - com);
        }
    }

    public class PhysicMaterial : Object { }

    public class Collider : Component
    {
        public bool isTrigger;
        /// <summary>
        /// In Unity, reading material gives an instance copied from sharedMaterial. Here it is a
        /// plain field that does not depend on sharedMaterial.
        /// </summary>
        public PhysicMaterial material;
        public PhysicMaterial sharedMaterial;

        /// <summary>Where a ray from outside first meets the collider (dir normalised).</summary>
        internal virtual bool Intersect(Vector3 origin, Vector3 dir, out RaycastHit hit)
        {
            hit = new RaycastHit();
            return false;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        internal override bool Intersect(Vector3 origin, Vector3 dir, out RaycastHit hit)
        {
            hit = new RaycastHit();
            // In the box's own space the ray keeps its parameter, which is the world distance.
            Vector3 lo = transform.InverseTransformPoint(origin) - center;
            Vector3 ld = transform.InverseTransformVector(dir);
            float[] o = { lo.x, lo.y, lo.z }, d = { ld.x, ld.y, ld.z }, half = { 0.5f * Mathf.Abs(size.x), 0.5f * Mathf.Abs(size.y), 0.5f * Mathf.Abs(size.z) };
            float tIn = float.NegativeInfinity, tOut = float.PositiveInfinity;
            int axis = 0;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(d[i]) < 1e-12f)
                {
                    if (Mathf.Abs(o[i]) > half[i])
                        return false;
                    continue;
                }
                float t1 = (-half[i] - o[i]) / d[i], t2 = (half[i] - o[i]) / d[i];
                if (Mathf.Min(t1, t2) > tIn)
                {
                    tIn = Mathf.Min(t1, t2);
                    axis = i;
                }
                tOut = Mathf.Min(tOut, Mathf.Max(t1, t2));
            }
            if (tIn < 0f || tIn > tOut)
                return false;
            float sign = d[axis] > 0f ? -1f : 1f;
            Vector3 n = new Vector3(axis == 0 ? sign : 0f, axis == 1 ? sign : 0f, axis == 2 ? sign : 0f);
            hit.distance = tIn;
            hit.point = origin + dir * tIn;
            hit.normal = transform.TransformVector(n).normalized;
            hit.collider = this;
            return true;
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;

        internal override bool Intersect(Vector3 origin, Vector3 dir, out RaycastHit hit)
        {
            hit = new RaycastHit();
            Vector3 scale = transform.lossyScale;
            float r = radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Max(Mathf.Abs(scale.y), Mathf.Abs(scale.z)));
            Vector3 c = transform.TransformPoint(center);
            Vector3 oc = origin - c;
            float b = Vector3.Dot(oc, dir);
            float disc = b * b - (oc.sqrMagnitude - r * r);
            if (oc.sqrMagnitude <= r * r || disc < 0f || b > 0f)
                return false;
            hit.distance = -b - Mathf.Sqrt(disc);
            hit.point = origin + dir * hit.distance;
            hit.normal = (hit.point - c).normalized;
            hit.collider = this;
            return true;
        }
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider;
    }

    /// <summary>Contacts are not raised by the stand-in, which has no contact solver.</summary>
    public class Collision { }

    public struct RaycastCommand
    {
        public Vector3 from;
        public Vector3 direction;
        public float distance;
        public int layerMask;

        /// <summary>
        /// The maxHits argument is dropped, whereas Unity's RaycastCommand keeps it.
        /// </summary>
        public RaycastCommand(Vector3 from, Vector3 direction, float distance, int layerMask, int maxHits)
        {
            this.from = from;
            this.direction = direction;
            this.distance = distance;
            this.layerMask = layerMask;
        }
    }

    public struct WheelHit
    {
        public Collider collider;
        public Vector3 point;
        public Vector3 normal;
        public Vector3 forwardDir;
        public Vector3 sidewaysDir;
        public float force;
        public float forwardSlip;
        public float sidewaysSlip;
    }

    /// <summary>
    /// Unity's curve also has a stiffness field, which is absent here.
    /// </summary>
    public struct WheelFrictionCurve
    {
        public float extremumSlip;
        public float extremumValue;
        public float asymptoteSlip;
        public float asymptoteValue;
    }
}
