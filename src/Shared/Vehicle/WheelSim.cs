/*
 * Simulates one vehicle wheel each fixed tick. It casts a ray down along the suspension travel to
 * find the ground and lets the Suspension react to the hit. From the car's Rigidbody it derives
 * the wheel's ground speeds and slips, integrates angular velocity from motor, damping and brake
 * torque, and pushes friction and suspension forces back onto the Rigidbody. DoFixedUpdate runs
 * all steps in one call. The threaded path splits them: PrepareForMultithreadFixedUpdate
 * (raycasts, point velocity), then DoMultithreadFixedUpdate and FinishMultithreadFixedUpdate, then
 * DoSyncPostMultithreadFixedUpdate (forces). Each step reads fields such as raycastHit, isGrounded
 * and wheelGroundVelocity written by the one before, so the order must hold, and Init must run
 * first.
 */
using Shared.Maths;
using System;
using Unity.Collections;
using UnityEngine;

namespace Shared.Vehicle
{
    /// <summary>
    /// Component placed on a wheel object somewhere under a Car; Init walks up the hierarchy to
    /// find that Car and its Rigidbody, and all force methods act on that Rigidbody.
    /// </summary>
    public class WheelSim : MonoBehaviour
    {
        #region Constants
        /// <summary>
        /// Extra ray length added past the reach of the suspension. It is used when the wheel was
        /// grounded on the previous tick.
        /// </summary>
        public const float ExtraMarginRaycastGrounded       = 0.5f;
        /// <summary>
        /// Larger extra ray length used when the wheel was airborne on the previous tick, so the
        /// ray reaches further down.
        /// </summary>
        public const float ExtraMarginRaycastNotGrounded    = 1.5f;
        /// <summary>
        /// Scale for debug force arrows only: a 5000 force draws as a 10 unit arrow.
        /// </summary>
        public const float ForceScaleFactor                 = 0.002f;
        protected const float SlowFwdSpeed                  = 10.0f;    // in m/s. When vehicle is going on the ground slower than this speed, it will receive maximum force in the wheels to start moving.
        protected const float FastFwdSpeed                  = 40.0f;    // in m/s. When the wheels are rotating faster than this rotation speed, the wheel sideways force will apply with a reduced effect for faster drifts.
        /// <summary>
        /// About 9.549, so 10 rad/s reads as roughly 95.5 rpm.
        /// </summary>
        public const float RadToRPMFactor                   = 60.0f / (2.0f * Mathf.PI); // 1 rad/s * RadsPerSec2RPM = x rpm.
        public const float RPMToRadFactor                   = 1.0f / RadToRPMFactor;     // 1 rpm * RPMToRads = y rad/s.
        /// <summary>
        /// Buffer size for every wheel raycast and the stride per wheel in batched results; any
        /// hits past this count are dropped.
        /// </summary>
        public const int NumRaycastHitsCollected            = 2;
        public const int DebugNumPrevGroundPosToStore       = 128;
        public const float DebugLengthUpVectorGizmo         = 100.0f;
        #endregion

        #region Inspector editable attributes
        /// <summary>
        /// Used for the collider, the inertia, the raycast geometry and the conversion from ground
        /// speed to angular velocity.
        /// </summary>
        public float radius                                             = 0.25f;
        /// <summary>
        /// Only feeds wheelInertiaTensor in Init, so a later change has no effect on an initialized
        /// wheel.
        /// </summary>
        public float wheelMass                                          = 50.0f;
        /// <summary>
        /// Fraction of angular velocity removed per second by UpdateWheelRPM.
        /// </summary>
        public float angularDamping                                     = 0.01f;
        /// <summary>
        /// Largest angular acceleration, in rad/s², used for three things: pulling the wheel toward
        /// ground speed, moving it back inside the RPM limits, and spinning down a broken wheel.
        /// </summary>
        public float maxAngAccelToAdaptToGroundSpeed                    = 200.0f;
        /// <summary>
        /// Scales the collider radius while the wheel is broken; see IsBroken.
        /// </summary>
        public float brokenWheelRadiusFactor                            = 0.7f;

        /// <summary>
        /// Descriptors copied into the live curves by Init and SetFrictionCurves. UpdateABS also
        /// reads forwardFriction directly.
        /// </summary>
        public WheelSlipFrictionCurveDesc forwardFriction               = new WheelSlipFrictionCurveDesc();
        public WheelSlipFrictionCurveDesc sidewaysFriction              = new WheelSlipFrictionCurveDesc();
        /// <summary>
        /// upperPos and lowerPos are distances down along -up from the transform, giving the top
        /// and bottom of suspension travel.
        /// </summary>
        public SuspensionDesc suspensionSpring                          = SuspensionDesc.DefaultSuspension;
        public PhysicMaterial wheelPhysicsMat;
        #endregion // Inspector editable attributes

        #region Protected Attributes
        /// <summary>
        /// Can be set through Vehicle before Init; otherwise Init looks it up in the parent chain.
        /// </summary>
        protected Car car;
        protected Rigidbody vehicleRigidBody;
        protected Wheel wheelInfo;
        protected WheelIndex wheelIndex;
        
        protected bool raycastHitSuccess;
        /// <summary>
        /// Holds the chosen ground hit. AnalyzeRaycastResults resets it to default whenever the
        /// wheel ends up not grounded.
        /// </summary>
        protected RaycastHit raycastHit;
        /// <summary>
        /// Preallocated buffers for the non-allocating raycasts, one per query kind, so a tick
        /// allocates no memory.
        /// </summary>
        private RaycastHit[] cacheHits = new RaycastHit[NumRaycastHitsCollected];
        private RaycastHit[] cacheNoVehicleHits = new RaycastHit[NumRaycastHitsCollected];
        private RaycastHit[] predRaycastHits = new RaycastHit[NumRaycastHitsCollected];
        protected Suspension suspension;
        /// <summary>
        /// Placeholders with no descriptor; Init replaces both with curves built from the inspector
        /// descriptors.
        /// </summary>
        protected WheelSlipFrictionCurve forwardFrictionCurve   = new WheelSlipFrictionCurve(null);
        protected WheelSlipFrictionCurve sidewaysFrictionCurve  = new WheelSlipFrictionCurve(null);
        protected Vector3 wheelGroundVelocity                   = new Vector3(0.0f, 0.0f, 0.0f);
        /// <summary>
        /// Limits in rad/s, left unbounded until SetMinMaxRPM is called.
        /// </summary>
        protected float minAngularVel                           = float.MinValue;
        protected float maxAngularVel                           = float.MaxValue;
        /// <summary>
        /// Scales only brakeTorque, not handBrakeTorque. UpdateABS writes it after UpdateWheelRPM
        /// has run in the same tick, so it takes effect on the next tick.
        /// </summary>
        internal float absBrakeMultiplier                       = 1.0f;
        protected SphereCollider sphereCol;
        protected float motorTorque                             = 0.0f;
        protected float brakeTorque                             = 0.0f;
        protected float handBrakeTorque                         = 0.0f;
        
