/*
 * Simulates a car on a Unity rigidbody and drives its wheels, drift handling and debug overlays.
 * Unity callbacks forward to the Do* methods. Init builds the wheels, engine, gearbox and centre
 * of mass. Each physics tick, DoFixedUpdate snapshots the transform into cached fields and reads
 * the rigidbody's velocities. It then runs ground detection, gravity, drag, angular drag, tyre
 * friction, drift state, steering and throttle in a fixed order, each step writing shared fields
 * that later steps read. ApplyMultithreadForces pushes the results onto the rigidbody and
 * SyncTriggerEvents raises the drift events, while Update handles wheel spin, skidmarks, centre of
 * mass and input polling.
 */
using UnityEngine;
using System;
using System.Runtime.CompilerServices;

using Shared.Maths;
using Shared.DebugInfo;

namespace Shared.Vehicle
{
    /// <summary>
    /// A class that encapsulates a car.
    /// This is, it has an engine and a gearbox, and it simulates whether it moves forwards or backwards because parts of the engine move forwards or backwards in turn, whether the rear wheels move forwards or backwards when drifting and others.
    /// The TL;DR is: read initial function comments, specially <see cref="DoFixedUpdate(float)"/> which is the one actually containing the core of the calculations done to apply forces, etc.
    /// </summary>
    public class Car : DebugRenderObj
    {
        /// <summary>
        /// Chooses the driven axle. SetupWheel makes front wheels drive wheels for FwdWheelsDrive
        /// or AllWheelsDrive, and rear wheels for RearWheelsDrive or AllWheelsDrive. Count is a
        /// trailing sentinel; with it no wheel drives.
        /// </summary>
        public enum DriveWheelsType
        {
            FwdWheelsDrive = 0,
            RearWheelsDrive,
            AllWheelsDrive,

            Count
        }

        /// <summary>
        /// Indexes accelTimes and reachedVels, whose lengths come from Count. ResetStats clears
        /// every slot and DebugRenderAccelTimes prints the three tracked entries.
        /// </summary>
        private enum AccelTimesToTrack
        {
            Accel0To100 = 0,
            Accel0To150,
            Accel0To200,

            Count
        }

        /// <summary>
        /// Proportion of the mass used to calculate the sideways repel force applied when other vehicles that aren't on the ground collide with this vehicle
        /// </summary>
        public const float SidewaysRepelForceConstant = 0.01f;

        /// <summary>
        /// Proportion of the mass used to calculate the forward repel force applied when other vehicles that aren't on the ground collide with this vehicle
        /// </summary>
        public const float ForwardRepelForceConstant = 0.001f;
        
        /// <summary>
        /// Extra multiplier for repel forces from crashes for human players
        /// </summary>
        public const float HumanPlayerRepelForceFactor = 2.0f;

        /// <summary>
        /// Minimum time between landings to consider that a player is doing a jump and try to apply a landing boost
        /// </summary>
        public const float MinTimeBetweenLandingsToApplyBoost = 1.0f;

        /// <summary>
        /// Time after landing when the power up boost is applied
        /// </summary>
        public const float TimeToApplyLandingBoost = 0.2f;

        /// <summary>
        /// The maximum ground height to take into account when doing raycasts
        /// </summary>
        public const float MaxGroundHeight = 100.0f;

        #region fields

        #region public_fields
        // NOTE: If you change any of these parameters and you're using an already created car, you probably want to call the UpdateAfterUpgrades function.
        // Generic stuff
        protected Inputs.InputType inputType = Inputs.InputType.Keyboard;

        /// <summary>
        /// UpdateCenterOfMass maps the local roll angle into -180..180 and compares its absolute
        /// value with this. For example, a roll of 300 becomes -60, which exceeds 45, so the
        /// rigidbody switches to the collider-derived centre of mass.
        /// </summary>
        public float rollingAngleToUseRealCenterOfMassDegs = 45f;

        /// <summary>
        /// Optional. When set, its local position becomes the normal centre of mass in
        /// SetupCenterOfMass and its world position is the raycast origin used when airborne. When
        /// null, the rigidbody's own centre of mass is used for both.
        /// </summary>
        [Header("Generic Stuff")]
        public Transform centerOfMass = null;

        /// <summary>
        /// Handed unchanged to every WheelSim in CreateAndConfigureWheelSim.
        /// </summary>
        public PhysicMaterial wheelsPhysicMat = null;

        public DriveWheelsType tractionType = DriveWheelsType.FwdWheelsDrive;

        /// <summary>
        /// Index 0 is the left wheel and index 1 the right wheel. SetupWheelColliders reads both
        /// entries of each array and averages their positions, so each array needs two entries with
        /// transforms.
        /// </summary>
        public WheelVisualInfo[] frontWheels = new WheelVisualInfo[2];
        public WheelVisualInfo[] rearWheels = new WheelVisualInfo[2];

        /// <summary>
        /// Copied to rb.mass at setup and by UpdateAfterUpgrades. It also scales the suspension
        /// spring stiffness, the per-wheel mass and the drift lateral force.
        /// </summary>
        [Header("Basic Car Parameters")]
        public float mass = 1000.0f;
        /// <summary>
        /// Each wheel gets a quarter of this share of the mass: 0.25 * 0.2 * 1000 gives 50 per
        /// wheel.
        /// </summary>
        public float wheelsMassProportion = 0.2f;
        /// <summary>
        /// Multiplies the whole per-axis drag factor when no wheel touches the ground, replacing
        /// the steering and drifting adjustments for that tick.
        /// </summary>
        public float dragMultiplierWhenInAir = 0.1f;
        /// <summary>
        /// Replaces the rigidbody's computed inertia tensor once in SetupCenterOfMass.
        /// </summary>
        public Vector3 intertiaTensor = new Vector3(900.0f, 1000.0f, 275.0f);

        [Header("Physics")]
        public Vector3 dragMultiplier = new Vector3(0.2f, 0.5f, 0.15f);
        /// <summary>
        /// Replaces the x and z drag factors when the car moves backwards in local space while the
        /// gearbox is not in a negative gear.
        /// </summary>
        public float backwardsDrag = 25.0f;
        /// <summary>
        /// Scales the drag factor vector while grounded and drifting. It is applied instead of the
        /// steering-time blend, which only runs when not drifting.
        /// </summary>
        public float dragMultiplierDriftingFactor = 0.5f;

        [Tooltip("Drag factor used when steering for a long time")]
        public Vector3 dragMultiplierWhenSteering = new Vector3(4.0f, 5.0f, 4.0f);
        [Tooltip("Time steering to use the maximum steering drag multiplier")]
        public float timeSteeringForMaxDrag = 1.0f;
        /// <summary>
        /// While drifting, lateral drag is scaled by a blend of this value and
        /// driftingMinDragLageralFactor. The blend moves towards this value as the slip angle
        /// approaches the ideal drift angle, or sits fully on it when the handbrake is held.
        /// </summary>
        public float handbrakeDragLateralFactor = 0.1f;
        public float driftingMinDragLageralFactor = 0.25f;

        [Tooltip("Angular drag per axis. We're apply this drag in a custom function but I'm not sure the Y axis is applied correctly")]
        public Vector3 angularDragFactor = new Vector3(15.0f, 40.0f, 15.0f);
        [Tooltip("Time steering necessary to go from the NoSteering angular drag to the Steering angular drag")]
        public float timeSteeringToChangeAngDrag = 0.5f;
        [Tooltip("Angular drag applied to the rigid body when not steering. Higher numbers mean the car is initially less movable when steering and that it goes back to the right direction when leaving a steering quickly")]
        public float normalAngularDragNoSteering = 10.0f;
        [Tooltip("Angular drag applied to the rigid body when steering. Should be 0 or very close.")]
        public float normalAngularDragSteering = 0.0f;
        [Tooltip("Angular drag applied to the rigid body when drifting. No matter whether you're steering or not. Should be low.")]
        public float driftingAngularDrag = 0.05f;

        /// <summary>
        /// Scales the corrective angular velocity built from the pitch (x) and roll (z) Euler
        /// angles when the car is tilted and only partly grounded.
        /// </summary>
        public Vector3 dampRotationFactor = new Vector3(0.1f, 0.0f, 0.5f);

        public float suspensionForceOnCenterOfMass;
        public float wheelForceOnCenterOfMass;

        [Tooltip("Extra gravity force applied to the car when it's in the air")]
        public float gravityFactorWhenInAir = 2.0f;
        [Tooltip("Height over the ground to apply the maximum gravity factor when in the air")]
        public float heightForMaxAirGravityFactor = 8.0f;

        [Tooltip("Spring constant to use to try to get the car to orientate towards the ground orientation when in the air")]
        public float inAirRollPitchSpringK = 25.0f;
        [Tooltip("Time in the air to use (0, 1, 0) for the ground normal instead of the current car up vector (which in turn affects the orientation in jumps)")]
        public float timeInAirToIgnorePrevUp = 0.2f;

        [Header("Suspension")]
        public float suspensionMinPos = -0.1f;
        public float suspensionMaxPos = 0.1f;
        /// <summary>
        /// Fraction of the travel that is not compressed at rest. The compression at rest is (1 -
        /// 0.5) * (0.1 - -0.1) = 0.1 m with the defaults.
        /// </summary>
        public float defaultSuspensionRestPosFactor = 0.5f;
        public float suspensionDamper = 5.0f;
        /// <summary>
        /// Share of the mass carried by the front axle: 0.35 * 1000 gives 350 front and 650 rear,
        /// and each wheel on an axle carries half of that.
        /// </summary>
        public float suspensionWeightDistributionFront = 0.35f;

        public float suspensionWheelInGroundForceFactor = 10.0f;

        [Header("Engine")]
        /// <summary>
        /// The engine which rpm gets calculated from the current forces applied on the wheels. It and the gearbox are the ones that control how much force is applied to each wheel
        /// </summary>
        public Engine engine;

        [Header("Gearbox")]
        /// <summary>
        /// The gearbox that controls how the maximum force given by the <see cref="engine"/> gets split between the wheels
        /// </summary>
        public Gearbox gearbox = new Gearbox();

        public GameObject brakeLights;
        [Header("Brakes")]
        public bool isABSEnabled = true;
        /// <summary>
        /// Multiplied by the brake pedal, or by throttle when the gearbox is in a negative gear,
        /// and applied to every wheel.
        /// </summary>
        public float brakeTorque = 6000.0f;
        /// <summary>
        /// Applied only to non-steering wheels, and only when ground speed is under 5 m/s with both
        /// pedals released.
        /// </summary>
        public float parkingBrakeTorque = 5000.0f;
        public AnimationCurve absTorqueMultiplierCurve = new AnimationCurve(new Keyframe[] { new Keyframe(0f, 1f, -3f, -3f), new Keyframe(1f, 0.01f, 0f, 0f) });
        public float timeForMaxHandBrakeTorque = 1.0f;
        /// <summary>
        /// Converted to m/s in SetupDrifting. Below that ground speed the handbrake neither zeroes
        /// the steering coefficient nor switches rear wheels to the handbrake friction curve.
        /// </summary>
        public float minGroundSpeedToDriftWithHandBrakeKmh = 100.0f;
        internal float minGroundSpeedToDriftWithHandBrake;

        [Header("Tyres")]
        public TyreConfig tyreConfig = new TyreConfig();

        [Header("Steering")]
        [Tooltip("The minimum turn angle for the wheels (which is used at high speeds)")]
        public float minimumTurn = 7.0f;
        [Tooltip("The maximum turn angle for the wheels (which is used at low speeds)")]
        public float maximumTurn = 14.0f;
        [Tooltip("The speed below which we use the maximum turn angle for the wheels")]
        public float speedForMaximumTurnKmh = 100.0f;
        [Tooltip("The speed above which we use the minimum turn angle for the wheels")]
        public float speedForMinimumTurnKmh = 400.0f;
        [Tooltip("This is the speed at which wheels turn not the turning speed for the car!")]
        public float wheelsTurningAngularVel = 180.0f;

        /// <summary>
        /// Maximum extra angle for the front wheels while drifting, signed by the drift side and
        /// scaled by driftingWheelsSteerTimer over timeDriftingForFullDriftingAngVel.
        /// </summary>
        public float wheelsExtraTurnWhenDrifting = 10.0f;

        public float visualTurningFactor = 2.0f;
        public float maxVisualTurnAngle = 20.0f;

        [Header("Road Curvature")]
        public float minSpeedToDoRoadCurvaturePredKmh = 50.0f;
        public float speedForMaxRoadCurvaturePredKmh = 125.0f;
        public float roadCurvaturePredMaxForceFactor = 0.5f;

        [Header("Drifting")]
        [Tooltip("Time applying the handbrake input to force a drift.")]
        public float timeHandbrakeToForceDrift = 0.1f;
        [Tooltip("Friction multiplier to apply when drifting")]
        public float tyreParamsDriftingFactor = 0.01f;
        [Tooltip("Time drifting to apply the full tyre friction factor")]
        public float timeDriftingToApplyTyreDriftingFactor = 0.1f;
        [Tooltip("Time drifting to apply full angular drift velocity. In between we interpolate between the angular velocity at the start of the drift. This parameter is a good candidate to modify when trying to improve or reduce the 'drifting skill' of a car")]
        public float timeDriftingForFullDriftingAngVel = 0.2f;
        [Tooltip("Time to go out of a drift back to normal angular velocities and frictions")]
        public float outOfDriftDuration = 0.2f;
        [Tooltip("The grip will remain almost 0 (tyreParamsDriftingFactor) until we start recovering it at this proportion out of the drift. Ie, if this variable is 0.5 and the outOfDriftDuration is 0.4, the first 0.2 seconds out of the drift the grip is the minimum and it interpolates from there on to the normal one")]
        public float outOfDriftPropToStartRecoveringGrip = 0.5f;
        [Tooltip("Maximum time after the last drift to consider we're trying to concatenate drifts and, thus, we should use speed up the full drift angular vel thing")]
        public float maxTimeAfterLastDriftToConcatenate = 0.4f;

