using UnityEngine;
using Shared.DebugInfo;
using Shared.Maths;

namespace Shared.Vehicle
{
    /// <summary>
    /// Class to model the Engine of a vehicle. We can obtain the current RPMs and the torque to apply to the wheels at a given moment.
    /// This class is replicated in the server to reconstruct the torque to apply, so any change made here should also be done in the Engine class of the server.
    /// Any configuration differences between this class and the server's one can cause inconsistencies.
    /// </summary>
    [System.Serializable]
    public class Engine
    {
        /// <summary>
        /// Engine braking torque is only applied once RPM reaches this factor times minEngineRPM.
        /// With the defaults that is 1.1 * 1000 = 1100 RPM.
        /// </summary>
        public const float MinRPMFactorToConsiderLowRPM = 1.1f;
        /// <summary>
        /// After hitting the limiter, the engine stays cut off until RPM falls below this fraction
        /// of maxEngineRPM. With the defaults that is 0.95 * 7000 = 6650 RPM, which gives
        /// hysteresis so the limiter does not toggle every frame.
        /// </summary>
        public const float OverMaxRPMFactorToEngage = 0.95f;

        #region Fields

        [System.NonSerialized][HideInInspector] private Car car;
        [System.NonSerialized][HideInInspector] private Gearbox gearbox;

        public bool isESPEnabled = true;
        /// <summary>
        /// Lowest throttle scale ESP can apply. It is reached when the average drive-wheel slip is
        /// at or beyond the asymptote slip.
        /// </summary>
        public float espMinThrottleMultiplier = 0.25f;

        public float torqueMultiplier = 300f;   ///< Multiplier to easily adjust the torque

        #region Torque function
        /// <summary>
        /// Piecewise lineal function for torque depending on the RPMs.
        /// This array contains the values for Y, wich are the torque factors [0, 1] for a RPM value;
        /// We use an array because it allows for a very simple GUI editor
        /// </summary>
        public float[] torqueFunction = new float[] { 0.6f, 0.8f, 0.9f, 1.0f, 0.85f };
        #endregion

        public float minEngineRPM = 1000f;
        public float maxEngineRPM = 7000f;

        /// <summary>
        /// When the engine has no resistance applied, due to air resistance, rolling forces, or engine braking,
        /// this is the RPM decrement per second.
        /// </summary>
        public float rpmLostPerSecondWhenDisengaged = 10000f;
        /// <summary>
        /// Engine braking torque is this fraction of the curve torque at the current RPM, with its
        /// sign flipped.
        /// </summary>
        public float engineBrakeThrottleFactor = 0.1f;

        #endregion

        public float RPM { get { return rpm; } set { rpm = value; } }
        public bool ESPActive { get { return espActive; } }
        #region Unexposed Containers

        #region Engine
        internal float rpm;
        #endregion

        private float espThrottleMultiplier = 1f;
        [System.NonSerialized] private LinearFunction torqueFn;
        private bool overMaxRPM;
        /// <summary>
        /// Wheel torque from the last GetTorqueOnDriveWheels call. GetMinMaxWheelRPM reads it, so
        /// that call must run first in a frame.
        /// </summary>
        internal float throttleTorqueApplied;
        internal float brakeTorqueApplied;
        private bool espActive;
        #endregion


        #region Methods

        public void SetupEngine(Car car)
        {
            this.car = car;
            gearbox = car.gearbox;
            rpm = minEngineRPM;
            overMaxRPM = false;
            // Maps RPM in [minEngineRPM, maxEngineRPM] onto the torqueFunction samples, scaled by
            // torqueMultiplier. It is only built here, so edits to torqueFunction, the RPM range
            // or the multiplier take effect on the next SetupEngine.
            torqueFn = new LinearFunction(torqueFunction, minEngineRPM, maxEngineRPM, 0f, torqueMultiplier);
        }