        protected bool initialized;
        /// <summary>
        /// Set in Init as a solid disc, 0.5·m·r². Motor and brake torque are divided by it.
        /// </summary>
        protected float wheelInertiaTensor                      = 1.0f;

        protected bool isGrounded;
        protected bool lastIsGrounded;
        protected bool isSkidding;
        /// <summary>
        /// Wheel spin in rad/s; positive means rolling along forward.
        /// </summary>
        protected float angularVelocity;
        /// <summary>
        /// Angular velocity that would match the forward ground speed with no slip. It is updated
        /// only while grounded.
        /// </summary>
        protected float groundAngVel;
        protected float groundFwdSpeed;
        protected float groundSideSpeed;
        protected float totalGroundSpeed;
        protected float forwardSlip;
        protected float sidewaysSlip;
        /// <summary>
        /// Slips of the previous tick, copied by ResetUpdateAttribs before the current ones are
        /// cleared.
        /// </summary>
        protected float lastForwardSlip;
        protected float lastSidewaysSlip;
        protected bool isBroken;
        protected bool useRoadCurvaturePrediction;
        protected bool absActive;

        protected Vector3 groundNormal                          = new Vector3(0.0f, 1.0f, 0.0f);
        /// <summary>
        /// raycastMask follows the collision matrix of the wheels layer. raycastNoVehiclesMask
        /// lists a fixed set of environment layers.
        /// </summary>
        protected int raycastMask, raycastNoVehiclesMask;
        protected Collider[] carColliders;
        protected int wheelsLayer, groundLayer;
        /// <summary>
        /// Default layer plus the ground layer when it exists; only the prediction raycast uses it.
        /// </summary>
        protected int groundMask;
        protected Vector3 lastSideForce                         = new Vector3(0.0f, 0.0f, 0.0f);
        protected Vector3 lastFwdForce                          = new Vector3(0.0f, 0.0f, 0.0f);
        protected float fwdForceMagnitude, sideForceMagnitude;
        protected int ticksSimulated;
        /// <summary>
        /// Kept from the last real raycast.
        /// </summary>
        protected Collider lastHitCollider;
        protected Vector3 lastHitPoint;
        protected Vector3 lastHitNormal;
        /// <summary>
        /// Written by FinishMultithreadFixedUpdate, which may run off the main thread, and read by
        /// the main thread; volatile makes that write visible.
        /// </summary>
        protected volatile bool finishedMultithreadFixedUpdate  = true;

        protected float deltaTime                               = 0.01666f; // Dt in latest step
        /// <summary>
        /// Copies of the transform taken by UpdateCachedAttribs, so the threaded steps never read
        /// the Transform, which Unity allows only on the main thread.
        /// </summary>
        protected Vector3 position                              = new Vector3(0, 0, 0);
        protected Quaternion rotation                           = Quaternion.identity;
        protected Vector3 up                                    = new Vector3(0, 1, 0);
        protected Vector3 forward                               = new Vector3(0, 0, 1);
        protected Vector3 right                                 = new Vector3(1, 0, 0);

        /// <summary>
        /// Static, so the switch applies to all wheels at once.
        /// </summary>
        public static bool RenderForcesInGizmos                 = true;
        public static bool RenderWheelForcesEnabled             = true;
        #endregion // Protected Attributes

        #region Properties
        public Wheel WheelInfo
        {
            get => wheelInfo; 
            set => wheelInfo = value;
        }

        public WheelIndex WheelIndex
        {
            get => wheelIndex;
            set => wheelIndex = value;
        }

        public SphereCollider SphereCol
        {
            get => sphereCol;
        }

        public bool Initialized
        {
            get => initialized;
        }

        public bool IsBroken
        {
            get => isBroken; 
            set
            {
                // Acts only on a real change. It needs the SphereCollider that Init creates.
                if (isBroken != value)
                {
                    isBroken = value;
                    // Adapt the wheel radius. This is required to adapt the wheel-road collision behaviour.
                    float radiusToUse       = isBroken ? brokenWheelRadiusFactor * radius : radius;
                    sphereCol.radius        = radiusToUse;
                }
            }
        }

        public bool UseRoadCurvaturePrediction
        {
            get => useRoadCurvaturePrediction; 
            set => useRoadCurvaturePrediction = value; 
        }

        public bool IsGrounded
        {
            get => isGrounded;
        }

        public bool IsSkidding
        {
            get => isSkidding; 
        }

        public float AngularVelocity
        {
            get => angularVelocity;
        }

        /// <summary>
        /// angularVelocity is in rad/s and is converted for display and for gearbox-style callers.
        /// </summary>
        public float RPM => angularVelocity * RadToRPMFactor;
        public float GroundVelRPM => groundAngVel * RadToRPMFactor;

        public bool ABSActive
        {
            get => absActive; 
        }

        public Suspension WheelSuspension
        {
            get => suspension;
        }

        public bool LastIsGrounded
        {
            get => lastIsGrounded; 
        }

        public bool RaycastHitSuccess
        {
            get => raycastHitSuccess;
        }

        public RaycastHit RaycastHitInfo
        {
            get => raycastHit;
        }

        public Vector3 GroundPos => raycastHit.point;

        public Vector3 GroundNormal => groundNormal;

        public Collider GroundCollider => raycastHit.collider;

        public float MotorTorque
        {
            get => motorTorque; 
            set => motorTorque = value; 
        }

        public float BrakeTorque
        {
            get => brakeTorque;
            set => brakeTorque = value;
        }

        public float HandBrakeTorque
        {
            get => handBrakeTorque;
            set => handBrakeTorque = value;
        }

        public Car Vehicle
        {
            get => car; 
            set => car = value;
        }

        public Rigidbody VehicleRigidBody => vehicleRigidBody;

        public Vector3 GroundVelocity => wheelGroundVelocity;

        public float GroundFwdSpeed =>groundFwdSpeed;

        public float GroundSideSpeed => groundSideSpeed;

        public float TotalGroundSpeed => totalGroundSpeed;

        public float ForwardSlip => lastForwardSlip; // ForwardSlip of the last update. The newer one is not calculated yet.

        public float SidewaysSlip => lastSidewaysSlip; // SidewaysSlip of the last update. The newer one is not calculated yet.

        public float FwdForceMagnitude => fwdForceMagnitude;
        public float SideForceMagnitude => sideForceMagnitude;

        /// <summary>
        /// Centre of the wheel: the transform position moved down by the current suspension
        /// displacement. Before Init, with no suspension, it is the transform position.
        /// </summary>
        public Vector3 WheelPos => position - up * (suspension != null ? suspension.displacement : 0.0f);
        #endregion // Properties

        public bool FinishedMultithreadFixedUpdate { get => finishedMultithreadFixedUpdate; set => finishedMultithreadFixedUpdate = value; }