        /// <summary>
        /// Converted to radians or m/s in SetupDrifting. When not drifting, the absolute slip angle
        /// must reach the minimum angle, steering must exceed 0.25 on the same side as the slip,
        /// and the ground speed must reach the minimum.
        /// </summary>
        public float minAngleToConsiderDriftingDegs = 15.0f;
        public float angleToStopDriftingDegs = 10.0f;
        public float minSpeedToConsiderDriftingKmh = 60f;

        /// <summary>
        /// Scales the cubic slip-angle polynomial in GetDriftVelAngleLateralForce, together with
        /// mass, into a lateral force in newtons.
        /// </summary>
        public float driftingLateralForceMassFactor = 35.0f;

        /// <summary>
        /// The forward drift force is this ratio times the absolute lateral base force times
        /// throttle, so with no throttle there is no forward push.
        /// </summary>
        public float driftingForwardForceRatio = 0.75f;
        /// <summary>
        /// The lateral drift force is multiplied by a blend between this and
        /// maxDriftingLateralForceFactor. The blend is driven by how much steering opposes the slip
        /// direction.
        /// </summary>
        public float minDriftingLateralForceFactor;
        public float maxDriftingLateralForceFactor = 2f;

        [Tooltip("Angle at which we consider that a vehicle that's going out of drift should be considered out of the drift (usually a low angle that indicates it's going in the direction it's moving)")]
        public float angleToConsiderOutOfDriftDegs = 2.0f;

        [Tooltip("Angular velocity to use when starting a drift but still under the min drift angle")]
        public float steerAngularVelForMinDriftAngle = 2.35619449019f;
        [Tooltip("Angular velocity to use when around the ideal drift angle")]
        public float steerAngularVelForBestDriftAngle = 1.57079f;
        [Tooltip("Angular velocity to use when around the max drift angle")]
        public float steerAngularVelForMaxDriftAngle = 0.7853982f;

        /// <summary>
        /// Used in degrees by ApplyDriftSteeringAngVel and in radians for the lateral drag blend.
        /// When steering has the same sign as the slip angle, the outwards angle replaces it in
        /// proportion to the steering amount.
        /// </summary>
        public float idealDriftAngleDegs = 45.0f;
        public float idealDriftAngleOutwardsDegs = 25.0f;
        /// <summary>
        /// Upper end of the slip-angle range over which the yaw target and the default drift
        /// steering are interpolated. Beyond it they stay at their last values.
        /// </summary>
        public float maxDriftAngleDegs = 80.0f;
        /// <summary>
        /// Default steering added at the ideal drift angle. It grows towards 1 at the minimum drift
        /// angle and falls to -0.5 at the maximum.
        /// </summary>
        public float defaultSteeringWhenDrifting = 0.5f;

        [Header("Crashes")]
        public float carToCarCollisionAngularDragFactor = 0.2f;
        public float carToCarCollisionAngularDragTimer = 0.5f;
        public float maxAngularVelForCrash = 6.28318548203f; // 360 degrees.

        [Header("Jumping")]
        [Tooltip("Vehicle is in the air for at least this amount of time to trigger a jump related stuff. Ie, trigger the Landing boost power up")]
        public float minTimeInAirToConsiderJump = 0.1f;
        #endregion

        #region private_fields
        // Non-public variables
        protected Vector3 gravity = new Vector3(0.0f, -9.8f, 0.0f);
        protected Vector3 gravityUp = new Vector3(0f, 1f, 0f);
        /// <summary>
        /// Gravity for the current tick, scaled up while airborne. It is added as an acceleration,
        /// so the car's mass does not change it.
        /// </summary>
        protected Vector3 gravityForce = new Vector3(0.0f, -9.8f, 0.0f);

        private bool initialized = false;
        /// <summary>
        /// Tells whether this component is already initialized
        /// </summary>
        public bool Initialized { get { return initialized; } }

        protected Rigidbody rb;

        // Wheels
        protected float frontWheelRadius = 0.4f;
        protected float rearWheelRadius = 0.4f;
        /// <summary>
        /// Fixed order: 0 front-left, 1 front-right, 2 rear-left, 3 rear-right. Debug layouts,
        /// ApplySteering and the four-wheel averaging rely on these indices.
        /// </summary>
        protected Wheel[] wheels = new Wheel[4];
        /// <summary>
        /// Built in SetupWheelFrictionCurve and rewritten every fixed tick in UpdateWheelsFriction.
        /// The forward curve goes to all wheels, steerSideways to front wheels, sideways to rear
        /// wheels, and handbrake replaces the sideways curve when handbrake or drift rules select
        /// it.
        /// </summary>
        protected WheelSlipFrictionCurveDesc forwardWheelFrictionCurve;
        protected WheelSlipFrictionCurveDesc sidewaysWheelFrictionCurve;
        protected WheelSlipFrictionCurveDesc steerSidewaysWheelFrictionCurve;
        protected WheelSlipFrictionCurveDesc handbrakeWheelFrictionCurve;
        protected int numWheelsOnGround = 0;
        /// <summary>
        /// Zero whenever a wheel is grounded. Otherwise it is the closest raycast hit distance
        /// below the centre of mass, or MaxGroundHeight when nothing is hit.
        /// </summary>
        protected float heightOverGround = 0.0f;
        /// <summary>
        /// Turn speed thresholds in m/s, recomputed from the km/h fields on each SetupWheel call.
        /// </summary>
        internal float speedForMaximumTurn;
        internal float speedForMinimumTurn;
        /// <summary>
        /// Midpoints of each axle's two wheels, stored in the car's local space.
        /// </summary>
        protected Vector3 frontWheelsAxisPos = new Vector3();
        protected Vector3 rearWheelsAxisPos = new Vector3();

        /// <summary>
        /// Time since we last steered over the steering threshold, so we can force some friction, etc and make handling better
        /// </summary>
        protected float timeSinceLastTurn = 0.0f;
        /// <summary>
        /// Opposite of <see cref="timeSinceLastTurn"/>, it accumulates while we continue steering
        /// </summary>
        protected float timeTurning = 0.0f;

        // Inputs
        protected BaseCarInputController inputController = null;
        /// <summary>
        /// Each input property returns neutral values when no controller exists, such as for
        /// non-local players without one. They are virtual, so subclasses can supply inputs another
        /// way.
        /// </summary>
        public virtual float Throttle { get { return inputController == null ? 0.0f : InputController.Throttle; } }
        public virtual float Brake { get { return inputController == null ? 0.0f : InputController.Brake; } }
        public virtual float Steer { get { return inputController == null ? 0.0f : InputController.Steering; } }
        public virtual bool Handbrake { get { return inputController == null ? false : InputController.HandBrake; } }
        public virtual bool TriggerBoost { get { return inputController == null ? false : InputController.TriggerPowerUp; } }
        public virtual BaseCarInputController InputController { get { return inputController; } }

        /// <summary>
        /// The <see cref="Inputs.InputType"/> for this <see cref="Car"/> defines which controls will be used
        /// </summary>
        public Inputs.InputType InputType
        {
            get { return inputType; }
        }

        /// <summary>
        /// Setting AllowOnlyRevEngine also sets gearbox.ForceNoGear, and UpdateInputs then polls
        /// the controller's not-playing inputs instead of normal ones.
        /// </summary>
        protected bool allowOnlyRevEngine  = false;

        /// <summary>
        /// Makes this vehicle only rev its engine: inputs are updated as not playing and the gearbox is kept out of gear
        /// </summary>
        public bool AllowOnlyRevEngine
        {
            get { return allowOnlyRevEngine; }
            set { allowOnlyRevEngine = value; gearbox.ForceNoGear = value; }
        }

        /// <summary>
        /// Speed with the component along gravityUp removed. For example, a velocity of (3, 4, 0)
        /// with gravity straight down gives 3.
        /// </summary>
        protected float groundSpeed = 0.0f;

        // Drifting stuff
        protected internal bool drifting = false;
        /// <summary>
        /// The direction we're drifting towards
        /// </summary>
        internal bool driftingRight = false;
        /// <summary>
        /// Grows by dt while drifting and resets to 0 when not. A chained drift can start it above
        /// zero, which speeds up every ramp keyed on it.
        /// </summary>
        protected float timeDrifting = 0.0f;
        /// <summary>
        /// Radians from Atan2(local x, local z), so it is positive when the car slides towards its
        /// local right. It stays 0 below 0.1 m/s.
        /// </summary>
        internal float angleVelocityXZ = 0.0f; //This is the angle the direction of the car makes with the forward direction of its velocity, signed angle

        internal float minAngleToConsiderDrifting;
        internal float angleToStopDrifting;
        internal float minSpeedToConsiderDrifting;
        internal float idealDriftAngle;

        /// <summary>
        /// Set on drift exit to min(timeDrifting, outOfDriftDuration) and counted down to 0. While
        /// it is positive, grip recovers gradually, the lateral force fades and yaw is stabilised.
        /// </summary>
        internal float outOfDriftTimer;
        
        /// <summary>
        /// Rises while drifting and falls afterwards, so it can go negative. On drift exit it is
        /// set from the drift length; for example, a 0.1 s drift with a 0.2 s out duration gives
        /// 0.5 * 0.2 = 0.1.
        /// </summary>
        protected float driftingWheelsSteerTimer = 0.0f; // Refered to the time drifting when the wheels get to the maximum rotated value
        protected float lastDriftDuration = 0.0f;
        /// <summary>
        /// Yaw rate captured when a drift starts. ApplyDriftSteeringAngVel lerps from it to the
        /// computed target as timeDrifting grows.
        /// </summary>
        protected float driftIniAngVel;
        /// <summary>
        /// Time the handbrake has been held with more than 0.25 steering on the side recorded in
        /// handbrakeRight. A side flip restarts it at zero.
        /// </summary>
        protected float timeApplyingHandbrake = 0.0f;
        protected bool handbrakeRight = false;

        // Other variables
        /// <summary>
        /// Time in air since the vehicle got into the air
        /// </summary>
        protected internal float timeJumping = 0.0f;
        /// <summary>
        /// timeJumping and timeGrounded are exclusive: one accumulates while the other is held at
        /// zero, according to whether any wheel is grounded.
        /// </summary>
        protected float timeGrounded = 0.0f;

        /// <summary>
        /// Looked up once in Init and may be null if the scene has none.
        /// </summary>
        internal SkidmarkManager skidmarkManager = null;

        #endregion


        #region multithreading
        // Multithreading stuff
        protected Vector3 position;
        /// <summary>
        /// Transform snapshots taken by CacheMultithreadAttribs at the start of every Update and
        /// FixedUpdate. The force methods read these instead of the transform.
        /// </summary>
        protected Vector3 centerOfMassPos;
        protected Vector3 eulerAngles;
        protected Vector3 localEulerAngles;
        /// <summary>
        /// Cleared on every cache and set by UpdateDriftingSystem. SyncTriggerEvents reads them in
        /// the same fixed tick, so each transition fires one event.
        /// </summary>
        protected bool triggerDriftFinished = false;
        protected bool triggerDriftStarted = false;

        /// <summary>
        /// Set in Init from the "Ground" and "Default" layers. The mask limits the airborne ground
        /// raycast.
        /// </summary>
        protected int groundLayer;
        protected int groundLayersMask;
        #endregion

        #region stats
        /// <summary>
        /// Only cleared by ResetStats and drawn by DebugRenderAccelTimes in this class.
        /// </summary>
        internal float[] accelTimes = new float[(int)AccelTimesToTrack.Count];
        internal bool[] reachedVels = new bool[(int)AccelTimesToTrack.Count];
        #endregion

        /// <summary>
        /// Ground frame rebuilt each tick by CalculateGroundPositionAndNormal. Right and forward
        /// are made orthonormal to the averaged normal.
        /// </summary>
        protected Vector3 groundPos = new Vector3(0f, 0f, 0f);
        protected Vector3 groundNormal = new Vector3(0, 1, 0);
        protected Vector3 groundFwd = new Vector3(0, 0, 1);
        protected Vector3 groundRight = new Vector3(1, 0, 0);

        protected Vector3 velocity = Vector3.zero;
        protected Vector3 relativeVelocity = Vector3.zero;
        protected Vector3 angularVelocity = Vector3.zero;
        /// <summary>
        /// Rigidbody angular velocity at the start of the tick, before any step modifies it, kept
        /// for debug display.
        /// </summary>
        protected Vector3 angularVelIniTick = Vector3.zero;
        /// <summary>
        /// Previous tick's velocity. The acceleration is (velocity - lastVel) / dt, so the first
        /// tick measures against zero.
        /// </summary>
        protected Vector3 lastVel = Vector3.zero;
        protected Vector3 acceleration = Vector3.zero;
        /// <summary>
        /// Per-axis multiplier on the drag factor, applied after every other drag adjustment. The
        /// default of ones leaves drag unchanged.
        /// </summary>
        protected Vector3 dragExternalFactor = new Vector3(1f, 1f, 1f);
        /// <summary>
        /// Recomputed in SetupCenterOfMass from the child box colliders. The value set here only
        /// holds before setup.
        /// </summary>
        internal Vector3 carSize = new Vector3(2f, 1.4f, 4f);

        /// <summary>
        /// realCenterOfMass is the rigidbody's automatic value and normalCenterOfMass is the
        /// configured one. UpdateCenterOfMass picks between them by roll angle.
        /// </summary>
        protected Vector3 realCenterOfMass = new Vector3(0f, 0.1f, 0f);
        protected Vector3 normalCenterOfMass = new Vector3(0f, 0.1f, 0f);