        public void Update(float deltaTime)
        {
            // Check if gearbox engine is engaged
            if (gearbox.EngineEngaged && !overMaxRPM) {
                // Get the average wheel RPMs to obtain the corresponding RPMs for the engine. If any wheel
                // is grounded, interpolate from the currene engine RPM
                bool anyDriveWheelGrounded;
                float avgDriveWheelsRPM = AverageDriveWheelsRPM(out anyDriveWheelGrounded);

                // Neutral gives a ratio of zero, so the wheels cannot drive the RPM there. The
                // throttle decides it instead.
                if (anyDriveWheelGrounded && gearbox.currentGear != 0) {
                    // Obtain the RPM from the wheels, using the total differential ratio
                    float totalRatio = gearbox.TotalDifferentialRatio;
                    float rpmToRealize = avgDriveWheelsRPM * totalRatio;

                    // Change RPM progressively. Clamping does not allow changing RPM immediately
                    float maxChangeRPM = rpmLostPerSecondWhenDisengaged * deltaTime;
                    float deltaRPM = rpmToRealize - rpm;
                    deltaRPM = Mathf.Clamp(deltaRPM, -maxChangeRPM, maxChangeRPM);
                    rpm += deltaRPM;
                } else {
                    // Do not calculate the RPM from the wheels, use the throttle
                    float throttle = car.Throttle > 0 ? car.Throttle : -1f;
                    float deltaRPM = rpmLostPerSecondWhenDisengaged * throttle * deltaTime;
                    rpm += deltaRPM;
                }

                overMaxRPM = rpm >= maxEngineRPM;
            } else {
                /* Gearbox engine is not engaged, because the car is changing gear. In this case, decrease the
                 * RPM of the engine progressively */
                rpm -= rpmLostPerSecondWhenDisengaged * deltaTime;
                // Uses the lower threshold, so the cut-off holds until RPM drops to 95% of the
                // maximum.
                overMaxRPM = rpm >= OverMaxRPMFactorToEngage * maxEngineRPM;
            }

            // ESP can lower rpm here as well, so the floor clamp below must come after this call.
            UpdateESP(deltaTime);

            // Limit RPM
            rpm = Mathf.Max(rpm, minEngineRPM);
        }

        /// <summary>
        /// Returns the torque to apply to the wheels of the car, considering the gear ratios
        /// and the transmission efficiency
        /// </summary>
        public float GetTorqueOnDriveWheels()
        {
            if (!gearbox.EngineEngaged) {
                throttleTorqueApplied = 0f;
            } else {
                float throttle = car.Throttle;

                // If we're going reverse, use the brake as the throttle
                if (gearbox.currentGear < 0) {
                    // In reverse the brake input drives the car, and the negative reverse ratio
                    // turns this into backward torque.
                    throttle = (car.Brake);
                }

                float torque = 0f;
                // Epsilon rather than zero means a tiny residual throttle still counts as off. In
                // that case engine braking applies instead.
                if (throttle > Mathf.Epsilon) {
                    // Accelerating; use throttle
                    torque = throttle * espThrottleMultiplier * torqueFn.GetValue(rpm);
                } else if (rpm >= (MinRPMFactorToConsiderLowRPM * minEngineRPM)) {      // Not going to show engine braking with very low RPM to reduce noise
                    // Simulate braking of the engine.
                    // Make negative, so we will break
                    torque = -engineBrakeThrottleFactor * torqueFn.GetValue(rpm);
                }

                // Scale the torque to deliver it to the wheels
                throttleTorqueApplied = gearbox.ConvertEngineTorqueToWheelsTorque(torque);

                // At or above the limiter no torque reaches the wheels, including engine braking.
                if (rpm >= maxEngineRPM) {
                    throttleTorqueApplied = 0f;
                }
            }
            return throttleTorqueApplied;
        }

        /// <summary>
        /// Gets the maximum and minimum RPMs allowed for the wheels of the car
        /// </summary>
        public void GetMinMaxWheelRPM(out float minRPM, out float maxRPM)
        {
            // Only engine torque that drives the wheels the gear's way ties the minimum wheel RPM
            // to the engine. Engine braking has negative torque, so it falls to the locked-wheel
            // branch.
            if (throttleTorqueApplied * gearbox.TotalDifferentialRatio > 0f && !gearbox.changingGear && gearbox.currentGear != 0) {
                // Currently applying torque to the wheels, to accelerate or deccelerate.
                // Returns the RPM from the engine to the wheels.
                minRPM = gearbox.ConvertEngineRPMToWheelsRPM(rpm);
                // In reverse TotalDifferentialRatio is negative, so both limits come out negative.
                maxRPM = gearbox.ConvertEngineRPMToWheelsRPM(maxEngineRPM);
            } else {
                // Polled from the current RPM for the wheels
                minRPM = 0f;     // Lock wheels

                // Avoid overreving
                maxRPM = gearbox.ConvertEngineRPMToWheelsRPM(maxEngineRPM);
            }

            // In reverse the wheels turn backwards, so the two limits swap to keep min below max.
            if (gearbox.currentGear < 0) {
                float engineLimitRPM = minRPM;
                minRPM = maxRPM;
                maxRPM = engineLimitRPM;
            }
        }