        public Vector3 Position => position;
        public Quaternion Rotation => rotation;
        public Vector3 Up => up;
        public Vector3 Forward => forward;
        public int RaycastMask => raycastMask;
        public int RaycastNoVehiclesMask => raycastNoVehiclesMask;
        public int WheelsLayer => wheelsLayer;
        public int GroundMask => groundMask;
        public int GroundLayer => groundLayer;

        #region Methods

        /// <summary>
        /// Init is guarded, so a caller may initialize the wheel earlier without the Start call
        /// doing the work twice.
        /// </summary>
        private void Start()
        {
            // By default, init the wheel when starting.
            Init();
        }
        
        /// <summary>
        /// Draws the suspension travel, the wheel circle and the force arrows from the last
        /// simulated state, since it uses the cached position and axes rather than the Transform.
        /// </summary>
        protected virtual void OnDrawGizmos()
        {
            Gizmos.color = Color.green;
            // Top and bottom of suspension travel, each with a short cross tick along forward.
            Vector3 upperSuspPos    = position - up * suspensionSpring.upperPos;
            Vector3 lowerSuspPos    = position - up * suspensionSpring.lowerPos;
            Gizmos.DrawLine(upperSuspPos, lowerSuspPos);
            Gizmos.DrawLine(upperSuspPos - 0.05f * forward, upperSuspPos + 0.05f * forward);
            Gizmos.DrawLine(lowerSuspPos - 0.05f * forward, lowerSuspPos + 0.05f * forward);

            Vector3 wheelPos = WheelPos;
            Gizmos.color = Color.yellow;
            Gizmos.DrawLine(wheelPos - 0.05f * forward, wheelPos + 0.05f * forward);

            // Draw the wheel
            Gizmos.color = new Color(0.6f, 1.0f, 0.4f);
            Utils.DrawGizmosCircle(wheelPos, right, radius);

            // Wheel forces
            if (RenderForcesInGizmos)
            {
                // suspension exists only after Init, so the force arrows are skipped in edit mode
                // before play.
                if (this.suspension != null)
                {
                    Gizmos.color = Color.red;
                    Utils.DrawGizmosArrow(position, position + ForceScaleFactor * this.suspension.lastSuspensionForce);

                    Gizmos.color = Color.blue;
                    Utils.DrawGizmosArrow(raycastHit.point, raycastHit.point + ForceScaleFactor * lastFwdForce);

                    Gizmos.color = Color.green;
                    Utils.DrawGizmosArrow(raycastHit.point, raycastHit.point + ForceScaleFactor * lastSideForce);

                    Gizmos.color = Color.magenta;
                    Gizmos.DrawCube(suspension.lastPredictedSuspForcePos, new Vector3(0.25f, 0.25f, 0.25f));
                    Utils.DrawGizmosArrow(suspension.lastPredictedSuspForcePos, suspension.lastPredictedSuspForcePos + ForceScaleFactor * suspension.lastPredictedSuspForce);
                }
            }
        }

        /// <summary>
        /// Needs Init, because it dereferences suspension. All three arrows start at the transform
        /// position rather than at the contact point.
        /// </summary>
        public void RenderWheelForces()
        {
            Shared.DebugInfo.DrawHelper.DrawArrow(position, position + suspension.lastSuspensionForce * ForceScaleFactor, new Color(1.0f, 1.0f, 0.0f, 1.0f));
            Shared.DebugInfo.DrawHelper.DrawArrow(position, position + lastFwdForce * ForceScaleFactor, new Color(0.0f, 0.0f, 1.0f, 1.0f));
            Shared.DebugInfo.DrawHelper.DrawArrow(position, position + lastSideForce * ForceScaleFactor, new Color(1.0f, 0.0f, 0.0f, 1.0f));
        }

        /// <summary>
        /// Shows this tick's slips (forwardSlip and sidewaysSlip), not the last-tick values that
        /// the public properties report.
        /// </summary>
        public void DrawWheelInfo(Vector2 pos)
        {
            DrawSuspensionState(pos);

            DebugInfo.DrawHelper.DrawText(string.Format("Fwd Slip = {0:0.00}\nSide Slip = {1:0.00}\nSuspension = ({2:0.0}, {3:0.0}, {4:0.0})",
                                                        forwardSlip, sidewaysSlip, suspension.lastSuspensionForce.x, suspension.lastSuspensionForce.y, suspension.lastSuspensionForce.z),
                                     pos + new Vector2(-0.025f, -0.115f));

            // Draw ABS label
            Color col = absActive ? Color.red : Color.gray;
            DebugInfo.DrawHelper.DrawText("ABS", pos + new Vector2(0.05f, -0.05f), col);
        }

        /// <summary>
        /// Draws a vertical bar 0.1 screen units long, with the top of travel at pos and the bottom
        /// below it, plus marks for the rest position and the current wheel position.
        /// </summary>
        protected void DrawSuspensionState(Vector2 pos)
        {
            // Draw the suspension line
            Vector2 altPos          = new Vector2(pos.x, pos.y + -0.1f);
            Vector2 borderOffset    = new Vector2(0.01f, 0.0f);
            DebugInfo.DrawHelper.DrawLine2D(pos, altPos, Color.white);
            DebugInfo.DrawHelper.DrawLine2D(pos - borderOffset, pos + borderOffset, Color.white);
            DebugInfo.DrawHelper.DrawLine2D(altPos - borderOffset, altPos + borderOffset, Color.white);

            // Draw the current wheel position
            float wheelPosFactor    = (suspension.displacement - suspensionSpring.upperPos) / (suspensionSpring.lowerPos - suspensionSpring.upperPos);
            // Needs car to be set, because the rest mark comes from the car's default rest factor.
            Vector2 restMarkPos     = new Vector2(pos.x, pos.y + car.defaultSuspensionRestPosFactor * -0.1f);
            DebugInfo.DrawHelper.DrawLine2D(restMarkPos - 2.0f * borderOffset, restMarkPos + 2.0f * borderOffset, new Color(1.0f, 1.0f, 0.0f, 0.7f)); // Draw the default suspension position
            Vector2 wheelMarkPos    = new Vector2(pos.x, pos.y + wheelPosFactor * -0.1f);
            DebugInfo.DrawHelper.DrawLine2D(wheelMarkPos - 2.0f * borderOffset, wheelMarkPos + 2.0f * borderOffset, Color.red);
        }
        