        /// <summary>
        /// World-space forces computed during the fixed tick and applied in ApplyMultithreadForces.
        /// The debug views draw them divided by mass.
        /// </summary>
        internal Vector3 dragForce;
        internal Vector3 driftLateralForce;

        /// <summary>
        /// The large start value makes the first drift start with no chaining head start: max(0,
        /// 0.4 - 1000) is 0.
        /// </summary>
        protected float timeSinceLastDrift = 1000f;
        #endregion
        
        protected volatile bool finishedMultithreadUpdate = true;

        protected float deltaTime = 0.016666f;

        private Color[] wheelEllipseColor = new Color[4];

        /// <summary>
        /// Fixed buffer for RaycastNonAlloc, so at most four hits are examined per airborne
        /// raycast.
        /// </summary>
        protected RaycastHit[] groundHits = new RaycastHit[4];

        protected Matrix4x4 localToWorld = Matrix4x4.identity;
        protected Matrix4x4 worldToLocal = Matrix4x4.identity;

        protected Vector3 up = new Vector3(0f, 1f, 0f);
        protected Vector3 forward = new Vector3(0f, 0f, 1f);
        protected Vector3 right = new Vector3(1f, 0f, 0f);

        /// <summary>
        /// Read from the rigidbody on each cache, set by ApplyDriftLateralForces, and written back
        /// to rb.angularDrag in ApplyMultithreadForces.
        /// </summary>
        protected float angularDrag = 1f;

        // Debug render
        public bool RenderVelocityAndForces = false;
        public bool RenderTelemetry = false;
        public bool RenderDriftingInfo = false;

        /// <summary>
        /// Scale world forces, friction values and speeds into the 0..1 screen space used by the 2D
        /// debug overlays.
        /// </summary>
        private const float ForceToScreenFactor = 0.00001f;
        private const float FrictionToScreenFactor = 0.04f;
        private const float SpeedToScreenFactor = 0.0033333334f;

        /// <summary>
        /// Invoked from DoCollisionEnter and DoCollisionStay with the collision and this car. Null
        /// delegates are skipped.
        /// </summary>
        public CollisionEventDelegate CollisionEnter;
        public CollisionEventDelegate CollisionStay;

        /// <summary>
        /// Raised from SyncTriggerEvents at the end of the fixed tick in which a drift starts or
        /// ends. DriftFinished carries the drift duration in seconds.
        /// </summary>
        public event CarDelegate DriftStarted;
        public event DriftFinishedDelegate DriftFinished;

        #region properties
        /// <summary>
        /// Read-only views of values computed during the last fixed tick. Gravity and
        /// DragExternalFactor also accept writes.
        /// </summary>
        public Vector3 GroundPos { get { return groundPos; } }
        public Vector3 GroundNormal { get { return groundNormal; } }
        public Vector3 GroundForward { get { return groundFwd; } }
        public Vector3 GroundRight { get { return groundRight; } }
        public float GroundSpeed { get { return groundSpeed; } }
        public int NumWheelsOnGround { get { return numWheelsOnGround; } }
        public Rigidbody RB { get { return rb; } }
        public Wheel[] Wheels { get { return wheels; } }
        public Vector3 Gravity { get { return gravity; } set { gravity = value; } }
        public Vector3 GravityUp { get { return gravityUp; } }
        public float HeightOverGround { get { return heightOverGround; } }
        public float TimeJumping { get { return timeJumping; } }
        public float TimeGrounded { get { return timeGrounded; } }
        public Vector3 Velocity { get { return velocity; } }
        public Vector3 RelativeVelocity { get { return relativeVelocity; } }
        public Vector3 Acceleration { get { return acceleration; } }
        public Vector3 AngularVelocity { get { return angularVelocity; } }
        public bool IsDrifting { get { return drifting; } }
        public bool IsDriftingRight { get { return driftingRight; } }
        public float DriftAngle { get { return angleVelocityXZ; } }
        public float TimeDrifting { get { return timeDrifting; } }
        public virtual float TimeInAirToRemoveSuspensionForces { get { return 0.5f; } }
        public virtual float SuspensionTimeGroundedToAllowDownwardsForce { get { return 0.1f; } }
        public float FrontWheelRadius { get { return frontWheelRadius; } }
        public float RearWheelRadius { get { return rearWheelRadius; } }
        public WheelSlipFrictionCurveDesc ForwardWheelFrictionCurve { get { return forwardWheelFrictionCurve; } }
        public WheelSlipFrictionCurveDesc SidewaysWheelFrictionCurve { get { return sidewaysWheelFrictionCurve; } }
        public Vector3 DragExternalFactor { get { return dragExternalFactor; } set { dragExternalFactor = value; } }
        public int GroundLayer { get { return groundLayer; } }
        public int GroundLayerMask { get { return groundLayersMask; } }
        #endregion properties


        #region unity_cycle
        /// <summary>
        /// Init(false) returns early once initialized, so a subclass calling Init earlier is not
        /// duplicated here.
        /// </summary>
        protected virtual void Start()
        {
            Init(false);
        }

        protected virtual void OnEnable()
        {
            DoOnEnable();
        }

        void Update()
        {
            float dt = Time.deltaTime;

            DoUpdate(dt);
        }

        /// <summary>
        /// Runs the car's force pass first, then each wheel simulation's own fixed step with the
        /// same dt, so wheels see the friction curves and torques set this tick.
        /// </summary>
        void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;

            DoFixedUpdate(dt);
            foreach (Wheel w in wheels)
            {
                w.wheelCol.DoFixedUpdate(dt);
            }
        }

        protected virtual void OnDestroy()
        {
            DoOnDestroy();
        }

        private void OnCollisionEnter(Collision collision)
        {
            DoCollisionEnter(collision);
        }

        private void OnCollisionStay(Collision collision)
        {
            DoCollisionStay(collision);
        }
        #endregion unity_cycle


        #region debug
        /// <summary>
        /// The three flags are independent, and any combination can be drawn in the same frame.
        /// </summary>
        public override void DebugRender()
        {
            if (RenderVelocityAndForces)
            {
                DebugRenderVelocity();
                DebugRenderSteering();
                DebugRenderPhysicsForces();
            }

            if (RenderTelemetry)
            {
                engine.DebugRender();
                DebugRenderWheelsFriction(0.1f, 0.3f, 0.175f, 0.1f);
                gearbox.DebugRender(new Vector2(0.4f, 0.3f));
                DebugRenderInputs(new Vector2(0.4f, 0.95f));
                DebugRenderAccelTimes(new Vector2(0.7f, 0.3f));
                DebugRenderWheelsInfo(new Vector2(0.1f, 0.75f));
            }

            if (RenderDriftingInfo)
            {
                DebugRenderDriftingForces();
            }
        }

        protected virtual void DebugRenderDriftingForces()
        {
            // Drag and drift forces are divided by mass so the arrows show accelerations on the
            // same scale as the velocity arrow.
            Vector3 posWorld = rb.worldCenterOfMass + new Vector3(0f, 0f, 0f);

            // Velocity arrow
            DrawHelper.DrawArrow(posWorld, posWorld + rb.velocity, Color.green);
            // Velocity arrow in car's forward direction
            DrawHelper.DrawArrow(posWorld, posWorld + rb.velocity.magnitude * forward, new Color(0f, 0.8f, 1f));
            // Drag force
            Vector3 drag = dragForce * (1f / mass);
            DrawHelper.DrawArrow(posWorld, posWorld + drag, Color.red);
            // Drift lateral force
            Vector3 dlForce = driftLateralForce * (1f / mass);
            DrawHelper.DrawArrow(posWorld, posWorld + dlForce, Color.yellow);
            
            DrawHelper.DrawTextLine("Relative Speed = " + relativeVelocity);
            DrawHelper.DrawTextLine(string.Format("Angular Velocity = ({0:0.000}, {1:0.000}, {2:0.000})", angularVelocity.x, angularVelocity.y, angularVelocity.z));
            DrawHelper.DrawTextLine(string.Format("Vel Angle = {0:0.000}. Angle to start = {1:0.000}, Angle to stop = {2:0.000}", angleVelocityXZ, minAngleToConsiderDrifting, angleToStopDrifting));
            DrawHelper.DrawTextLine(string.Format("Drifting {0}", driftingRight ? "right" : "left"));
        }

        protected virtual void DebugRenderVelocity()
        {
            Vector3 posWorld = rb.worldCenterOfMass + new Vector3(0f, 0f, 0f);
            
            // Velocity arrow
            DrawHelper.DrawArrow(posWorld, posWorld + rb.velocity, Color.green);
            // Velocity arrow in car's forward direction
            DrawHelper.DrawArrow(posWorld, posWorld + rb.velocity.magnitude * forward, new Color(0f, 0.8f, 1f));
            // Drag force
            Vector3 drag = dragForce * (1f / mass);
            DrawHelper.DrawArrow(posWorld, posWorld + drag, Color.red);
            // Drift lateral force
            Vector3 dlForce = driftLateralForce * (1f / mass);
            DrawHelper.DrawArrow(posWorld, posWorld + dlForce, Color.yellow);
            
            DrawHelper.DrawTextLine("Relative Speed = " + relativeVelocity);

            Vector3 localAcceleration = transform.InverseTransformDirection(acceleration);
            DrawHelper.DrawTextLine("Acceleration = " + localAcceleration);

            DrawHelper.DrawTextLine(string.Format("Angular Speed Ini Tick = ({0:0.000}, {1:0.000}, {2:0.000})", angularVelIniTick.x, angularVelIniTick.y, angularVelIniTick.z));
            DrawHelper.DrawTextLine(string.Format("Angular Speed = ({0:0.000}, {1:0.000}, {2:0.000})", angularVelocity.x, angularVelocity.y, angularVelocity.z));
        }

        protected virtual void DebugRenderSteering()
        {
            // Draws a line along forward whose signed length equals the steering input, so
            // steering left draws backwards from the car position.
            if (Steer != 0f)
            {
                DrawHelper.DrawLine(position, position + Steer * forward, Color.blue);
            }
        }

        protected virtual void DebugRenderPhysicsForces()
        {
            foreach (Wheel w in wheels)
            {
                w.wheelCol.RenderWheelForces();
            }
        }

        /// <summary>
        /// Clears every tracked acceleration time and reached flag.
        /// </summary>
        internal void ResetStats()
        {
            for (int i = 0; i < (int)AccelTimesToTrack.Count; ++i)
            {
                accelTimes[i] = 0f;
                reachedVels[i] = false;
            }
        }

        /// <summary>
        /// Takes screen-space bounds. The background turns yellowish while drifting, and the four
        /// ellipses follow the wheel order: front pair on top, rear pair below, left then right.
        /// </summary>
        protected virtual void DebugRenderWheelsFriction(float left, float top, float right, float bottom)
        {
            float width = right - left;
            float height = bottom - top;

            Color bgColor = drifting ? new Color(0.5f, 0.5f, 0.2f) : new Color(0.5f, 0.1f, 0.2f);
            DrawHelper.DrawQuad2D(left, top, right, bottom, bgColor);

            float offsetX = 0.1f * width;
            float offsetY = 0.1f * height;
            Vector2 pos0 = new Vector2(left + offsetX, top + offsetY);
            Vector2 pos1 = new Vector2(right - offsetX, top + offsetY);
            Vector2 pos2 = new Vector2(left + offsetX, bottom - offsetY);
            Vector2 pos3 = new Vector2(right - offsetX, bottom - offsetY);

            DrawWheelFrictionEllipse(wheels[0].wheelCol, pos0, wheelEllipseColor[0]);
            DrawWheelFrictionEllipse(wheels[1].wheelCol, pos1, wheelEllipseColor[1]);
            DrawWheelFrictionEllipse(wheels[2].wheelCol, pos2, wheelEllipseColor[2]);
            DrawWheelFrictionEllipse(wheels[3].wheelCol, pos3, wheelEllipseColor[3]);

            Vector2 posCenter = new Vector2(0.5f * (left + right), 0.5f * (top + bottom));
            DebugRenderLocalForces(posCenter);
        }

        /// <summary>
        /// Ellipse half-axes come from the collider's forward and sideways asymptote values; an
        /// asymptote of 10 gives 0.4 screen units. The orange arrow is the tyre force and the green
        /// one the ground speed, and airborne wheels get a small black circle.
        /// </summary>
        protected virtual void DrawWheelFrictionEllipse(WheelSim collider, Vector2 pos, Color ellipseCol)
        {
            if (collider.IsGrounded)
            {
                float dimx = collider.forwardFriction.asymptoteValue * FrictionToScreenFactor;
                float dimy = collider.sidewaysFriction.asymptoteValue * FrictionToScreenFactor;
                DrawHelper.DrawEllipse2D(pos, dimy, dimx, ellipseCol);

                Vector2 posArrow = pos + new Vector2(ForceToScreenFactor * collider.SideForceMagnitude, ForceToScreenFactor * collider.FwdForceMagnitude);
                DrawHelper.DrawArrow2D(pos, posArrow, new Color(1f, 0.3f, 0f));
                
                Vector2 posGroundSpeed = pos + new Vector2(SpeedToScreenFactor * collider.GroundSideSpeed, SpeedToScreenFactor * collider.GroundFwdSpeed);
                DrawHelper.DrawArrow2D(pos, posGroundSpeed, Color.green);

            }
            else
            {
                DrawHelper.DrawCircle2D(pos, 0.01f, Color.black);
            }
        }

        protected virtual void DebugRenderWheelsInfo(Vector2 pos)
        {
            for (int i = 0; i < 4; ++i)
            {
                // i % 2 picks the column and i / 2 the row, so wheel 0 draws at (0, 0.2), wheel 1
                // at (0.15, 0.2), wheel 2 at (0, 0) and wheel 3 at (0.15, 0) from pos.
                Vector2 wheelInfo = pos + new Vector2((i % 2) * 0.15f, 0.2f - (i / 2) * 0.2f);
                wheels[i].wheelCol.DrawWheelInfo(wheelInfo);
            }
        }