        /// <summary>
        /// Debugs the curves of the engine
        /// </summary>
        public void DebugRender()
        {
            // Draw torque curve
            torqueFn.DebugRender(0.7f, 0.95f, 0.95f, 0.7f, rpm);

            // Calculate avg brake torque
            float avgBrakeTorque = 0;
            foreach (var wheel in car.Wheels) {
                avgBrakeTorque += wheel.wheelCol.absBrakeMultiplier * wheel.wheelCol.BrakeTorque;
            }
            // Divides by the total wheel count, so Wheels must not be empty.
            avgBrakeTorque *= 1f / car.Wheels.Length;

            // Output engine data
            DrawHelper.DrawText(string.Format("RPM = {0:0.0}", rpm), 0.7f, 0.675f);
            DrawHelper.DrawText(string.Format("Wheels Torque = {0:0.0}", throttleTorqueApplied), 0.7f, 0.65f);
            DrawHelper.DrawText(string.Format("Brake Torque = {0:0.0}", brakeTorqueApplied), 0.825f, 0.65f);
            DrawHelper.DrawText(string.Format("Avg Brake Torque = {0:0.0}", avgBrakeTorque), 0.825f, 0.625f);
            DrawHelper.DrawText(string.Format("Speed = {0:0.0}", Utils.MsToKmh(car.GroundSpeed)), 0.7f, 0.625f);
            DrawHelper.DrawText(string.Format("Speed Scaled = {0:0.0}", (0.5f * Utils.MsToKmh(car.GroundSpeed))), 0.7f, 0.6f);
            Color col = espActive ? Color.green : Color.gray;
            DrawHelper.DrawText("ESP", 0.8f, 0.7f, col);
        }
        #endregion

        #region Utility methods
        /// <summary>
        /// Only wheels that are both drive wheels and grounded count. If none are grounded it
        /// returns 0 and anyDriveWheelGrounded is false.
        /// </summary>
        internal float AverageDriveWheelsRPM(out bool anyDriveWheelGrounded)
        {
            anyDriveWheelGrounded = false;
            
            int numGroundedDriveWheels = 0;
            float avgDriveWheelsRPM = 0f;
            
            foreach (var wheel in car.Wheels) {
                if (wheel.driveWheel && wheel.wheelCol.IsGrounded) {
                    anyDriveWheelGrounded = true;
                    ++numGroundedDriveWheels;
                    avgDriveWheelsRPM += wheel.wheelCol.RPM;
                }
            }

            // Perform the avg
            if (numGroundedDriveWheels > 1)
                avgDriveWheelsRPM /= numGroundedDriveWheels;

            return avgDriveWheelsRPM;
        }

        /// <summary>
        /// Used to manually reset the values of the model
        /// </summary>
        public void Reset()
        {
            rpm = minEngineRPM;
        }

        private void UpdateESP(float deltaTime)
        {
            espActive = false;
            espThrottleMultiplier = 1f;
            if (!isESPEnabled)
                return;

            // Check if exceeds the extremum slip. If it does, current speed exceeds current grip of wheels,
            // so we need to make the wheels slide less
            var avgForwardSlip = GetAverageDriveWheelsFwdSlip();
            // ESP is active only when the average slip exceeds the friction curve's extremum slip.
            espActive = avgForwardSlip > car.ForwardWheelFrictionCurve.extremumSlip;
            if (espActive) {
                // Maps slip from extremumSlip to asymptoteSlip onto 0..1. For example, with
                // extremum 0.4, asymptote 0.8 and slip 0.6 the factor is 0.5. With the default
                // 0.25 floor that gives a throttle multiplier of 0.625.
                float factorWithinSlipThreshold = (avgForwardSlip - car.ForwardWheelFrictionCurve.extremumSlip) /
                                            (car.ForwardWheelFrictionCurve.asymptoteSlip - car.ForwardWheelFrictionCurve.extremumSlip);
                factorWithinSlipThreshold = Mathf.Clamp01(factorWithinSlipThreshold);
                espThrottleMultiplier = Mathf.Lerp(1f, espMinThrottleMultiplier, factorWithinSlipThreshold);
                // While ESP is active RPM also drops at a tenth of the disengaged rate.
                rpm -= 0.1f * rpmLostPerSecondWhenDisengaged * deltaTime;
            }
        }

        /// <summary>
        /// Averages slip over all drive wheels, grounded or not. It returns 0 if there are none.
        /// </summary>
        private float GetAverageDriveWheelsFwdSlip()
        {
            int numWheels = 0;
            float avgForwardSlip = 0f;

            for (int i = 0; i < car.Wheels.Length; ++i) {
                if (car.Wheels[i].driveWheel) {
                    avgForwardSlip += car.Wheels[i].wheelCol.ForwardSlip;
                    ++numWheels;
                }
            }
            if (numWheels > 1)
                avgForwardSlip /= numWheels;

            return avgForwardSlip;
        }
        #endregion
    }
}