        /// <summary>
        /// Prepare the wheel to be simulated.
        /// </summary>
        public virtual void Init()
        {
            // Makes Init idempotent, so Start and any earlier caller cannot add a second
            // SphereCollider.
            if (initialized) return;

            gameObject.layer            = LayerMask.NameToLayer("Wheels");

            // cache friction curves to provide wheel editor changes
            forwardFrictionCurve        = new WheelSlipFrictionCurve(forwardFriction);
            sidewaysFrictionCurve       = new WheelSlipFrictionCurve(sidewaysFriction);

            // update wheel physics & properties
            this.wheelInertiaTensor     = 0.5f * this.wheelMass * this.radius * this.radius;

            // Stops at the first ancestor, including this object, that has a Car. The loop does
            // not run when Vehicle was already assigned.
            for (Transform t = transform; t != null && car == null; t = t.parent)
            {
                car = t.GetComponent<Car>();
            }
            // Initialize some internal attributes
            suspension                  = new Suspension(this);

            // Introduce a collider in the vehicle wheel.
            sphereCol                   = gameObject.AddComponent<SphereCollider>();
            sphereCol.radius            = radius;
            // Puts the collider centre at the top of the suspension travel in local space.
            sphereCol.center            = new Vector3(0, -suspension.Desc.upperPos, 0);
            if (wheelPhysicsMat != null)
            {
                sphereCol.material           = wheelPhysicsMat;
                sphereCol.sharedMaterial     = wheelPhysicsMat;
            }

            ticksSimulated              = 0;

            wheelsLayer                 = LayerMask.NameToLayer(Constants.Wheels);
            groundLayer                 = LayerMask.NameToLayer(Constants.Ground);
            // Shifting by NameToLayer("Default") assumes that layer exists. The ground bit is
            // added only when the named layer exists, because NameToLayer returns -1 for unknown
            // names.
            groundMask                  = (1 << LayerMask.NameToLayer("Default"));
            if (groundLayer >= 0) groundMask |= (1 << groundLayer);
            raycastMask                 = 0;
            // Builds the mask from every one of the 32 layers the physics matrix lets the wheels
            // layer collide with. Vehicle layers can be included, which is why IsValidCollider
            // filters the car's own colliders.
            for (int i = 0; i < 32; ++i)
            {
                if (!Physics.GetIgnoreLayerCollision(wheelsLayer, i))
                    raycastMask |= 1 << i;
            }
            // The testing mask includes hazards and ground, but not the vehicles.
            raycastNoVehiclesMask       = (LayerMask.GetMask(Constants.Default, Constants.Ground, Constants.ExternalEnvironment, Constants.Hazards));
            
            // Collects inactive child colliders too, so the car's own parts are never taken as
            // ground. The update methods dereference car and vehicleRigidBody, so a wheel must sit
            // under a Car.
            if (car != null)
            {
                vehicleRigidBody        = car.GetComponent<Rigidbody>();
                carColliders            = car.GetComponentsInChildren<Collider>(true);
            }

            initialized                 = true;
        }

        /// <summary>
        /// Reset the variables accessed in the update call, so we start fresh for a new update tick.
        /// </summary>
        public virtual void ResetUpdateAttribs()
        {
            // Saved before clearing. ForwardSlip and SidewaysSlip therefore keep reporting the
            // previous tick while this tick is being computed.
            lastForwardSlip         = this.forwardSlip;
            lastSidewaysSlip        = this.sidewaysSlip;

            forwardSlip             = 0.0f;
            sidewaysSlip            = 0.0f;
            // Cleared so an airborne tick, which skips the force calculation, reports no friction
            // force.
            lastFwdForce            = new Vector3(0.0f, 0.0f, 0.0f);
            lastSideForce           = new Vector3(0.0f, 0.0f, 0.0f);
            fwdForceMagnitude       = 0.0f;
            sideForceMagnitude      = 0.0f;
        }

        /// <summary>
        /// Simulate the behaviour of the wheel and suspension in this simulated step.
        /// </summary>
        public virtual void DoFixedUpdate(float dt)
        {
            ticksSimulated++;

            ResetUpdateAttribs();
            
            // Must come before the raycast, which is built from the cached position and up.
            UpdateCachedAttribs(dt);

            // A broken wheel skips the raycast, so isGrounded and raycastHit keep their values
            // from the last tick before it broke.
            if (isBroken)
            {
                UpdateBrokenWheel(dt);
            }
            else
            {
                // Order matters. The raycast sets isGrounded and raycastHit, the suspension reads
                // them, ground velocity is read at the hit point, angular velocity follows the
                // ground and then torque, and the forces use the slip that results.
                DoWheelRaycast();

                suspension.UpdateAsync(dt, raycastHitSuccess, raycastHit);

                CalculateWheelGroundVelocity();
                CalculateGroundVelocities();
                AdaptAngularVelocityToGroundSpeed(dt);
                UpdateWheelRPM(dt);
                ApplyWheelForces(dt);

                if (useRoadCurvaturePrediction)
                {
                    UpdateRoadCurvaturePredictionSuspension(dt);
                }
            }
        }

        public virtual void UpdateCachedAttribs(float dt)
        {
            deltaTime = dt;
            position = transform.position;
            rotation = transform.rotation;
            up = transform.up;
            forward = transform.forward;
            right = transform.right;
        }

        /// <summary>
        /// Returns isGrounded. The WheelHit holds the current tick's slips, and its force field is
        /// only the magnitude of the forward friction force.
        /// </summary>
        public virtual bool GetGroundHit(out WheelHit wheelHit)
        {
            wheelHit                = default(WheelHit);

            wheelHit.collider       = raycastHit.collider;
            wheelHit.point          = raycastHit.point;
            wheelHit.normal         = groundNormal;

            wheelHit.forwardDir     = forward;
            wheelHit.forwardSlip    = forwardSlip;

            wheelHit.sidewaysDir    = right;
            wheelHit.sidewaysSlip   = sidewaysSlip;
            wheelHit.force          = lastFwdForce.magnitude;

            return isGrounded;
        }

        /// <summary>
        /// Updates both the inspector descriptors, which UpdateABS reads, and the live curves, so
        /// the change applies from the next force calculation.
        /// </summary>
        public void SetFrictionCurves(WheelSlipFrictionCurveDesc fwdFrictionCurveDesc, WheelSlipFrictionCurveDesc sideFrictionCurveDesc)
        {
            forwardFriction     = fwdFrictionCurveDesc;
            sidewaysFriction    = sideFrictionCurveDesc;

            forwardFrictionCurve.desc   = fwdFrictionCurveDesc;
            sidewaysFrictionCurve.desc  = sideFrictionCurveDesc;
        }

        #region Multithread handling
        /// <summary>
        /// Prepare the wheel for multithreaded fixed update.
        /// It will do parts of the operations in the main thread, which are the raycast computation and the computation
        /// of the ground velocity, as it requires vehicle's data.
        /// </summary>
        public void PrepareForMultithreadFixedUpdate(float dt)
        {
            // Main-thread half of the threaded tick. It uses the cached position and up, so
            // UpdateCachedAttribs must already have run this tick, and it does not call
            // ResetUpdateAttribs.
            if (!isBroken)
            {
                DoWheelRaycastDoubleRaycast();
                CalculateWheelGroundVelocity();
            }
        }

        /// <summary>
        /// Calculate the ground velocity of the wheel, using the car's velocity.
        /// </summary>
        public void CalculateWheelGroundVelocity()
        {
            // Velocity of the body at the contact point, or at the wheel centre when airborne.
            // CalculateGroundVelocities ignores it when not grounded.
            if (isGrounded)
                wheelGroundVelocity     = vehicleRigidBody.GetPointVelocity(raycastHit.point);
            else
                wheelGroundVelocity     = vehicleRigidBody.GetPointVelocity(WheelPos);
        }