        protected virtual void DebugRenderLocalForces(Vector2 pos)
        {
            // Only the x and z of the local force are drawn, so the arrows show the forces in the
            // car's horizontal plane.
            Vector3 localForce = transform.InverseTransformDirection(dragForce);
            localForce *= ForceToScreenFactor;
            DrawHelper.DrawArrow2D(pos, pos + new Vector2(localForce.x, localForce.z), Color.red);

            localForce = transform.InverseTransformDirection(driftLateralForce);
            localForce *= ForceToScreenFactor;
            DrawHelper.DrawArrow2D(pos, pos + new Vector2(localForce.x, localForce.z), Color.yellow);
        }

        /// <summary>
        /// Four bars spaced 0.045 apart. Steering maps -1..1 onto a 0..1 fill, so no steering shows
        /// as half full.
        /// </summary>
        protected virtual void DebugRenderInputs(Vector2 topLeft)
        {
            Vector2 pos = topLeft;
            Vector2 barStart = pos - new Vector2(0.0f, 0.025f);

            Vector2 barEnd = barStart - new Vector2(-0.025f, 0.2f);
            DrawHelper.DrawText("throttle", pos);
            DrawHelper.DrawVerticalFillingBar(barStart, barEnd, Throttle, Color.yellow);

            pos.x += 0.045f;
            barStart.x += 0.045f;
            barEnd.x += 0.045f;
            DrawHelper.DrawText("brake", pos);
            DrawHelper.DrawVerticalFillingBar(barStart, barEnd, Brake, Color.yellow);

            pos.x += 0.045f;
            barStart.x += 0.045f;
            barEnd.x += 0.045f;
            DrawHelper.DrawText("handbrake", pos);
            float handbraking = Handbrake ? 1f : 0f;
            DrawHelper.DrawVerticalFillingBar(barStart, barEnd, handbraking, Color.yellow);

            pos.x += 0.045f;
            barStart.x += 0.045f;
            barEnd.x += 0.045f;
            DrawHelper.DrawText("steering", pos);
            float steering = 0.5f + 0.5f * Steer;
            DrawHelper.DrawVerticalFillingBar(barStart, barEnd, steering, Color.yellow);

            pos.x += 0.045f;
            barStart.x += 0.045f;
            barEnd.x += 0.045f;
        }

        protected virtual void DebugRenderAccelTimes(Vector2 topLeft)
        {
            Vector2 pos = topLeft;
            DrawHelper.DrawText("Acceleration Times", pos);
            pos.y -= 0.025f;
            DrawHelper.DrawText(string.Format("0-100: {0:0.000}", accelTimes[(int)AccelTimesToTrack.Accel0To100]), pos);
            pos.y -= 0.025f;
            DrawHelper.DrawText(string.Format("0-150: {0:0.000}", accelTimes[(int)AccelTimesToTrack.Accel0To150]), pos);
            pos.y -= 0.025f;
            DrawHelper.DrawText(string.Format("0-200: {0:0.000}", accelTimes[(int)AccelTimesToTrack.Accel0To200]), pos);
            pos.y -= 0.025f;
        }
        #endregion debug

        #region init
        /// <summary>
        /// Runs once unless forceInit is true, in which case every step, including wheel object
        /// creation, runs again. The rigidbody must be fetched first because later steps write to
        /// it, and a local input controller is only created for a local player type without one.
        /// </summary>
        protected virtual void Init(bool forceInit)
        {
            if (!forceInit && initialized)
            {
                return;
            }
            
            rb = GetComponent<Rigidbody>();

            if (inputController == null && BaseCarInputController.IsLocalPlayer(inputType))
            {
                inputController = new LocalCarInputController(this);
                inputController.RegisterCallbacks(true);
            }

            // The airborne raycast only hits "Ground" and "Default" layers.
            groundLayersMask = LayerMask.GetMask("Ground", "Default");
            groundLayer = LayerMask.NameToLayer("Ground");

            // Wheel setup comes before the centre of mass and gearbox, and the engine is set up
            // before the gearbox, which receives this car.
            SetupWheelColliders();

            SetupEngine();
            SetupDrifting();
            SetupCenterOfMass();
            gearbox.SetupGearbox(this);
            SetupSkidmarks();

            SetupFakeCarShadow();

            initialized = true;
        }

        /// <summary>
        /// Saves the rigidbody's automatic centre of mass as realCenterOfMass before overriding it,
        /// so UpdateCenterOfMass can restore it when the car rolls far.
        /// </summary>
        private void SetupCenterOfMass()
        {
            // We need to change the default center of mass of the rigidbody because we're going to handle all forces manually.
            // However, we leave the center of mass modification for when cars collide so both get some torque
            rb.mass = mass;
            gravity = Physics.gravity;

            realCenterOfMass = rb.centerOfMass;
            normalCenterOfMass = realCenterOfMass;
            if (centerOfMass != null)
            {
                normalCenterOfMass = centerOfMass.localPosition;
            }

            rb.centerOfMass = normalCenterOfMass;
            Logger.LogVerbose(LogChannels.GameLogic, "Car " + name + ". Original Inertia tensor = " + rb.inertiaTensor + " replaced by " + intertiaTensor);
            rb.inertiaTensor = intertiaTensor;

            // Calculate extra car dimensions
            BoxCollider[] boxCols = GetComponentsInChildren<BoxCollider>(true);
            carSize = new Vector3(0f, 0f, 0f);
            // carSize.y is the highest box top in local space, while x and z are the largest
            // single box size, not a combined extent.
            for (int i = 0; i < boxCols.Length; ++i)
            {
                BoxCollider col = boxCols[i];
                // For example, a box at local y 0.5 with centre y 0.2 and size y 1.0 reaches 0.5 +
                // 0.2 + 0.5 = 1.2.
                float topPosTmp = col.transform.localPosition.y + col.center.y + 0.5f * col.size.y;
                carSize.y = Mathf.Max(carSize.y, topPosTmp);
                carSize.x = Mathf.Max(carSize.x, col.size.x);
                carSize.z = Mathf.Max(carSize.z, col.size.z);
            }
        }

        private void SetupDrifting()
        {
            // Caches the degree and km/h tunables as radians and m/s. Later edits to those fields
            // need SetupDrifting to run again to take effect.
            minAngleToConsiderDrifting = Mathf.Deg2Rad * minAngleToConsiderDriftingDegs;
            angleToStopDrifting = Mathf.Deg2Rad * angleToStopDriftingDegs;
            minSpeedToConsiderDrifting = Utils.KmhToMs(minSpeedToConsiderDriftingKmh);
            idealDriftAngle = Mathf.Deg2Rad * idealDriftAngleDegs;

            minGroundSpeedToDriftWithHandBrake = Utils.KmhToMs(minGroundSpeedToDriftWithHandBrakeKmh);

        }

        private void SetupWheelColliders()
        {
            // The curves must exist before any wheel is created because CreateAndConfigureWheelSim
            // copies the forward and sideways curves into each WheelSim.
            SetupWheelFrictionCurve();

            // Create and setup all wheels. We're passing the wheel meshes that'll be observed by the WheelsRender object, because it needs the wheel radius.
            //Wheels: 0 = FrontLeft, 1 = FrontRight, 2 = RearLeft, 3 = RearRight
            wheels[0] = SetupWheel(WheelIndex.FrontLeft, frontWheels[0], true, false);
            wheels[1] = SetupWheel(WheelIndex.FrontRight, frontWheels[1], true, true);
            wheels[2] = SetupWheel(WheelIndex.RearLeft, rearWheels[0], false, false);
            wheels[3] = SetupWheel(WheelIndex.RearRight, rearWheels[1], false, true);

            // Axle midpoints are taken in world space and converted to local space, so they stay
            // valid as the car moves.
            frontWheelsAxisPos = 0.5f * (frontWheels[0].transform.position + frontWheels[1].transform.position);
            rearWheelsAxisPos = 0.5f * (rearWheels[0].transform.position + rearWheels[1].transform.position);
            frontWheelsAxisPos = transform.InverseTransformPoint(frontWheelsAxisPos);
            rearWheelsAxisPos = transform.InverseTransformPoint(rearWheelsAxisPos);

            // Wheels are registered with the renderer only if one is tracked, and otherwise
            // skipped.
            WheelsRenderer wheelsRender = ObjectTracker.GetObject<WheelsRenderer>();

            if (wheelsRender != null)
            {
                for (int i = 0; i < wheels.Length; ++i)
                {
                    wheelsRender.RegisterWheel(wheels[i]);
                }
            }
        }

        private void SetupWheelFrictionCurve()
        {
            // The forward curve uses the tyre config scaled by tyreEfficiency. The other three
            // curves start with literal extremum and asymptote values that UpdateWheelsFriction
            // overwrites every fixed tick.
            forwardWheelFrictionCurve = new WheelSlipFrictionCurveDesc();
            forwardWheelFrictionCurve.forceVsWeight = tyreConfig.forwardForceVsLoad;
            forwardWheelFrictionCurve.extremumSlip = tyreConfig.forwardExtremumSlip;
            forwardWheelFrictionCurve.extremumValue = tyreConfig.tyreEfficiency * tyreConfig.forwardFrictionExtremumValue;
            forwardWheelFrictionCurve.asymptoteSlip = tyreConfig.forwardAsymptoteSlip;
            forwardWheelFrictionCurve.asymptoteValue = tyreConfig.tyreEfficiency * tyreConfig.forwardFrictionAsymptoteValue;

            sidewaysWheelFrictionCurve = new WheelSlipFrictionCurveDesc();
            sidewaysWheelFrictionCurve.forceVsWeight = tyreConfig.sidewaysForceVsLoad;
            sidewaysWheelFrictionCurve.extremumSlip = tyreConfig.sidewaysExtremumSlip;
            sidewaysWheelFrictionCurve.extremumValue = 20.0f;
            sidewaysWheelFrictionCurve.asymptoteSlip = tyreConfig.sidewaysAsymptoteSlip;
            sidewaysWheelFrictionCurve.asymptoteValue = 10.0f;

            steerSidewaysWheelFrictionCurve = new WheelSlipFrictionCurveDesc();
            steerSidewaysWheelFrictionCurve.forceVsWeight = tyreConfig.sidewaysForceVsLoad;
            steerSidewaysWheelFrictionCurve.extremumSlip = tyreConfig.sidewaysExtremumSlip;
            steerSidewaysWheelFrictionCurve.extremumValue = 10.0f;
            steerSidewaysWheelFrictionCurve.asymptoteSlip = tyreConfig.sidewaysAsymptoteSlip;
            steerSidewaysWheelFrictionCurve.asymptoteValue = 5.0f;

            handbrakeWheelFrictionCurve = new WheelSlipFrictionCurveDesc();
            handbrakeWheelFrictionCurve.forceVsWeight = tyreConfig.sidewaysForceVsLoad;
            handbrakeWheelFrictionCurve.extremumSlip = tyreConfig.sidewaysExtremumSlip;
            handbrakeWheelFrictionCurve.extremumValue = 8.0f;
            handbrakeWheelFrictionCurve.asymptoteSlip = tyreConfig.sidewaysAsymptoteSlip;
            handbrakeWheelFrictionCurve.asymptoteValue = 4.0f;
        }

        protected virtual Wheel SetupWheel(WheelIndex index, WheelVisualInfo wheelInfo, bool isFrontWheel, bool rightWheel)
        {
            // Recomputed on every wheel setup call. The values depend only on the km/h fields, so
            // the repeats give the same numbers.
            speedForMaximumTurn = Utils.KmhToMs(speedForMaximumTurnKmh);
            speedForMinimumTurn = Utils.KmhToMs(speedForMinimumTurnKmh);

            // We need to create Parent, Collider and Mesh game objects because scale is used for tire rotation and, thus, we have to avoid setting the collider we use for the wheel to lose its proper scale.
            GameObject tirePivot = new GameObject(wheelInfo.name + " Parent");
            tirePivot.transform.position = wheelInfo.transform.position;
            tirePivot.transform.rotation = wheelInfo.transform.rotation;
            tirePivot.transform.parent = wheelInfo.transform.parent;
            GameObject tireCollider = new GameObject(wheelInfo.name + " Collider");
            tireCollider.transform.position = wheelInfo.transform.position;
            tireCollider.transform.rotation = wheelInfo.transform.rotation;
            tireCollider.transform.parent = tirePivot.transform;
            wheelInfo.transform.parent = tirePivot.transform;

            GameObject go = new GameObject(wheelInfo.name + "SpinParent");
            go.transform.parent = wheelInfo.transform;
            go.transform.localPosition = new Vector3(0f, 0f, 0f);
            go.transform.localRotation = Quaternion.identity;

            wheelInfo.Init(go.transform);
            if (wheelInfo.brake != null)
            {
                wheelInfo.brake.parent = go.transform;
            }
            if (wheelInfo.wheel != null)
            {
                wheelInfo.wheel.parent = go.transform;
            }

            float wheelRadius;
            // The radius is measured from the wheel mesh and returned so each axle's radius field
            // can be updated.
            WheelSim wheelCol = CreateAndConfigureWheelSim(tireCollider, isFrontWheel, wheelInfo, out wheelRadius);
            
            wheelCol.WheelIndex = index;

            Wheel wheel = new Wheel()
            {
                car = this,
                wheelCol = wheelCol,
                wheelGraphic = wheelInfo
            };
            // Links back from the WheelSim to its Wheel so the simulation can reach the car and
            // the visuals.
            wheel.wheelCol.WheelInfo = wheel;
            // Front wheels steer, so they get a steer column parent for the collider and another one for the visuals
            if (isFrontWheel)
            {
                // Front wheels always steer. Their collider and visual each get a separate steer
                // column under the pivot, so both can be rotated for steering independently.
                wheel.steerWheel = true;
                wheel.driveWheel = tractionType == DriveWheelsType.FwdWheelsDrive || tractionType == DriveWheelsType.AllWheelsDrive;

                frontWheelRadius = wheelRadius;

                GameObject tireRotate = new GameObject(wheelInfo.name + " Collider Steer Column");
                tireRotate.transform.position = wheelInfo.transform.position;
                tireRotate.transform.rotation = wheelInfo.transform.rotation;
                tireRotate.transform.parent = tirePivot.transform;
                GameObject tireMesh = new GameObject(wheelInfo.name + " Visuals Steer Column");
                tireMesh.transform.position = wheelInfo.transform.position;
                tireMesh.transform.rotation = wheelInfo.transform.rotation;
                tireMesh.transform.parent = tirePivot.transform;

                tireCollider.transform.parent = tireRotate.transform;
                wheelInfo.transform.parent = tireMesh.transform;
            }
            else
            {
                wheel.steerWheel = false;
                // Rear wheels never steer. Their collider and visual stay directly under the
                // pivot.
                wheel.driveWheel = tractionType == DriveWheelsType.RearWheelsDrive || tractionType == DriveWheelsType.AllWheelsDrive;

                rearWheelRadius = wheelRadius;
                // Collider and mesh attached to the same parent, also no need for extra colliders.
            }

            return wheel;
        }

        protected virtual WheelSim CreateAndConfigureWheelSim(GameObject gameObj, bool isFrontWheel, WheelVisualInfo wheelInfo, out float wheelRadius)
        {
            // Upper and lower positions take suspensionMinPos and suspensionMaxPos respectively,
            // and the physic material is shared by all wheels.
            WheelSim col = gameObj.AddComponent(typeof(WheelSim)) as WheelSim;
            col.suspensionSpring.upperPos = suspensionMinPos;
            col.suspensionSpring.lowerPos = suspensionMaxPos;
            col.wheelPhysicsMat = wheelsPhysicMat;
            
            // We need to play with the spring to make it balance the whole car.
            float frontCarWeight = suspensionWeightDistributionFront * mass;
            float rearCarWeight = (1f - suspensionWeightDistributionFront) * mass;
            float gravityZ = Physics.gravity.magnitude;
            float suspensionDistMagnitude = (1f - defaultSuspensionRestPosFactor) * (suspensionMaxPos - suspensionMinPos);

            // Stiffness is the per-wheel weight over the rest compression. With defaults, 350 kg
            // front over two wheels at g 9.81 and 0.1 m gives 175 * 9.81 / 0.1, about 17168. Rear
            // gives 325 * 9.81 / 0.1, about 31883.
            float frontSpring = frontCarWeight * 0.5f * gravityZ / suspensionDistMagnitude;
            float rearSpring = rearCarWeight * 0.5f * gravityZ / suspensionDistMagnitude; //We're expecting that 50% weight is applied on each suspension (so, front and rear wheels have 50% of the weight)
            SuspensionDesc newSusp = col.suspensionSpring;
            if (isFrontWheel)
            {
                newSusp.spring = frontSpring;
                newSusp.carMassOnSpring = 0.5f * frontCarWeight;
            }
            else
            {
                newSusp.spring = rearSpring;
                newSusp.carMassOnSpring = 0.5f * rearCarWeight;
            }
            newSusp.damper = suspensionDamper;

            col.suspensionSpring = newSusp;
            col.sidewaysFriction = sidewaysWheelFrictionCurve;
            col.forwardFriction = forwardWheelFrictionCurve;

            // Expects a Renderer under wheelInfo.wheel. The radius is half the mesh bounds height,
            // and wheelMass is a quarter of the wheels' mass share.
            Renderer wheelMesh = wheelInfo.wheel.GetComponentInChildren<Renderer>();
            wheelRadius = 0.5f * wheelMesh.bounds.size.y;
            col.radius = wheelRadius;

            col.wheelMass = 0.25f * wheelsMassProportion * mass;

            col.Init();

            return col;
        }

        private void SetupEngine()
        {
            engine.SetupEngine(this);
        }

        private void SetupSkidmarks()
        {
            // Uses the first SkidmarkManager found in the scene, if any.
            skidmarkManager = (FindObjectOfType(typeof(SkidmarkManager)) as SkidmarkManager);
        }

        private void SetupFakeCarShadow()
        {
            // The shadow is optional; when present it gets a reference to this car.
            FakeCarShadow fakeShadow = GetComponentInChildren<FakeCarShadow>();
            if (fakeShadow != null)
            {
                fakeShadow.Car = this;
            }
        }

        /// <summary>
        /// Resets car speed and sets it on the ground if gravity wasn't applied
        /// </summary>
        public virtual void ResetCar()
        {
            // Clears velocities, drift, turning and air timers, and resets engine, gearbox and
            // wheel visuals. timeSinceLastDrift returns to 1000 so the next drift gets no chaining
            // head start, and the final cache resyncs the snapshots with the current transform.
            rb.velocity = Vector3.zero;
            rb.angularVelocity = Vector3.zero;

            drifting = false;
            angleVelocityXZ = 0.0f;
            timeDrifting = 0.0f;

            timeSinceLastTurn = 0.0f;
            timeTurning = 0.0f;

            timeJumping = 0.0f;
            timeGrounded = 0.0f;
            outOfDriftTimer = 0.0f;
            timeSinceLastDrift = 1000f;
            driftIniAngVel = 0.0f;

            heightOverGround = 0.0f;

            gravity = Physics.gravity;
            engine.Reset();
            gearbox.Reset();

            for (int i = 0; i < wheels.Length; ++i)
            {
                Wheel wheel = wheels[i];
                if (wheel != null)
                {
                    wheel.ResetVisuals();
                    wheel.wheelCol.IsBroken = false;
                }
            }

            // reset shared attributes as well
            CacheMultithreadAttribs(0f);
        }
        #endregion init

        #region multithreading_core
        /// <summary>
        /// We try to cache as many variables as possible to make our workload easy to parallelize.
        /// Comes with a big over head with small multithreading tasks (because of the synch-overhead) however
        ///  with hundreds of cars, this might pay off greatly.
        /// </summary>
        public virtual void CacheMultithreadAttribs(float dt)
        {
            // Called at the start of both Update and FixedUpdate. It also clears the drift trigger
            // flags, so flags set during a fixed tick live only until SyncTriggerEvents in that
            // same tick.
            deltaTime = dt;

            position = transform.position;
            // Uses the configured centre of mass transform if set, otherwise the rigidbody's world
            // centre of mass. This is the origin for the airborne raycast.
            centerOfMassPos = centerOfMass != null ? centerOfMass.position : rb.worldCenterOfMass;
            localToWorld = transform.localToWorldMatrix;
            worldToLocal = transform.worldToLocalMatrix;

            eulerAngles = transform.eulerAngles;
            localEulerAngles = transform.localEulerAngles;

            up = transform.up;
            forward = transform.forward;
            right = transform.right;

            // Reading the rigidbody's current drag means a tick that doesn't change angularDrag
            // writes the same value back.
            angularDrag = rb.angularDrag;

            triggerDriftFinished = false;
            triggerDriftStarted = false;

            foreach (Wheel w in wheels)
            {
                w.wheelCol.UpdateCachedAttribs(dt);
            }
        }

        protected virtual void UpdateCenterOfMass()
        {
            // If car is rolling to its side, use the real center of mass to give body roll to the vehicle
            Vector3 centerOfMass = normalCenterOfMass;
            // Local Euler angles run 0..360, so values above 180 are shifted to negative. For
            // example, a roll of 350 becomes -10 and stays on the normal centre of mass.
            float angleZ = localEulerAngles.z;
            if (angleZ > 180f)
            {
                angleZ -= 360f;
            }
            if (Mathf.Abs(angleZ) > rollingAngleToUseRealCenterOfMassDegs)
            {
                centerOfMass = realCenterOfMass;
            }

            rb.centerOfMass = centerOfMass;
        }

        protected virtual void UpdateInputs()
        {
            // Without a controller there is nothing to poll. The input properties then return zero
            // or false.
            if(inputController == null)
            {
                return;
            }

            if (!allowOnlyRevEngine)
            {
                inputController.UpdateInputs();
            }
            else
            {
                inputController.UpdateNotPlayingInputs();
            }
        }

        /// <summary>
        /// Updates wheels rotation angle (due to wheel spin)
        /// </summary>
        public void UpdateWheelRotations(float dt)
        {
            // Every wheel advances its spin angle by dt.
            foreach (Wheel w in wheels)
            {
                w.UpdateRotation(dt);
            }
        }

        protected virtual void UpdateWheelsSkidmarks(float dt)
        {
            for (int i = 0; i < wheels.Length; ++i)
            {
                wheels[i].UpdateSkidmarks(dt);
            }
        }

        protected virtual void UpdateModifiers()
        {
        }
        #endregion multithreading_core
        
        /// <summary>
        /// Calculates the ground position and normal by doing raycasts with the wheels. 
        /// Also calculates time jumping (in air) and time grounded
        /// </summary>
        public virtual void CalculateGroundPositionAndNormal(float dt)
        {
            // The normal averages the normals of grounded wheels only. The position averages all
            // four wheel contact points, using the car's up for airborne wheels, so the 0.25
            // factor assumes four wheels.
            groundNormal = new Vector3(0f, 0f, 0f);
            groundPos = new Vector3(0f, 0f, 0f);

            numWheelsOnGround = 0;

            // Try to calculate the normal by averaging using what we know using the wheels
            // Would be better to introduce an intermediate normal for the suspension but it's quite expensive and it isn't really worth
            for (int i = 0; i < wheels.Length; ++i)
            {
                Vector3 n = up;
                if (wheels[i].wheelCol.IsGrounded)
                {
                    n = wheels[i].wheelCol.GroundNormal;
                    groundNormal += n;
                    numWheelsOnGround++;
                }

                groundPos += wheels[i].wheelCol.WheelPos - wheels[i].wheelCol.radius * n;
            }

            groundPos *= 0.25f;

            // A zero sum means no wheel is grounded. With opposite wheel normals the sum could
            // also cancel, which lands in the same fallback.
            if (groundNormal.sqrMagnitude > Mathf.Epsilon)
            {
                groundNormal.Normalize();
            }
            else
            {
                // Last resort, fallback for airborne stuff, interpolate between up and (0, 1, 0) tentative normal
                float t = Mathf.Clamp01(timeJumping / timeInAirToIgnorePrevUp);
                groundNormal = Vector3.Lerp(up, new Vector3(0f, 1f, 0f), t);
                groundNormal.Normalize();
            }
            
            // Forward is derived from the car's right and the ground normal, then the helper
            // builds an orthonormal right from normal and forward.
            groundFwd = Vector3.Cross(right, groundNormal);
            groundFwd.Normalize();
            
            MathUtils.CalculateOrthoNormalAxiiUpTentativeFwd(groundNormal, ref groundFwd, out groundRight);

            timeJumping = numWheelsOnGround > 0 ? 0f : timeJumping + dt;
            timeGrounded = numWheelsOnGround > 0 ? timeGrounded + dt : 0f;

            // Try to update height over the ground
            if (numWheelsOnGround == 0)
            {
                // Get the terrain using raycast
                Vector3 centerOfMass = centerOfMassPos;
                // Casts from the centre of mass along the negated ground normal, which is the
                // airborne fallback normal at this point. Hits are unordered, so the loop keeps
                // the closest one's distance and normal.
                int numHits = Physics.RaycastNonAlloc(centerOfMass, -groundNormal, groundHits, MaxGroundHeight, groundLayersMask, QueryTriggerInteraction.Ignore);
                // If we've got a valid ground, choose height over the ground as the closest raycast and normal as well

                if (numHits > 0)
                {
                    heightOverGround = groundHits[0].distance;
                    groundNormal = groundHits[0].normal;
                    for (int i = 1; i < numHits; ++i)
                    {
                        RaycastHit hit = groundHits[i];
                        if (hit.distance < heightOverGround)
                        {
                            heightOverGround = hit.distance;
                            groundNormal = hit.normal;
                        }
                    }
                }
                else
                {
                    heightOverGround = MaxGroundHeight;
                }
            }
            else
            {
                heightOverGround = 0.0f;
            }
        }

        protected virtual void UpdateGravity(float dt)
        {
            // Starts from plain gravity each tick, so the air multiplier never accumulates.
            gravityForce = gravity;

            if (numWheelsOnGround == 0)
            {
                // Increase gravity proportionally to the distance from the ground (up to a limit where it stops depending on a factor)
                float maxHeightFactor = Mathf.Clamp01(heightOverGround / heightForMaxAirGravityFactor);
                float interpolatedGravityFactor = Mathf.Lerp(1.0f, gravityFactorWhenInAir, maxHeightFactor);
                gravityForce *= interpolatedGravityFactor;
            }
        }