        /// <summary>
        /// Do multithread-safe fixed simulation tick for the wheel.
        /// This is done concurrently with other wheels' physics simulation updates.
        /// </summary>
        public static void DoMultithreadFixedUpdate(System.Object obj)
        {
            // Worker-side step. It reads only fields cached earlier on the main thread and leaves
            // all Rigidbody calls to DoSyncPostMultithreadFixedUpdate.
            WheelSim w      = obj as WheelSim;
            if (w.isBroken)
            {
                return;
            }

            // Time step stored by the last UpdateCachedAttribs call.
            float dt        = w.deltaTime;
            w.suspension.UpdateAsync(dt, w.raycastHitSuccess, w.raycastHit);
            w.CalculateGroundVelocities();
            w.AdaptAngularVelocityToGroundSpeed(dt);
            w.UpdateWheelRPM(dt);
        }

        public static void FinishMultithreadFixedUpdate(System.Object obj, Exception e)
        {
            WheelSim w  = obj as WheelSim;
            // Set even when the worker threw, so the main thread waiting on this flag still sees
            // the wheel as finished; the exception is only logged.
            w.finishedMultithreadFixedUpdate = true;
            if (e != null)
            {
                Logger.LogWarningFormat(LogChannels.Vehicles, "Error doing multithread update for a wheel: {0}", e.ToString());
            }
        }

        /// <summary>
        /// Do a fixed simulation tick for the wheel, assuming we are in the main thread and not we can perform synchronous tasks like raycasts, 
        /// debugging, logging, patching public shared attributes...
        /// </summary>
        public void DoSyncPostMultithreadFixedUpdate(float dt)
        {
            if (isBroken)
            {
                return;
            }

            // Force application uses Rigidbody calls and so runs here on the main thread, after
            // the worker has updated slips and angular velocity.
            ApplyWheelForces(dt);

            if (useRoadCurvaturePrediction)
            {
                UpdateRoadCurvaturePredictionSuspension(dt);
            }
        }
        #endregion // Multithread handling

        #region Raycast management
        public virtual void DoWheelRaycast()
        {
            float normalRaycastDist;
            // Uses raycastMask, which can hit other vehicles; IsValidRaycastHit rejects the car's
            // own colliders.
            RaycastCommand cmd              = this.PrepareRaycastCommand(out normalRaycastDist);

            // If it is very likely that we are not going to find any object, minimize the amount of work done by doing a ray-plane intersection and checking if it is reasonably close.
            if (MustDoNormalRaycast())
            {
                // Do a raycast normally
                int numHits                     = Physics.RaycastNonAlloc(cmd.from, cmd.direction, cacheHits, cmd.distance, cmd.layerMask, QueryTriggerInteraction.Ignore);
                float closestHitDist            = GetClosestRaycastHit(normalRaycastDist, numHits);
                lastHitCollider                 = raycastHit.collider;
                // raycastHit can still hold the previous tick's hit when nothing valid was found.
                // AnalyzeRaycastResults clears it, because closestHitDist is then float.MaxValue.
                raycastHitSuccess               = raycastHit.collider != null;

                lastHitPoint                    = raycastHit.point;
                lastHitNormal                   = raycastHit.normal;

                AnalyzeRaycastResults(closestHitDist, cmd.distance);
            }
            else
            {
                // Emulate the raycast: calculate the intersection point using the last known plane. Useful when nothing is below us.
                Ray r                           = new Ray(cmd.from, cmd.direction);
                float intersectionDist;
                lastHitPoint                    = MathUtils.RayPlaneIntersection(r, this.lastHitNormal, this.lastHitPoint, out intersectionDist);
                FillRaycastHit(lastHitPoint, this.lastHitNormal, intersectionDist, ref raycastHit);
                raycastHitSuccess               = intersectionDist >= 0.0f && intersectionDist <= cmd.distance;
                float closestHitDist;
                if (raycastHitSuccess)
                    closestHitDist              = intersectionDist;
                else
                {
                    lastHitCollider             = null;
                    closestHitDist              = float.MaxValue;
                }

                AnalyzeRaycastResults(closestHitDist, cmd.distance);
            }
        }

        /// <summary>
        /// Casts twice: once with the collision-matrix mask and once with the fixed environment
        /// mask. With only two hit slots, rejected colliders can fill the first buffer and hide the
        /// ground below them.
        /// </summary>
        public virtual void DoWheelRaycastDoubleRaycast()
        {
            float normalRaycastDist;
            RaycastCommand cmdNormal            = this.PrepareRaycastCommand(out normalRaycastDist);
            RaycastCommand cmdNoVeh             = PrepareRaycastCommandNoVehicles();
                
            int numHitsNormal                   = Physics.RaycastNonAlloc(cmdNormal.from, cmdNormal.direction, cacheHits, cmdNormal.distance, cmdNormal.layerMask, QueryTriggerInteraction.Ignore);
            int numHitsNoVehicles               = Physics.RaycastNonAlloc(cmdNoVeh.from, cmdNoVeh.direction, cacheNoVehicleHits, cmdNoVeh.distance, cmdNoVeh.layerMask, QueryTriggerInteraction.Ignore);

            float bestDistToHit                 = float.MaxValue;
            for (int i = 0; i < numHitsNormal; ++i)
            {
                if (cacheHits[i].distance < bestDistToHit && IsValidRaycastHit(cacheHits[i].collider, cacheHits[i].distance, normalRaycastDist))
                {
                    bestDistToHit               = cacheHits[i].distance;
                    raycastHit                  = cacheHits[i];
                }
            }

            // Valid hits from the first ray are never farther than its length, so this is true
            // only when the first ray found no valid hit.
            if (bestDistToHit > cmdNormal.distance)
            {
                for (int i = 0; i < numHitsNoVehicles; ++i)
                {
                    if (cacheNoVehicleHits[i].distance < bestDistToHit && IsValidRaycastHit(cacheNoVehicleHits[i].collider, cacheNoVehicleHits[i].distance, normalRaycastDist))
                    {
                        bestDistToHit           = cacheNoVehicleHits[i].distance;
                        raycastHit              = cacheNoVehicleHits[i];
                    }
                }
            }
            // As in DoWheelRaycast, a stale hit left here is cleared by AnalyzeRaycastResults when
            // bestDistToHit stays float.MaxValue.
            raycastHitSuccess                   = raycastHit.collider != null;

            AnalyzeRaycastResults(bestDistToHit, cmdNormal.distance);
        }