        protected virtual void UpdateLinearDrag(float dt, Vector3 relativeVelocity)
        {
            // Calculate drag in the car's local space
            Vector3 absolutedot = new Vector3(-relativeVelocity.x * Mathf.Abs(relativeVelocity.x), -relativeVelocity.y * Mathf.Abs(relativeVelocity.y), -relativeVelocity.z * Mathf.Abs(relativeVelocity.z));
            Vector3 dragFactor = dragMultiplier;

            if (ShouldUseBackwardsDrag())
            {
                dragFactor.x = backwardsDrag;
                dragFactor.z = backwardsDrag;
            }

            // Airborne drag replaces the steering and drifting adjustments. When grounded, the
            // steering blend and the drifting scale are mutually exclusive.
            if (numWheelsOnGround <= 0)
            {
                dragFactor *= dragMultiplierWhenInAir;
            }
            else
            {
                // Calculate a steering drag factor that grows with the steering amount and the time steering
                if (!drifting)
                {
                    // The blend weight is steering amount times steering-time ratio. For example,
                    // steering 0.5 held for 0.5 s of a 1 s ramp moves the factor a quarter of the
                    // way to dragMultiplierWhenSteering.
                    float steeringFactor = Mathf.Clamp01(Mathf.Abs(Steer));
                    float timeFactor = Mathf.Clamp01(timeTurning / timeSteeringForMaxDrag);

                    float finalFactor = steeringFactor * timeFactor;

                    dragFactor = Vector3.Lerp(dragFactor, dragMultiplierWhenSteering, finalFactor);
                }

                if (drifting)
                {
                    dragFactor *= dragMultiplierDriftingFactor;
                }
            }

            // Increase drag on z axis when pressing down ("braking")
            if (Brake > 0.25f || (gearbox.currentGear == -1 && Throttle > 0.25f))
            {
                // The weight is the brake pedal in neutral or forward gears and the throttle in a
                // negative gear. Brake above 0.25 in reverse therefore uses throttle, which may be
                // zero.
                float finalFactor = gearbox.currentGear >= 0 ? Brake : Throttle;

                dragFactor.z = Mathf.Lerp(dragFactor.z, dragMultiplierWhenSteering.z, finalFactor);
            }

            dragFactor = Vector3.Scale(dragFactor, dragExternalFactor);

            // Scale applied to every axis of the quadratic drag before it is converted to world
            // space.
            Vector3 dragForceLocal = 0.6125f * Vector3.Scale(dragFactor, absolutedot);

            // Modify lateral drag when drifting, we're reducing sideways resistance
            if (drifting)
            {
                // The lateral scale blends from driftingMinDragLageralFactor towards
                // handbrakeDragLateralFactor. Negative slip angles clamp to 0 and use the min
                // factor; for example, slip 30 degrees between 15 and 45 gives 0.5 * 0.1 + 0.5 *
                // 0.25 = 0.175.
                float handbrakeFactor;
                if (Handbrake)
                {
                    handbrakeFactor = 1f;
                }
                else
                {
                    handbrakeFactor = Mathf.Clamp01((angleVelocityXZ - minAngleToConsiderDrifting) / (idealDriftAngle - minAngleToConsiderDrifting));
                }
                dragForceLocal.x *= handbrakeFactor * handbrakeDragLateralFactor + (1f - handbrakeFactor) * driftingMinDragLageralFactor;
            }

            // Reverse from local to world and set drag
            Vector3 dragForceWorld = localToWorld.MultiplyVector(dragForceLocal);

            dragForce = dragForceWorld;
        }
        
        protected virtual bool ShouldUseBackwardsDrag()
        {
            // Reads the relativeVelocity field, which holds the same value DoFixedUpdate passes to
            // UpdateLinearDrag.
            return relativeVelocity.z < 0 && !(gearbox.CurrentGear < 0);
        }

        /// <summary>
        /// Damps local angular velocity by clamp01(1 - k*dt) per axis, adds an upright or in-air
        /// orientation correction, then converts back to world space. With dt 0, as from
        /// DoCollisionEnter, all factors are 1 and only the grounded correction, which is not
        /// scaled by dt, can change anything.
        /// </summary>
        protected virtual void UpdateAngularDrag(float dt)
        {
            // Calculate drag in the car's local space with a custom x and y damping speed
            Vector3 angularVelocityLocal = worldToLocal.MultiplyVector(angularVelocity);
            Vector3 ratio = angularDragFactor * dt;

            Vector3 factor;
            factor.x = Mathf.Clamp01(1f - ratio.x);
            factor.y = Mathf.Clamp01(1f - ratio.y);
            factor.z = Mathf.Clamp01(1f - ratio.z);

            angularVelocityLocal.x *= factor.x;
            angularVelocityLocal.z *= factor.z;

            // Be careful, make sure the y-axis of the angular velocity only decreases when steering is below a
            // certain threshold OR if the car is not drifting. If we reduce the y-velocity otherwise it's going to feel like
            // the car is fighting us if we want to turn the car and most importantly we're losing sensation of drifting
            if (!drifting)
            {
                // Steering below 0.1 counts as none and full steering as 1. The cubic curve then
                // shifts yaw damping towards 1, meaning none kept away, as steering rises. While
                // drifting, yaw is not damped here at all.
                float steering = Mathf.Clamp01(Mathf.Abs(Steer) - 0.1f) / 0.9f;

                steering = BasicInterpolation.Interpolate(InterpolationType.Cubic2, steering);
                float finalAngularDrag = Mathf.Lerp(factor.y, 1f, steering);
                angularVelocityLocal.y *= finalAngularDrag;
            }


            if (numWheelsOnGround > 0)
            {
                // Return vehicle up, damp down random rotations but not when the vehicle is over 45 degrees with respect to
                // its gravity up vector and when we're half in the air (we have 2 or 1 wheels on the ground), in this case we want to keep rotations enabled
                float dotUps = Vector3.Dot(up, gravityUp);
                // The correction only applies when the car's up is tilted beyond the first
                // threshold, not flipped past the second, and fewer than three wheels are
                // grounded.
                if (dotUps < 0.93969f && dotUps > -0.5f && numWheelsOnGround < 3)
                {
                    Vector3 eulerAngles = MathUtils.NormalizeAnglesDegs(this.eulerAngles);
                    // Adds the negated pitch and roll in radians as angular velocity, without dt.
                    // For example, a roll of 30 degrees with a factor of 0.5 adds about -0.26
                    // rad/s on local z.
                    Vector3 damping = new Vector3(-Mathf.Deg2Rad * eulerAngles.x, 0f, -Mathf.Deg2Rad * eulerAngles.z);
                    damping.x *= dampRotationFactor.x;
                    damping.z *= dampRotationFactor.z;

                    angularVelocityLocal += damping;
                    Logger.LogVerbose(LogChannels.GameLogic, "Applying angular force to go back upwards: " + damping);
                }
            }
            else
            {
                // When in the air, try to rotate the car towards the ground orientation
                float dotUpGroundNormal = Vector3.Dot(up, groundNormal);
                float dotUpGroundRight = Vector3.Dot(up, groundRight);

                // Pitch and roll errors come from the car's up projected onto the ground frame.
                // For example, a pitch error of 0.2 rad with k 25 and dt 0.02 changes local x by
                // -0.1 rad/s.
                float pitchDiffAngle = MathUtils.NormalizeAngle(Mathf.Atan2(Vector3.Dot(up, groundFwd), dotUpGroundNormal));
                float rollDiffAngle = MathUtils.NormalizeAngle(Mathf.Atan2(dotUpGroundRight, dotUpGroundNormal));

                Vector3 damping = -new Vector3(inAirRollPitchSpringK * pitchDiffAngle, 0.0f, -inAirRollPitchSpringK * rollDiffAngle) * dt;
                angularVelocityLocal += damping;
            }

            angularVelocity = localToWorld.MultiplyVector(angularVelocityLocal);
        }

        protected void UpdateWheelsFriction(float dt, Vector3 relativeVelocity)
        {
            // For local players a drift only switches all four wheels to the handbrake curve while
            // the handbrake is also held. For others the drift state alone does.
            bool triggerDriftTmp = drifting;
            
            if (BaseCarInputController.IsLocalPlayer(this.InputType))
            {
                triggerDriftTmp = triggerDriftTmp && Handbrake;
            }
            
            // Steering factor
            if (Mathf.Abs(Steer) <= tyreConfig.steeringForNoExtraLatFriction)
            {
                // The same threshold that reduces lateral friction also decides whether steering
                // time or straight-line time accumulates, and both feed the drag and angular drag
                // blends.
                timeSinceLastTurn += dt;
                timeTurning = 0.0f;
            }
            else
            {
                timeSinceLastTurn = 0.0f;
                timeTurning += dt;
            }

            // Uses local forward speed, and GetFrictionTFromSpeed squares it, so reversing gets
            // the same friction blend as driving forward at that speed.
            float speedKmh = Utils.MsToKmh(relativeVelocity.z);
            float frictionForwardT = GetFrictionTFromSpeed(speedKmh, tyreConfig.speedForMinSidewaysFriction);
            float frictionHandbrakeT = GetFrictionTFromSpeed(speedKmh, tyreConfig.speedForMinHandbrakeFriction);

            bool triggerHandbrakeTmp = Handbrake;

            // Handbrake effects on friction are ignored below the drift-with-handbrake ground
            // speed, so the rear wheels keep their normal curve when slow.
            if (groundSpeed < minGroundSpeedToDriftWithHandBrake)
            {
                triggerHandbrakeTmp = false;
            }

            // Near-zero steering held for a while pushes lateral grip towards
            // extraLateralFrictionNoSteering. For example, with a threshold of 0.2, steering 0.1
            // gives 0.5 before the time ramp. An active handbrake zeroes it.
            float steerCoeff = Mathf.Clamp01(1f - Mathf.Abs(Steer) / tyreConfig.steeringForNoExtraLatFriction);
            steerCoeff *= Mathf.Clamp01(timeSinceLastTurn / tyreConfig.timeToApplyExtraLateralFriction);

            if (triggerHandbrakeTmp) 
            {
                steerCoeff = 0.0f; // So handbrake applies
            }

            float lateralSteerCoeff = Mathf.Lerp(1.0f, tyreConfig.extraLateralFrictionNoSteering, steerCoeff);

            //Modify stiffness when drifting!!
            float driftCoeff = 1.0f;
            // Grip falls from 1 to tyreParamsDriftingFactor over
            // timeDriftingToApplyTyreDriftingFactor of drifting. A chained drift starts partway
            // along because timeDrifting starts above zero.
            if (drifting || triggerHandbrakeTmp)
            {
                // Interpolate from 1.0 to tyreParamsDriftingFactor depending on the time drifting
                float driftingInterpolationParam = Mathf.Clamp01(timeDrifting / timeDriftingToApplyTyreDriftingFactor);
                driftCoeff = Mathf.Lerp(1.0f, tyreParamsDriftingFactor, driftingInterpolationParam);
            }
            else if (outOfDriftTimer > 0.0f)
            {
                // We need to make the transition, the player will interpolate slowly from outOfDriftTimer being at it's maximum until it's over. But we want to stop recovering it later
                float actualDriftInterpolationParam = Mathf.Clamp01(outOfDriftTimer / ((1f - outOfDriftPropToStartRecoveringGrip) * outOfDriftDuration));
                actualDriftInterpolationParam = BasicInterpolation.Quadratic2(actualDriftInterpolationParam);
                driftCoeff = Mathf.Lerp(1.0f, tyreParamsDriftingFactor, actualDriftInterpolationParam);
            }

            //How much friction at low speeds
            lateralSteerCoeff *= driftCoeff;

            //Modify grip at low speeds
            float lowSpeedSteeringFactorInterpolParam = Mathf.Clamp01(groundSpeed / Utils.KmhToMs(tyreConfig.speedToStopApplyingLowSpeedSteering));
            float lowSpeedSteeringFactor = Mathf.Lerp(tyreConfig.lowSpeedSteeringFactor, 1.0f, lowSpeedSteeringFactorInterpolParam);
            lateralSteerCoeff *= lowSpeedSteeringFactor;

            float frictionExternalFactor, frictionExternalFactorFront, frictionExternalFactorRear;
            // The default modifiers are all 1, and subclasses can override them. The rear sideways
            // modifier scales the rear curve and the front one scales the steer curve.
            GetFrictionCurvesExternalModifiers(out frictionExternalFactor, out frictionExternalFactorRear, out frictionExternalFactorFront);

            frictionExternalFactor *= tyreConfig.tyreEfficiency;

            forwardWheelFrictionCurve.extremumValue = frictionExternalFactor * tyreConfig.forwardFrictionExtremumValue;
            forwardWheelFrictionCurve.asymptoteValue = frictionExternalFactor * tyreConfig.forwardFrictionAsymptoteValue;

            // Rear sideways grip uses only the maximum values, with no speed blend, unlike the
            // front curve below.
            sidewaysWheelFrictionCurve.extremumValue = frictionExternalFactorRear * lateralSteerCoeff * tyreConfig.sidewaysFrictionExtremumMaxValue;
            sidewaysWheelFrictionCurve.asymptoteValue = frictionExternalFactorRear * lateralSteerCoeff * tyreConfig.sidewaysFrictionAsymptoteMaxValue;

            // We need to let the tyres add sideways stuff with some delay after we start steering, this simulates the effect caused by the rotwistsuspension
            if (!drifting && timeTurning >= tyreConfig.timeSteeringToStartConstantSteering)
            {
                // Grows after steering has been held past the start time. For example, with start
                // 0.3 and max 0.8, steering held 0.55 s gives 0.25 / 0.5 = 0.5, and Lerp clamps
                // anything beyond 1.
                float constantSteeringInterpolParam = Mathf.Clamp01(timeTurning - tyreConfig.timeSteeringToStartConstantSteering) / (tyreConfig.timeSteeringForMaxConstantSteering - tyreConfig.timeSteeringToStartConstantSteering);
                float constantSteeringFrictionFactor = Mathf.Lerp(1.0f, tyreConfig.constantSteeringFrictionFactor, constantSteeringInterpolParam);
                lateralSteerCoeff *= constantSteeringFrictionFactor;
            }

            // Front grip blends from the maximum towards the minimum values with the quadratic
            // speed parameter. At half of speedForMinSidewaysFriction, t is 0.25.
            steerSidewaysWheelFrictionCurve.extremumValue = frictionExternalFactorFront * lateralSteerCoeff * Mathf.Lerp(tyreConfig.sidewaysFrictionExtremumMaxValue, tyreConfig.sidewaysFrictionExtremumMinValue, frictionForwardT);
            steerSidewaysWheelFrictionCurve.asymptoteValue = frictionExternalFactorFront * lateralSteerCoeff * Mathf.Lerp(tyreConfig.sidewaysFrictionAsymptoteMaxValue, tyreConfig.sidewaysFrictionAsymptoteMinValue, frictionForwardT);

            // Same in terms of handbrake
            {
                // The handbrake curve also scales with the drift coefficient and blends from
                // maximum to minimum by its own speed threshold.
                float finalDriftCoeffExtremumMin = driftCoeff * tyreConfig.handbrakeFrictionExtremumMinValue;
                float finalDriftCoeffExtremumMax = driftCoeff * tyreConfig.handbrakeFrictionExtremumMaxValue;
                float finalDriftCoeffAsymptoteMin = driftCoeff * tyreConfig.handbrakeFrictionAsymptoteMinValue;
                float finalDriftCoeffAsymptoteMax = driftCoeff * tyreConfig.handbrakeFrictionAsymptoteMaxValue;

                handbrakeWheelFrictionCurve.extremumValue = Mathf.Lerp(finalDriftCoeffExtremumMax, finalDriftCoeffExtremumMin, frictionHandbrakeT);
                handbrakeWheelFrictionCurve.asymptoteValue = Mathf.Lerp(finalDriftCoeffAsymptoteMax, finalDriftCoeffAsymptoteMin, frictionHandbrakeT);
            }

            for (int i = 0; i < wheels.Length; ++i)
            {
                Wheel wheel = wheels[i];
                
                // Wheels keep normal curves when there is no drift trigger and either no handbrake
                // trigger or the wheel steers, or when braking forward without the handbrake.
                // Otherwise they get the handbrake curve, so a fast handbrake affects only rear
                // wheels while a drift affects all four.
                if ((!triggerDriftTmp && (!triggerHandbrakeTmp || wheel.steerWheel)) || (!Handbrake && Brake != 0.0f && relativeVelocity.z > 0.0f))
                {
                    if (wheel.steerWheel)
                    {
                        wheel.wheelCol.SetFrictionCurves(forwardWheelFrictionCurve, steerSidewaysWheelFrictionCurve);
                        wheelEllipseColor[i] = new Color(0.75f, 1f, 1f);
                    }
                    else
                    {
                        wheel.wheelCol.SetFrictionCurves(forwardWheelFrictionCurve, sidewaysWheelFrictionCurve);
                        wheelEllipseColor[i] = new Color(1f, 1f, 1f);
                    }
                }
                else
                {
                    wheel.wheelCol.SetFrictionCurves(forwardWheelFrictionCurve, handbrakeWheelFrictionCurve);
                    wheelEllipseColor[i] = new Color(1f, 0.5f, 1f);
                }
            }
        }

        /// <summary>
        /// Hook for subclasses. All three multipliers are 1 here.
        /// </summary>
        protected virtual void GetFrictionCurvesExternalModifiers(out float forwardModifier, out float rearWheelsSidewaysModifier, out float frontWheelsSidewaysModifier)
        {
            forwardModifier = 1f;
            frontWheelsSidewaysModifier = 1f;
            rearWheelsSidewaysModifier = 1f;
        }

        protected void UpdateDriftingSystem(float dt, Vector3 relativeVelocity)
        {
            // The out-of-drift countdown runs before the drift state is re-evaluated, so a drift
            // ending this tick starts a fresh timer below.
            if (outOfDriftTimer > 0.0f)
            {
                outOfDriftTimer = Mathf.Max(0f, outOfDriftTimer - dt);
            }

            angleVelocityXZ = 0.0f;
            // Below a very small speed, where the squared magnitude is at most 0.01 (that is 0.1
            // m/s), the slip angle stays at 0 to avoid a noisy Atan2 near rest.
            if (relativeVelocity.sqrMagnitude > 0.01f)
            {
                // For example, local velocity (10, 0, 17.3) gives about 0.52 rad, or 30 degrees,
                // to the right.
                angleVelocityXZ = Mathf.Atan2(relativeVelocity.x, relativeVelocity.z);
            }

            if (angleVelocityXZ < -Mathf.PI)
            {
                angleVelocityXZ += 2 * Mathf.PI;
            }
            if (angleVelocityXZ > Mathf.PI)
            {
                angleVelocityXZ -= 2 * Mathf.PI;
            }

            float absAngleVelocityXZ = Mathf.Abs(angleVelocityXZ);
            float steeringValue = Steer;

            // The threshold uses angleToStopDrifting while drifting. The clause that reads it only
            // runs when not drifting, so there it is always the start angle.
            float minAngleToConsiderDriftingThreshold = drifting ? angleToStopDrifting : minAngleToConsiderDrifting;

            // Every clause needs ground speed at the minimum and forward local motion. Then one of
            // three holds: the car is already drifting with the handbrake, the slip angle reaches
            // the threshold with steering over 0.25 on the same side, or the handbrake has been
            // held long enough with steering.
            bool startingDriftingCondition = groundSpeed >= minSpeedToConsiderDrifting && relativeVelocity.z > 0f &&
                (
                    (drifting && Handbrake) ||
                    (!drifting && absAngleVelocityXZ >= minAngleToConsiderDriftingThreshold && Mathf.Abs(steeringValue) > 0.25f && Mathf.Sign(angleVelocityXZ) * Mathf.Sign(steeringValue) > 0.0f) ||
                    (timeApplyingHandbrake >= timeHandbrakeToForceDrift && Mathf.Abs(steeringValue) > 0.25f)
                );
            
            bool wasDrifting = drifting;
            // The handbrake must be held this tick for the car to drift. The forced branch below
            // also needs it, because timeApplyingHandbrake is reset whenever it isn't held.
            drifting = Handbrake && startingDriftingCondition;
            
            // timeApplyingHandbrake is hacky but it's a bandaid to make driftiny relatively easy with handbrake, sometimes it might be useful but because of that I've added the check in the startingDriftingCondition variable
            if (Handbrake && Mathf.Abs(steeringValue) > 0.25f)
            {
                // Flipping the steering side while holding the handbrake restarts the hold timer,
                // so a forced drift needs a steady side.
                if (steeringValue > 0.0f && !handbrakeRight)
                {
                    timeApplyingHandbrake = 0f;
                    handbrakeRight = true;
                }
                else if (steeringValue < 0.0f && handbrakeRight)
                {
                    timeApplyingHandbrake = 0f;
                    handbrakeRight = false;
                }

                timeApplyingHandbrake += dt;
            }
            else
            {
                timeApplyingHandbrake = 0.0f;
            }

            if (wasDrifting && !drifting)
            {
                // Out of drift tyre param damping based on time drifting
                outOfDriftTimer = Mathf.Min(timeDrifting, outOfDriftDuration);

                float driftFactor = (outOfDriftTimer / outOfDriftDuration);
                driftingWheelsSteerTimer = driftFactor * timeDriftingForFullDriftingAngVel;

                lastDriftDuration = timeDrifting;
                driftIniAngVel = 0.0f;
                triggerDriftFinished = true;
            }
            else if (!wasDrifting && drifting)
            {
                // With steering above 0.1 the side follows the steering. Otherwise it follows the
                // slip, where a negative slip angle means a right drift.
                driftingRight = Mathf.Abs(steeringValue) > 0.1f ? steeringValue > 0.0f : angleVelocityXZ < 0.0f;
                driftingWheelsSteerTimer = Mathf.Max(driftingWheelsSteerTimer, 0.0f); //Clamp min because the value might be negative because of the drifting lookahead interpolation
                driftIniAngVel = angularVelocity.y;
                // A drift started within the chaining window inherits a head start. For example,
                // 0.1 s after the last drift with a 0.4 s window, timeDrifting starts at 0.3.
                timeDrifting = Mathf.Max(0f, maxTimeAfterLastDriftToConcatenate - timeSinceLastDrift);
                timeSinceLastDrift = 0f;
                triggerDriftStarted = true;
            }
            else if (!wasDrifting && !drifting && timeApplyingHandbrake > timeHandbrakeToForceDrift && groundSpeed >= minSpeedToConsiderDrifting && relativeVelocity.z > 0f)
            {
                // Force a drift with the handbrake
                drifting = true;
                // The forced drift takes its side from the last held steering side and starts the
                // wheel steer timer from zero.
                driftingRight = handbrakeRight;
                driftingWheelsSteerTimer = 0.0f;
                driftIniAngVel = angularVelocity.y;
                triggerDriftStarted = true;
            }

            if (drifting)
            {
                // timeSinceLastDrift stays at zero during a drift and only counts after it ends,
                // which is what the chaining window measures.
                timeDrifting += dt;
                driftingWheelsSteerTimer += dt;
                timeSinceLastDrift = 0f;
            }
            else
            {
                timeDrifting = 0.0f;
                driftingWheelsSteerTimer -= dt;
                timeSinceLastDrift += dt;
            }
        }

        protected void ApplyThrottle(float dt, Vector3 relativeVelocity)
        {
            // Holding the handbrake cancels the brake pedal. The local variable named handbrake
            // holds that pedal value, not the handbrake state.
            float throttle = Throttle;
            float handbrake = Handbrake ? 0.0f : Brake;

            // Every drive wheel gets the same torque and RPM limits from the engine. Non-drive
            // wheels receive none here.
            float maxForceForWheels = engine.GetTorqueOnDriveWheels();

            float minWheelRPM, maxWheelRPM;
            engine.GetMinMaxWheelRPM(out minWheelRPM, out maxWheelRPM);

            // Drive forces per wheel
            foreach (Wheel wheel in wheels)
            {
                if (wheel.driveWheel)
                {
                    wheel.wheelCol.SetMinMaxRPM(minWheelRPM, maxWheelRPM);
                    wheel.wheelCol.MotorTorque = maxForceForWheels;
                }
            }

            // In neutral or forward gears the brake pedal brakes, and in a negative gear throttle
            // does. For example, 0.5 * 6000 gives 3000 on every wheel.
            float brakeForce = (gearbox.currentGear >= 0 ? handbrake : throttle) * brakeTorque;
            engine.brakeTorqueApplied = brakeForce;
            // parking brake
            float handbrakeForce = 0f;
            // groundSpeed is in m/s, so the parking brake only engages below 5 m/s with both
            // pedals released.
            if (groundSpeed < 5f && handbrake < 0.01f && throttle < 0.01f)
            {
                handbrakeForce = parkingBrakeTorque;
            }
            // braking per wheel
            foreach (Wheel wheel in wheels)
            {
                float handbrakeWheelForce = handbrakeForce;
                if (wheel.steerWheel)
                {
                    handbrakeWheelForce = 0f;
                }
                wheel.wheelCol.BrakeTorque = brakeForce;
                wheel.wheelCol.HandBrakeTorque = handbrakeWheelForce;
            }

        }

        protected void ApplySteering(float dt, Vector3 relativeVelocity)
        {
            // Turn the front wheels further when drifting
            float extraRotationFactor = Mathf.Clamp01(driftingWheelsSteerTimer / timeDriftingForFullDriftingAngVel);
            float signedFactor = driftingRight ? -extraRotationFactor * wheelsExtraTurnWhenDrifting : extraRotationFactor * wheelsExtraTurnWhenDrifting;
            wheels[0].DriftingExtraAngle = signedFactor;
            wheels[1].DriftingExtraAngle = signedFactor;

            bool handbrake = false;
            // Handbrake steering follows the raw handbrake input rather than the drift flag. It
            // needs speed above the drift minimum and at least one grounded front wheel.
            if (Handbrake && groundSpeed > minSpeedToConsiderDrifting)
            {
                int numWheelsOnGround = 0;
                for (int i = 0; i < wheels.Length; ++i)
                {
                    Wheel wheel = wheels[i];
                    if (wheel.steerWheel && wheel.wheelCol.IsGrounded)
                    {
                        ++numWheelsOnGround;
                    }
                }
                handbrake = numWheelsOnGround > 0;
            }

            ApplyDriftSteeringAngVel(dt, handbrake);
            ApplyDriftLateralForces(dt, handbrake);
        }