        /// <summary>
        /// Reads one wheel's results from batched RaycastCommand output, where each command owns
        /// NumRaycastHitsCollected slots starting at startIndex. Here the no-vehicle hits are
        /// always checked and win only when closer.
        /// </summary>
        public void AnalyzeExternalDoubleRaycastResults(NativeArray<RaycastHit> normalResults, NativeArray<RaycastHit> noVehResults, int startIndex, float normalRaycastDist, float totalRaycastDist)
        {
            float bestDistToHit                 = float.MaxValue;
            for (int i = startIndex; i < startIndex + NumRaycastHitsCollected; ++i)
            {
                // A null collider marks the end of the hits for this command within its slots.
                if (normalResults[i].collider == null)
                    break;
                if (normalResults[i].distance < bestDistToHit)
                {
                    if (IsValidRaycastHit(normalResults[i].collider, normalResults[i].distance, normalRaycastDist))
                    {
                        bestDistToHit           = normalResults[i].distance;
                        raycastHit              = normalResults[i];
                    }
                }
            }

            for (int i = startIndex; i < startIndex + NumRaycastHitsCollected; ++i)
            {
                if (noVehResults[i].collider == null)
                    break;
                if (noVehResults[i].distance < bestDistToHit)
                {
                    if (IsValidRaycastHit(noVehResults[i].collider, noVehResults[i].distance, normalRaycastDist))
                    {
                        bestDistToHit           = noVehResults[i].distance;
                        raycastHit              = noVehResults[i];
                    }
                }
            }
            raycastHitSuccess                   = raycastHit.collider != null;

            AnalyzeRaycastResults(bestDistToHit, totalRaycastDist);
        }

        protected bool MustDoNormalRaycast()
        {
            // Do it every time for the moment, the large part of the optimizations is being able to them in multiple threads and not in the main one interfering with Unity physics.
            return true;
        }

        protected RaycastCommand PrepareRaycastCommand(out float normalRaycastDist)
        {
            return PrepareRaycastCommand(this.position, this.up, this.radius, this.suspensionSpring.lowerPos, this.suspensionSpring.upperPos, this.isGrounded, this.raycastMask, out normalRaycastDist);
        }

        /// <summary>
        /// Uses the same geometry as the normal ray, so the returned normalRaycastDist is not
        /// needed.
        /// </summary>
        protected RaycastCommand PrepareRaycastCommandNoVehicles()
        {
            float discard;
            return PrepareRaycastCommand(this.position, this.up, this.radius, this.suspensionSpring.lowerPos, this.suspensionSpring.upperPos, this.isGrounded, this.raycastNoVehiclesMask, out discard);
        }

        /// <summary>
        /// Prepare a wheel raycast so that it can be done in asynchronous mode, either using threads or Unity's job system.
        /// </summary>
        public static RaycastCommand PrepareRaycastCommand(Vector3 pos, Vector3 up, float radius, float suspensionLowerPos, float suspensionUpperPos, bool isGrounded, int raycastMask, out float normalRaycastDist)
        {
            // The suspension raycast starts at the bottom of the wheel and has a certain length determined by the range of motion of the suspension.
            Vector3 direction               = -up;
            // The margin follows the previous tick's grounded state, because isGrounded is updated
            // only after the ray is analysed.
            float extraMargin               = isGrounded ? ExtraMarginRaycastGrounded : ExtraMarginRaycastNotGrounded;
            float suspensionTotalHeight     = suspensionLowerPos - suspensionUpperPos;
            // With upperPos 0.1, lowerPos 0.5 and radius 0.25: height 0.4, normalRaycastDist 0.9,
            // and total length 1.4 when grounded or 2.4 when airborne.
            normalRaycastDist               = suspensionTotalHeight + 2.0f * radius; // This makes it possible for the wheel not to be grounded if the spring is fully expanded
            float dist                      = normalRaycastDist + extraMargin;

            // Starts one radius above the wheel centre at the top of travel. In the example above
            // that is 0.15 above pos, and a 0.9 ray ends at the wheel bottom at full extension
            // (pos − 0.75·up).
            Vector3 origin                  = pos + (radius - suspensionUpperPos) * up;
            return new RaycastCommand(origin, direction, dist, raycastMask, NumRaycastHitsCollected);
        }

        /// <summary>
        /// The job system can leave the closest ray-cast hit unprocessed if an extra-margin bigger than the expected raycast distance has elapsed. Unless you wrote a very clever job, of course.
        /// So we call this method to find out the raycast result from those hits.
        /// </summary>
        public float GetClosestRaycastHit(float normalRaycastDist, int numHits)
        {
            float closestHitDist            = float.MaxValue;
            for (int i = 0; i < numHits; ++i)
            {
                if (cacheHits[i].distance < closestHitDist && IsValidRaycastHit(cacheHits[i].collider, cacheHits[i].distance, normalRaycastDist))
                {
                    closestHitDist          = cacheHits[i].distance;
                    raycastHit              = cacheHits[i];
                }
            }
            return closestHitDist;
        }

        private void FillRaycastHit(Vector3 pos, Vector3 normal, float dist, ref RaycastHit hit)
        {
            hit.point                       = pos;
            hit.normal                      = normal;
            hit.distance                    = dist;
        }

        /// <summary>
        /// If a wheel collides against a different vehicle, rather than the floor, we want to ignore it so that any other objects that might be underneath are considered to determine the floor,
        /// and the wheel does not behave as expected.
        ///
        /// Also, we ignore simulated vehicles in our raycasts.
        /// </summary>
        public bool IsValidRaycastHit(Collider collider, float distance, float normalRaycastDist)
        {
            return IsValidCollider(collider) && (distance < normalRaycastDist || collider.gameObject.layer == groundLayer);
        }

        /// <summary>
        /// Set the wheel state after a wheel raycast has been processed.
        /// </summary>
        public virtual void AnalyzeRaycastResults(float closestHitDist, float raycastDist)
        {
            // Keeps the previous state for LastIsGrounded and for choosing the next raycast
            // margin.
            lastIsGrounded = isGrounded;
            // Compared against the full ray length including the margin, not against
            // normalRaycastDist.
            isGrounded = closestHitDist <= raycastDist;
            // Taken before the reset below, so an airborne tick keeps the normal that raycastHit
            // held on entry.
            this.groundNormal = raycastHit.normal;

            if (!isGrounded)
            {
                this.raycastHit = default(RaycastHit);
                raycastHitSuccess = false;
            }
        }

        protected virtual bool IsValidCollider(Collider collider)
        {
            // Does a linear search over all of the car's colliders for every hit tested.
            int carColliderIndex            = carColliders != null ? Array.IndexOf(carColliders, collider) : -1;
            return collider != null && !collider.isTrigger && carColliderIndex < 0;
        }
        #endregion // Raycast management

        /// <summary>
        /// Inputs are in rpm and stored in rad/s: 6000 rpm becomes about 628.3 rad/s.
        /// </summary>
        public void SetMinMaxRPM(float minRPM, float maxRPM)
        {
            this.minAngularVel = minRPM * RPMToRadFactor;
            this.maxAngularVel = maxRPM * RPMToRadFactor;
        }