        /// <summary>
        /// While handbrake steering, sets the local yaw rate from the slip angle band and the
        /// steering, ramped in from the yaw at drift start. Shortly after a drift it only ensures
        /// the yaw keeps turning with the remaining slip.
        /// </summary>
        private void ApplyDriftSteeringAngVel(float dt, bool applyHandbrakeSteering)
        {
            float steering = Steer;
            Vector3 newAngularVel = worldToLocal.MultiplyVector(angularVelocity);
            
            if (applyHandbrakeSteering)
            {
                float finalIdealDriftAngleDegs = idealDriftAngleDegs;
                if ((steering * angleVelocityXZ) > 0.0f)
                {
                    // More drifty
                    finalIdealDriftAngleDegs = Mathf.Lerp(idealDriftAngleDegs, idealDriftAngleOutwardsDegs, Mathf.Abs(steering));
                }
                // Flips the slip angle for right drifts so a slide into the drift side reads as a
                // positive number of degrees.
                float actualAngularVelXZ = driftingRight ? -Mathf.Rad2Deg * angleVelocityXZ : Mathf.Rad2Deg * angleVelocityXZ;
                float newAngVelZ;
                if (actualAngularVelXZ <= finalIdealDriftAngleDegs)
                {
                    // Between minAngularVel (at angleToStopDrifting) and max steering angular vel (at ideal angular vel)
                    float paramIni = Mathf.Clamp01((actualAngularVelXZ - minAngleToConsiderDriftingDegs) / (finalIdealDriftAngleDegs - minAngleToConsiderDriftingDegs));
                    newAngVelZ = Mathf.Lerp(steerAngularVelForMinDriftAngle, steerAngularVelForBestDriftAngle, paramIni);
                }
                else
                {
                    float paramFin = Mathf.Clamp01((actualAngularVelXZ - finalIdealDriftAngleDegs) / (maxDriftAngleDegs - finalIdealDriftAngleDegs));
                    newAngVelZ = Mathf.Lerp(steerAngularVelForBestDriftAngle, steerAngularVelForMaxDriftAngle, paramFin);
                }
                // We control the drifting drift angular velocity along the drifting duration.
                float deltaAngularVelZ = 0f;
                // ifac ramps from 0 to 1 over timeDriftingForFullDriftingAngVel. At 0 the yaw
                // stays at driftIniAngVel, and at 1 it fully takes the computed target.
                float ifac = Mathf.Clamp01(timeDrifting / timeDriftingForFullDriftingAngVel);
                if (Handbrake && ifac > 0.0f)
                {
                    // Default steering is 1 at or below the minimum drift angle,
                    // defaultSteeringWhenDrifting at the ideal angle, and -0.5 at the maximum.
                    // Only player steering towards the drift side is kept; for example, a right
                    // drift at the ideal angle with steering 0.4 gives (0.4 + 0.5) times the yaw
                    // rate.
                    float defaultSteeringAngVelZ = 0f;
                    if (actualAngularVelXZ <= finalIdealDriftAngleDegs)
                    {
                        // Similar to what we're doing when computing the angular vel around the z axis, but inverted
                        float paramIni = Mathf.Clamp01(1f - (actualAngularVelXZ - minAngleToConsiderDriftingDegs) / (finalIdealDriftAngleDegs - minAngleToConsiderDriftingDegs));
                        defaultSteeringAngVelZ = Mathf.Lerp(defaultSteeringWhenDrifting, 1f, paramIni);
                    }
                    else
                    {
                        float paramIni = Mathf.Clamp01((actualAngularVelXZ - finalIdealDriftAngleDegs) / (maxDriftAngleDegs - finalIdealDriftAngleDegs));
                        defaultSteeringAngVelZ = Mathf.Lerp(defaultSteeringWhenDrifting, -0.5f, paramIni);
                    }


                    float clampedSteering;
                    if (!driftingRight)
                    {
                        defaultSteeringAngVelZ = -defaultSteeringAngVelZ;
                        clampedSteering = Mathf.Clamp(steering, -1.0f, 0.0f);
                    }
                    else
                    {
                        clampedSteering = Mathf.Clamp(steering, 0.0f, 1.0f);
                    }

                    deltaAngularVelZ = (clampedSteering + defaultSteeringAngVelZ) * newAngVelZ;
                }
                else
                {
                    // Slowly turning the car over, we don't control it
                    if(angleVelocityXZ > 0.0f)
                    {
                        deltaAngularVelZ = 0.5f * (steering + 1.0f) * newAngVelZ;
                    }
                    else
                    {
                        deltaAngularVelZ = 0.5f * (steering - 1.0f) * newAngVelZ;
                    }

                }
                newAngularVel.y = Mathf.Lerp(driftIniAngVel, deltaAngularVelZ, ifac);
            }
            else if (outOfDriftTimer > 0.0f)
            {
                // We're not drifting anymore so let's go back slowly to the stable state. We only apply stabilization if the angular vel is higher than this
                // and newAngularVel.y is over a threshold.
                float tmpAngularVelZ = Mathf.Rad2Deg * angleVelocityXZ;
                float absTmpAngularVelZ = Mathf.Abs(tmpAngularVelZ);
                if (absTmpAngularVelZ > angleToConsiderOutOfDriftDegs)
                {
                    float finalAngVel = steerAngularVelForMinDriftAngle;
                    float lerpFactor = BasicInterpolation.Quadratic2(Mathf.Clamp01(absTmpAngularVelZ / minAngleToConsiderDriftingDegs));
                    float deltaAngularVelZ = Mathf.Sign(tmpAngularVelZ) * lerpFactor * finalAngVel;
                    if(deltaAngularVelZ > 0.0f)
                    {
                        newAngularVel.y = Mathf.Max(newAngularVel.y, deltaAngularVelZ);
                    }
                    else
                    {
                        newAngularVel.y = Mathf.Min(newAngularVel.y, deltaAngularVelZ);
                    }
                }
            }

            angularVelocity = localToWorld.MultiplyVector(newAngularVel);
        }

        private void ApplyDriftLateralForces(float dt, bool applyHandbrakeSteering)
        {
            // While handbrake steering or recovering from a drift, builds a local force from the
            // slip angle, with a forward part driven by throttle. The force fades in with
            // timeDrifting and out with outOfDriftTimer, both over outOfDriftDuration.
            if (applyHandbrakeSteering || outOfDriftTimer > 0.0f)
            {
                float angVelFactor = GetDriftVelAngleLateralForce();
                float posAngVelFactorForward = driftingForwardForceRatio * Mathf.Abs(angVelFactor);
                posAngVelFactorForward *= Throttle;
                // Hacky factor depending on steering so we're forcing down the car. Can be disabled by removing this code
                float steeringFactor;
                // Steering against the slip raises the factor. With a positive slip, steering -1
                // gives 1 and uses maxDriftingLateralForceFactor, while steering +1 gives 0 and
                // the min factor.
                if (angleVelocityXZ > 0.0f)
                {
                    steeringFactor = 0.5f * (1.0f - Steer);
                }
                else
                {
                    steeringFactor = 0.5f * (1.0f + Steer);
                }
                float lerpSteering = Mathf.Lerp(minDriftingLateralForceFactor, maxDriftingLateralForceFactor, steeringFactor);
                angVelFactor *= lerpSteering;
                float invValue = 1f;
                // The drift lateral factor will decrease if we're going out of the drift
                if (!applyHandbrakeSteering)
                {
                    // For example, 0.1 s into a drift with a 0.2 s out duration gives half force.
                    // Handbrake steering before any drift time has accumulated gives none.
                    invValue = outOfDriftTimer / outOfDriftDuration;
                }
                else
                {
                    invValue = timeDrifting / outOfDriftDuration;
                }
                invValue = Mathf.Clamp01(invValue);
                Vector3 localLateralForce = new Vector3(angVelFactor, 0f, posAngVelFactorForward);
                localLateralForce *= invValue;
                driftLateralForce = localToWorld.MultiplyVector(localLateralForce);
            }
            else
            {
                driftLateralForce = Vector3.zero;
            }

            if (!applyHandbrakeSteering)
            {
                // Outside handbrake steering, angular drag moves from the no-steering to the
                // steering value as steering time builds up over timeSteeringToChangeAngDrag.
                float finalAngularDragPerc = Mathf.Clamp01(timeTurning / timeSteeringToChangeAngDrag);
                float finalAngularDrag = Mathf.Lerp(normalAngularDragNoSteering, normalAngularDragSteering, finalAngularDragPerc);
                angularDrag = finalAngularDrag;
            }
            else
            {
                angularDrag = driftingAngularDrag;
            }
        }

        private float GetDriftVelAngleLateralForce()
        {
            // Slip on the wrong side of the drift is clamped to zero, so the force only acts while
            // sliding towards the drift side.
            float tmpAngVelXZ = angleVelocityXZ;
            if (driftingRight)
            {
                tmpAngVelXZ = Mathf.Min(0f, tmpAngVelXZ);
            }
            else
            {
                tmpAngVelXZ = Mathf.Max(0f, tmpAngVelXZ);
            }

            float absAngleVelocityXZ = Mathf.Abs(tmpAngVelXZ);
            float signXZ = Mathf.Sign(tmpAngVelXZ);
            float absAngleSq = absAngleVelocityXZ * absAngleVelocityXZ;
            float absAngleCubed = absAngleSq * absAngleVelocityXZ;
            // Uses a cubic a³ - 2a² + 2a of the slip angle in radians, signed against the slip.
            // For example, a = 0.5 gives 0.625, and with factor 35 and mass 1000 that is about
            // 21875 N opposing the slide.
            float angVelFactor = -signXZ * (absAngleCubed + (-2 * absAngleSq) + (2 * absAngleVelocityXZ)) * driftingLateralForceMassFactor * mass;
            return angVelFactor;
        }

        public float GetMaxWheelsTurningAngle()
        {
            // For example, 250 km/h with 100 and 400 km/h thresholds gives 0.5, so the angle is
            // lerp(14, 7, 0.5) = 10.5 degrees.
            float normalizedSpeedClamped = (groundSpeed - speedForMaximumTurn) / (speedForMinimumTurn - speedForMaximumTurn);
            normalizedSpeedClamped = Mathf.Clamp01(normalizedSpeedClamped);
            return Mathf.Lerp(maximumTurn, minimumTurn, normalizedSpeedClamped);
        }

        /// <summary>
        /// Runs last in ApplyMultithreadForces, after gravity, drag and drift forces are queued.
        /// </summary>
        protected virtual void ApplyExternalForces(float dt)
        {
            // implemented by subclasses
        }

        public virtual void DoFixedUpdate(float dt)
        {
            // Order matters. Ground contact feeds gravity and drag; drag and friction read the
            // drift flag before UpdateDriftingSystem updates it, so they use last tick's state;
            // steering then uses the new state, and forces are pushed to the rigidbody at the end.
            CacheMultithreadAttribs(dt);

            // we need to cache rb values for the next logical tick (since we force/torque update at the end)
            angularVelocity = rb.angularVelocity;
            angularVelIniTick = angularVelocity;
            velocity = rb.velocity;
            acceleration = (velocity - lastVel) * (1.0f / dt);
            lastVel = velocity;

            relativeVelocity = transform.InverseTransformDirection(velocity);
            // gravityUp comes from the configured gravity each tick, so a changed Gravity also
            // changes the ground speed projection and the upright checks.
            gravityUp = -gravity.normalized;
            float dotVal = Vector3.Dot(velocity, gravityUp);
            Vector3 velAux = velocity - dotVal * gravityUp;
            groundSpeed = velAux.magnitude;

            // Engine and gearbox update before any force step, so throttle and braking this tick
            // use their fresh state.
            engine.Update(dt);
            gearbox.Update(dt);

            #region ModifyForcesSection
            CalculateGroundPositionAndNormal(dt);
            UpdateGravity(dt);
            UpdateLinearDrag(dt, relativeVelocity);
            UpdateAngularDrag(dt);
            UpdateWheelsFriction(dt, relativeVelocity);
            UpdateDriftingSystem(dt, relativeVelocity);
            ApplySteering(dt, relativeVelocity);
            ApplyThrottle(dt, relativeVelocity);
            #endregion

            ApplyMultithreadForces(dt);
            SyncTriggerEvents();
        }

        public virtual void ApplyMultithreadForces(float dt)
        {
            // apply the cached force changes to the rigid body
            rb.angularVelocity = angularVelocity;
            rb.angularDrag = angularDrag;

            rb.AddForce(gravityForce, ForceMode.Acceleration);
            rb.AddForce(dragForce, ForceMode.Force);
            rb.AddForce(driftLateralForce);

            ApplyExternalForces(dt);
        }

        public virtual void SyncTriggerEvents()
        {
            // Both events can fire in the same tick only if both flags are set. The flags are
            // cleared at the next cache.
            if (triggerDriftStarted && DriftStarted != null)
            {
                DriftStarted(this);
            }

            if (triggerDriftFinished && DriftFinished != null)
            {
                DriftFinished(this, lastDriftDuration);
            }
        }

        public float GetFrictionTFromSpeed(float speed, float speedForMinFriction)
        {
            // Quadratic ramp to 1. For example, half of speedForMinFriction gives 0.25, and speeds
            // at or above it give 1. Negative speeds are squared, so reversing ramps the same way.
            float t = 1f;
            if (speed < speedForMinFriction)
            {
                t = speed * speed / (speedForMinFriction * speedForMinFriction);
                t = Mathf.Clamp01(t);
            }
            return t;
        }

        public static bool HaveTheSameSign(float a, float b)
        {
            // Zero counts as sharing a sign with any value because the product is then 0.
            return a * b >= 0f;
        }

        public float GetDriveWheelsAvgFwdSlipRatio()
        {
            // Divides by all drive wheels, including airborne ones that add no slip. For example,
            // two drive wheels with one grounded at slip 0.4 average 0.2, and with no drive wheels
            // the result is 0.
            float slipSum = 0f;
            float numDriveWheels = 0f;
            for (int i = 0; i < wheels.Length; ++i)
            {
                Wheel wheel = wheels[i];
                if (wheel.driveWheel)
                {
                    numDriveWheels++;
                    if (wheel.wheelCol.IsGrounded)
                    {
                        slipSum += wheel.wheelCol.ForwardSlip;
                    }
                }
            }

            if (numDriveWheels > 0f)
            {
                slipSum /= numDriveWheels;
            }
            return slipSum;
        }

        protected virtual void DoOnDestroy()
        {
            // Unregisters the controller's callbacks before dropping it, so the controller stops
            // reaching this destroyed car through them.
            if(inputController != null)
            {
                inputController.RegisterCallbacks(false);
            }

            inputController = null;
        }

        protected virtual void DoOnEnable()
        {
        }

        protected virtual void DoUpdate(float dt)
        {
            // Refreshes the cached transform data before the per-frame visual and input work.
            CacheMultithreadAttribs(dt);

            // Multithreading-safe code
            UpdateWheelRotations(dt);
            UpdateWheelsSkidmarks(dt);
            UpdateCenterOfMass();
            UpdateInputs();
            UpdateModifiers();
        }

        protected virtual void DoCollisionEnter(Collision collision)
        {
            if (CollisionEnter != null)
            {
                CollisionEnter(collision, this);
            }

            // Angular drag to make other vehicles not rotate all weird when crashing with us
            UpdateAngularDrag(0.0f);
        }

        protected virtual void DoCollisionStay(Collision collision)
        {
            if (CollisionStay != null)
            {
                CollisionStay(collision, this); 
            }
        }

        /// <summary>
        /// Updates the rigid body mass (because the mass might have changed)
        /// </summary>
        public void UpdateAfterUpgrades()
        {
            // Only the mass is pushed to the rigidbody. Values derived during Init, such as spring
            // stiffness, wheel mass and drift thresholds, keep their earlier results.
            rb.mass = mass;
        }
    }
}