        /// <summary>
        /// Projects the contact velocity onto the wheel's own forward and right axes; the part
        /// along up is dropped. Forward 3 and side 4 give a total of 5.
        /// </summary>
        public void CalculateGroundVelocities()
        {
            if (isGrounded)
            {
                groundFwdSpeed              = Vector3.Dot(wheelGroundVelocity, forward);
                groundSideSpeed             = Vector3.Dot(wheelGroundVelocity, right);

                totalGroundSpeed            = Mathf.Sqrt(groundFwdSpeed * groundFwdSpeed + groundSideSpeed * groundSideSpeed);
            }
            else
            {
                groundFwdSpeed              = 0.0f;
                groundSideSpeed             = 0.0f;
                totalGroundSpeed            = 0.0f;
            }
        }

        public void UpdateWheelRPM(float dt)
        {
            // Linear damping capped at the current speed, so it can slow the wheel but never
            // reverse it. At 100 rad/s, damping 0.01 and dt 0.02, it removes 0.02 rad/s.
            float angularDampingThisFrame = angularDamping * angularVelocity * dt;
            if (angularVelocity >= 0.0f)
                angularDampingThisFrame     = Mathf.Min(angularVelocity, angularDampingThisFrame);
            else
                angularDampingThisFrame     = Mathf.Max(angularVelocity, angularDampingThisFrame);

            angularVelocity                 -= angularDampingThisFrame;

            // Apply angular acceleration from motor torque
            float angularAcc                = motorTorque / wheelInertiaTensor;
            angularVelocity                 += angularAcc * dt;

            float torqueClampedAngVel       = Mathf.Clamp(angularVelocity, minAngularVel, maxAngularVel);

            float maxAngularVelThisFrame    = maxAngAccelToAdaptToGroundSpeed * dt;

            // The pull back into the RPM limits is capped at maxAngAccelToAdaptToGroundSpeed·dt.
            // At 700 rad/s, with a limit of 628.3, acceleration 200 and dt 0.02, the wheel drops
            // only 4 to 696.
            float angularVelChange          = torqueClampedAngVel - angularVelocity;
            angularVelChange                = Mathf.Clamp(angularVelChange, -maxAngularVelThisFrame, maxAngularVelThisFrame);
                                                
            angularVelocity                 += angularVelChange;
            
            // Brake torque 500 with inertia 1.5625 and dt 0.02 removes 6.4 rad/s. The cap below
            // stops the wheel at zero instead of spinning it backwards.
            float brakesAngularDampingThisFrame = (absBrakeMultiplier * brakeTorque + handBrakeTorque) / wheelInertiaTensor * dt;
            if (angularVelocity >= 0.0f)
                brakesAngularDampingThisFrame   = Mathf.Min(angularVelocity, brakesAngularDampingThisFrame);
            else
                brakesAngularDampingThisFrame   = Mathf.Max(angularVelocity, -brakesAngularDampingThisFrame);
            angularVelocity                 -= brakesAngularDampingThisFrame;
        }

        /// <summary>
        /// Runs before UpdateWheelRPM, so the ground pulls the wheel first and torques act on the
        /// result. It leaves angularVelocity unchanged when airborne.
        /// </summary>
        public void AdaptAngularVelocityToGroundSpeed(float dt)
        {
            if (!isGrounded)
            {
                isSkidding              = false;
                return;
            }
            this.groundAngVel           = groundFwdSpeed / radius;
            float groundAngVelMinusCurr = groundAngVel - angularVelocity;
            float groundAngVelChangeToApply = maxAngAccelToAdaptToGroundSpeed * dt;
            // At 10 m/s and radius 0.25, groundAngVel is 40. With a cap of 4 per step, a wheel at
            // 38 snaps to 40 and is not skidding, while a wheel at 30 is skidding and only moves
            // to 34.
            isSkidding                  = Mathf.Abs(groundAngVelMinusCurr) > groundAngVelChangeToApply;
            if (!isSkidding)
            {
                // Wheel has roughly the same angular velocity as the ground below it
                angularVelocity             = groundAngVel;
                return;
            }

            groundAngVelMinusCurr       = Mathf.Clamp(groundAngVelMinusCurr, -groundAngVelChangeToApply, groundAngVelChangeToApply);

            angularVelocity             += groundAngVelMinusCurr;
        }

        protected Vector3 CalculateForwardForce(float dt)
        {
            Vector3 fwdForce            = new Vector3(0.0f, 0.0f, 0.0f);

            float absFwdSpeed           = Mathf.Abs(groundFwdSpeed);
            if (absFwdSpeed < SlowFwdSpeed)
                absFwdSpeed             = SlowFwdSpeed;
            // The denominator is at least SlowFwdSpeed. ω·r = 12 against v = 10 gives slip 0.2,
            // and at v = 2 the same gap of 2 still gives 0.2 rather than 1, which keeps slip
            // bounded near standstill.
            forwardSlip                 = (this.angularVelocity * radius - groundFwdSpeed) / absFwdSpeed;

            float carMassOnSpring       = suspension.Desc.carMassOnSpring;
            float fwdMagnitudeSign      = Mathf.Sign(forwardSlip);
            // The curve result is scaled by the car mass carried on this spring. The sign comes
            // from the slip, so spinning faster than the ground pushes the car forward.
            float fwdMagnitudeUnsigned  = forwardFrictionCurve.Get(forwardSlip, carMassOnSpring);
            fwdForceMagnitude           = fwdMagnitudeSign * fwdMagnitudeUnsigned;

            fwdForce                    = fwdForceMagnitude * forward;
            return fwdForce;
        }

        protected Vector3 CalculateSidewaysForce(float dt)
        {
            Vector3 sideForce           = new Vector3(0.0f, 0.0f, 0.0f);
            // Leaves sidewaysSlip at the zero set by ResetUpdateAttribs when there is no sideways
            // motion.
            if (Mathf.Abs(groundSideSpeed) < Mathf.Epsilon) return sideForce;

            // Calculate max deacceleration force we can apply this iteration and use it to cap effective force.
            float maxSideForce          = float.MaxValue;
            if (dt > Mathf.Epsilon)
            {
                // Applied for dt to the whole vehicle mass, this force removes at most a quarter
                // of the sideways speed. With mass 1200, side speed 2 and dt 0.02 it is 30000.
                maxSideForce            = Mathf.Abs(groundSideSpeed * vehicleRigidBody.mass) / (4 * dt);
            }

            // The forward speed used is kept within 10–40 m/s. Side speed 2 gives slip 0.2 at 5
            // m/s forward and 0.05 at 60 m/s, so slip, and with it grip, drops at high speed.
            float clampedSpeed          = Mathf.Clamp(Mathf.Abs(groundFwdSpeed), SlowFwdSpeed, FastFwdSpeed);
            sidewaysSlip                = Mathf.Abs(groundSideSpeed / clampedSpeed);

            // The force opposes the sideways motion.
            float sideMagnitudeSign     = -Mathf.Sign(groundSideSpeed);
            float carMassOnSpring       = suspension.Desc.carMassOnSpring;
            sideForceMagnitude          = sidewaysFrictionCurve.Get(sidewaysSlip, carMassOnSpring);

            // Now cap the force value to the max deceleration force to exactly compensate sideways speed.
            sideForceMagnitude          = Mathf.Min(sideForceMagnitude, maxSideForce);
            sideForceMagnitude          *= sideMagnitudeSign;

            sideForce                   = sideForceMagnitude * right;
            return sideForce;
        }

        public virtual void UpdateBrokenWheel(float dt)
        {
            suspension.UpdateBrokenWheel(dt);
            // Spins the wheel down by up to maxAngAccelToAdaptToGroundSpeed·dt and never below
            // zero: 10 rad/s with 200·0.02 becomes 6.
            angularVelocity             = Mathf.Max(0.0f, angularVelocity - maxAngAccelToAdaptToGroundSpeed * dt);
        }

        public void ApplyWheelForces(float dt)
        {
            // Needs car and its gearbox. The suspension force stored by the Suspension update
            // earlier this tick is applied in both grounded branches.
            if (isGrounded)
            {
                Gearbox gearbox             = car.gearbox;
                Vector3 carHorVelocity      = vehicleRigidBody.velocity;
                carHorVelocity.y            = 0.0f;
                float carHorSpeedSqr        = carHorVelocity.sqrMagnitude;
                // Friction is applied unless the gearbox forces no gear while the horizontal speed
                // is 1 m/s or less; in that case the whole body's velocity is set to zero instead.
                if (!gearbox.ForceNoGear || carHorSpeedSqr > 1.0f)
                {
                    lastFwdForce            = CalculateForwardForce(dt);
                    lastSideForce           = CalculateSidewaysForce(dt);
                    Vector3 wheelFwdForce   = lastFwdForce + lastSideForce;
                    Vector3 forceCenter     = raycastHit.point;
                    // Splits the friction force. With wheelForceOnCenterOfMass 0.3, 70% acts at
                    // the contact point and makes torque, and 30% acts through the centre of mass
                    // with no torque.
                    Vector3 forceFwdPoint   = (1.0f - car.wheelForceOnCenterOfMass) * wheelFwdForce;
                    Vector3 forceCenterOfMass = car.wheelForceOnCenterOfMass * wheelFwdForce;
                    vehicleRigidBody.AddForceAtPosition(forceFwdPoint, forceCenter, ForceMode.Force);
                    vehicleRigidBody.AddForce(forceCenterOfMass, ForceMode.Force);
                    suspension.ApplySuspensionForce(suspension.lastSuspensionForce);

                    // Runs after this tick's UpdateWheelRPM, so the multiplier it sets is used
                    // from the next tick.
                    UpdateABS(dt);
                }
                else
                {
                    vehicleRigidBody.velocity   = new Vector3(0.0f, 0.0f, 0.0f);
                    suspension.ApplySuspensionForce(suspension.lastSuspensionForce);
                }
            }
            else
            {
                // Airborne wheels drop ABS, so braking is at full strength once they land.
                absActive                       = false;
                absBrakeMultiplier              = 1.0f;
            }
        }

        /// <summary>
        /// Starts each call from no ABS and a multiplier of 1, so ABS stays active only while its
        /// conditions keep holding.
        /// </summary>
        protected void UpdateABS(float dt)
        {
            absActive                   = false;
            absBrakeMultiplier          = 1.0f;
            if (!car.isABSEnabled)
                return;

            // This is a bit counterintuitive: don't activate ABS when hand brake used, otherwise when the drift starts with a handbrake, the ABS will interfere and it will start braking.
            // But we resolve that by setting the multiplier to one. If for example we press handbrake with a wheel just before activating ABS, the effect should be to lock the wheel
            // even if the handbrake were not used.
            if (brakeTorque > 0.0f && Mathf.Abs(groundFwdSpeed) > SlowFwdSpeed && !car.drifting)
            {
                float slip              = Mathf.Abs(forwardSlip);
                // Maps slip between extremumSlip and asymptoteSlip onto 0..1. With 0.2 and 0.8, a
                // slip of 0.5 gives 0.5, which the car's curve turns into the brake multiplier.
                if (slip > forwardFriction.extremumSlip)
                {
                    absActive           = true;
                    float d             = (slip - forwardFriction.extremumSlip) / (forwardFriction.asymptoteSlip - forwardFriction.extremumSlip);

                    d                   = Mathf.Clamp01(d);
                    absBrakeMultiplier  = car.absTorqueMultiplierCurve.Evaluate(d);
                }
            }
        }

        public void UpdateRoadCurvaturePredictionSuspension(float dt)
        {
            // Ramps from 0 to 1 over the car's speed window: with 60 and 120 km/h limits, 90 km/h
            // gives 0.5, and below 60 nothing happens.
            float predFactor                = Mathf.Clamp01((Utils.MsToKmh(car.GroundSpeed) - car.minSpeedToDoRoadCurvaturePredKmh) / (car.speedForMaxRoadCurvaturePredKmh - car.minSpeedToDoRoadCurvaturePredKmh));
            if (predFactor > 0.0f && vehicleRigidBody != null)
            {
                // Shifts the wheel by the car's linear motion for this step only; rotation over
                // the step is not included.
                Vector3 nextCarPosThisTickWithoutQuatDelta  = car.Velocity * dt;

                Vector3 predictedWheelPos   = position + nextCarPosThisTickWithoutQuatDelta;
                const float extraMargin     = 0.5f;
                // Same ray geometry as the wheel raycast with a fixed 0.5 margin, but it is cast
                // only against groundMask.
                float rayLength             = suspensionSpring.lowerPos - suspensionSpring.upperPos + 2.0f * radius + extraMargin;
                int numHits                 = Physics.RaycastNonAlloc(predictedWheelPos + (radius - suspensionSpring.upperPos) * up, -up, 
                                                                      predRaycastHits, rayLength, groundMask, QueryTriggerInteraction.Ignore);
                if (numHits > 0)
                {
                    RaycastHit rayHit           = predRaycastHits[0];
                    // The non-allocating raycast does not return hits in distance order, so the
                    // closest one is picked by hand.
                    for (int i = 1; i < numHits; ++i)
                    {
                        if (predRaycastHits[i].distance < rayHit.distance)
                        {
                            rayHit              = predRaycastHits[i];
                        }
                    }

                    float forceFactor           = predFactor * car.roadCurvaturePredMaxForceFactor;
                    bool rayHitSuccess          = rayHit.collider != null;
                    // The force is scaled by predFactor times the car's maximum factor. It is
                    // applied at the position the Suspension reports in lastPredictedSuspForcePos
                    // after this call.
                    Vector3 suspForce           = suspension.CalculateSuspensionForceForPrediction(rayHitSuccess, rayHit, dt, forceFactor);

                    vehicleRigidBody.AddForceAtPosition(suspForce, suspension.lastPredictedSuspForcePos);
                }
            }
        }
        #endregion // Methods
    }
}
