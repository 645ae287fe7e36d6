using UnityEngine;
using Shared.DebugInfo;

namespace Shared.Vehicle
{
    /// <summary>
    /// Delegate that tells when there was a gear change in the gearbox.
    /// </summary>
    /// <param name="source">Gearbox that sended the event.</param>
    public delegate void GearboxDelegate(Gearbox source);

    /// <summary>
    /// Contains the values of the differential ratio to modify the torque applied to the wheels.
    /// This class is replicated in the server to reconstruct the torque to apply, so any change made here should also be done in the Gearbox class of the server.
    /// Any configuration differences between this class and the server's one can cause inconsistencies.
    /// </summary>
    [System.Serializable]
    public class Gearbox
    {
        #region Fields
        /// <summary>
        /// Reverse can only be selected from neutral when forward speed is at most 1. Speed is
        /// taken from RelativeVelocity.z.
        /// </summary>
        private const float MinSpeedToAllowEngagingBackGear = 1f;           ///< To engage the reverse gear, we must be at most at this speed, to avoid going reverse while moving forward

        public float gearChangeTime = 0.2f;
        public float minTimeBetweenGearChanges = 0.3f;

        public float transmissionEfficiency = 0.75f;
        public float differentialRatio = 3.5f;

        /// <summary>
        /// Ratio values for the gearbox. Indexing starts on 0, but relates with the gear 1
        /// </summary>
        public float[] gearRatios = { 2.66f, 1.78f, 1.30f, 1.00f, 0.74f, 0.50f };

        public bool automaticGearbox = true;

        public float rpmsPercToShiftUp = 0.95f;
        public float rpmsPercToShiftDown = 0.5f;

        [HideInInspector] private Car car;
        [HideInInspector] private Engine engine;

        // Containers
        internal int currentGear;
        internal bool changingGear;
        private float engagingTimer;
        private int prevGear;
        private float rpmsToShiftUp;
        private float rpmsToShiftDown;
        private float timeSinceLastGearChange;
        private bool forceNoGear;
        #endregion

        #region Class Events
        public event GearboxDelegate GearShiftedUp;
        public event GearboxDelegate GearShiftedDown;
        #endregion

        #region Properties
        /// <summary>
        /// The engine is disconnected for gearChangeTime after each shift between driving gears.
        /// </summary>
        internal bool EngineEngaged { get { return !changingGear; } }

        /// <summary>
        /// Returns if the car is changing of gear and the engine is disengaged
        /// </summary>
        public bool ShiftingGears { get { return changingGear; } }

        /// <summary>
        /// Obtains a value that describes the current gear of the car.
        /// </summary>
        public int CurrentGear { get { return currentGear; } }

        public int PrevGear { get { return prevGear; } }

        internal float TotalDifferentialRatio
        {
            get
            {
                float ratio;
                // Reverse reuses the first gear's ratio, negated.
                if (currentGear < 0)
                    ratio = -gearRatios[0];     // Reverse
                else if (currentGear == 0 || changingGear)
                    ratio = 0f;                 // Stopped or changing gear
                else
                    ratio = gearRatios[currentGear - 1];
                return ratio * differentialRatio;
            }
        }

        /// <summary>
        /// Set to true to force setting gear 0 automatically.
        /// Setting to false does not modify the current gear
        /// </summary>
        public bool ForceNoGear { get { return forceNoGear; } set { forceNoGear = value; } }
        #endregion


        #region Methods
        /// <summary>
        /// Sets up the gearbox for the given car.
        /// </summary>
        public void SetupGearbox(Car car)
        {
            this.car = car;
            engine = car.engine;

            // Set default gear
            currentGear = 0;
            changingGear = false;
            engagingTimer = 0f;

            // Compute values for changing gear
            rpmsToShiftUp = engine.minEngineRPM + (engine.maxEngineRPM - engine.minEngineRPM) * rpmsPercToShiftUp;
            rpmsToShiftDown = engine.minEngineRPM + (engine.maxEngineRPM - engine.minEngineRPM) * rpmsPercToShiftDown;
        }

        /// <summary>
        /// Updates the gearbox.
        /// </summary>
        /// <param name="deltaTime">Seconds since last frame.</param>
        public void Update(float deltaTime)
        {
            // This counter is never reset except by shifting, so it can grow without limit while
            // driving.
            timeSinceLastGearChange += deltaTime;

            if (changingGear) {
                engagingTimer += deltaTime;
                if (engagingTimer >= gearChangeTime) {
                    changingGear = false;
                    engagingTimer = 0f;
                }
            } else if (automaticGearbox) {
                UpdateAutomaticGearbox();
            }
        }

        /// <summary>
        /// Transforms the engine torque to the wheels torque, by calculating the tranmission efficiency and
        /// the total differential ratio.
        /// </summary>
        /// <param name="torque">Engine torque.</param>
        /// <returns>Wheels Torque</returns>
        public float ConvertEngineTorqueToWheelsTorque(float torque)
        {
            float ratio = TotalDifferentialRatio * transmissionEfficiency;
            return torque * ratio;
        }

        /// <summary>
        /// Transforms the engine RPM to the wheels RPM, by calculating the total differential ratio.
        /// </summary>
        /// <param name="rpm">Engine RPM.</param>
        /// <returns>Wheels RPM</returns>
        public float ConvertEngineRPMToWheelsRPM(float rpm)
        {
            float ratio = TotalDifferentialRatio;
            return rpm / ratio;
        }

        /// <summary>
        /// Used to manually reset the values of the model
        /// </summary>
        public void Reset()
        {
            currentGear = 0;
            changingGear = false;
            engagingTimer = 0f;
        }

        /// <summary>
        /// Debugs the state of the gearbox
        /// </summary>
        public void DebugRender(Vector2 topLeft)
        {
            Color activeCol, unactiveCol;
            activeCol = new Color(1f, 1f, 1f);
            unactiveCol = new Color(0.25f, 0.25f, 0.25f);

            Vector2 pos = topLeft;
            DrawHelper.DrawText("differential ratio = " + differentialRatio + ", transmission efficiency = " + transmissionEfficiency, pos);
            pos.y -= 0.022f;
            DrawHelper.DrawText("total ratio = " + TotalDifferentialRatio + "(with efficiency = " +
                                (TotalDifferentialRatio * transmissionEfficiency) + ")", pos);
            pos.y -= 0.022f;

            Color curCol = (currentGear == -1) ? activeCol : unactiveCol;
            DrawHelper.DrawText("Rear - " + (-gearRatios[0]), pos, curCol);
            pos.y -= 0.022f;

            curCol = (currentGear == 0) ? activeCol : unactiveCol;
            DrawHelper.DrawText("Stop - 0.0", pos, curCol);
            pos.y -= 0.022f;

            // Draw gearboxes
            for (int i = 0; i < gearRatios.Length; ++i) {
                string gearNumName = (i + 1).ToString();
                curCol = (currentGear == (i + 1)) ? activeCol : unactiveCol;
                DrawHelper.DrawText(gearNumName + " gear - " + gearRatios[i], pos, curCol);
                pos.y -= 0.022f;
            }

            float fillPerc = Mathf.Clamp01(engagingTimer / gearChangeTime);
            Vector2 posStart = new Vector2(topLeft.x + 0.1f, topLeft.y - 0.044f);
            Vector2 posEnd = new Vector2(topLeft.x + 0.1f + 0.025f, pos.y);

            DrawHelper.DrawVerticalFillingBar(posStart, posEnd, fillPerc, Color.blue);

            pos.x += 0.075f;
            DrawHelper.DrawText("engaging timer = " + engagingTimer, pos);
        }
        #endregion

        #region Utility methods
        private void UpdateAutomaticGearbox()
        {
            // Min time to change gears, and do not change if we're going forward to reverse
            if ((timeSinceLastGearChange < minTimeBetweenGearChanges) && (currentGear != 0))
                return;

            if (forceNoGear) {
                currentGear = 0;
                return;
            }

            // Update
            if (currentGear > 0) {
                // Forward
                if (MustShiftGearUp()) {
                    ShiftGearUp();
                } else if (MustShiftGearDown()) {
                    ShiftGearDown();
                }
            }
            else
            {
                // In reverse or neutral
                if (currentGear == 0 && car.Throttle > 0f) {
                    ShiftGearUp();
                } else if ((currentGear == 0) && (car.RelativeVelocity.z <= MinSpeedToAllowEngagingBackGear) &&
                            (car.Brake > 0f)) {                    // If we're going slowly and brake, go reverse
                    ShiftGearDown();
                } else if (currentGear < 0 && engine.rpm <= rpmsToShiftDown && car.Brake == 0f) {
                    ShiftGearUp();
                }
            }
        }

        // Condition for shifting the gear upwards
        private bool MustShiftGearUp()
        {
            bool any;

            int numWheelsOnGround;
            float avgWheelsAngularVel = GetAverageDriveWheelsGroundAngVel(out numWheelsOnGround) * Utils.RadsPerSecondToRPM;
            float avgWheelsRPM = engine.AverageDriveWheelsRPM(out any);

            // Calculate engine RPM given avg wheel velocity
            float wheelRPMsOnEngine = 0.5f*(avgWheelsAngularVel + avgWheelsRPM) * car.gearbox.TotalDifferentialRatio;
            float engineRPM = engine.rpm;

            float wheelAndEngineAvg = 0.5f * (wheelRPMsOnEngine + engineRPM);
            return (wheelAndEngineAvg >= rpmsToShiftUp) && (numWheelsOnGround > 0);
        }

        // Condition for shifting the gear downwards
        private bool MustShiftGearDown()
        {
            // Avoid shifting down when accelerating hard from Gear 1 to Gear 0
            float localRpmsToShiftDown = rpmsToShiftDown;
            // Scales the down-shift threshold by (gear / 5)^2 when not braking. For example, in
            // gear 2 the default 4000 becomes 4000 * 0.16 = 640, so low gears hold much longer.
            if ((car.Throttle >= 0.0f) && (currentGear > 0)) {
                float alpha = Mathf.Min(1, 1f*currentGear / 5f);
                alpha *= alpha;
                localRpmsToShiftDown *= alpha;
            }

            int numWheelsOnGround;
            float avgWheelsAngularVel = GetAverageDriveWheelsGroundAngVel(out numWheelsOnGround) * Utils.RadsPerSecondToRPM;
            bool any;
            float avgWheelsRPM = engine.AverageDriveWheelsRPM(out any);
            // Calculate engine RPM given avg wheel velocity
            float wheelRPMsOnEngine = 0.5f * (avgWheelsAngularVel + avgWheelsRPM) * car.gearbox.TotalDifferentialRatio;

            // Check condition
            if (wheelRPMsOnEngine <= localRpmsToShiftDown)
            {
                if (currentGear > 1 || car.Throttle == 0.0f)  // Do not shift down to neutral when accelerating a lot
                    return numWheelsOnGround > 0;
            }
            return false;
        }

        private float GetAverageDriveWheelsGroundAngVel(out int numWheelsOnGround)
        {
            float avgWheelsAngularVel = 0f;
            numWheelsOnGround = 0;

            // This always reads four wheels, whether or not they are drive wheels. Wheels must
            // have at least four entries.
            for (int i = 0; i < 4; ++i) {
                if (car.Wheels[i].wheelCol.IsGrounded) {
                    avgWheelsAngularVel += (car.Wheels[i].wheelCol.GroundFwdSpeed / car.Wheels[i].wheelCol.radius);
                    numWheelsOnGround += 1;
                }
            }

            // Normalize average
            if (numWheelsOnGround > 1) {
                avgWheelsAngularVel /= numWheelsOnGround;
            }

            return avgWheelsAngularVel;
        }

        // Shifts the gear of the car.
        public void ShiftGearUp()
        {
            if (currentGear < gearRatios.Length) {
                // Leaving neutral engages at once, without a disengaged shift period.
                if (currentGear != 0) {
                    changingGear = true;
                    engagingTimer = 0f;
                    prevGear = currentGear;
                }

                currentGear++;
                timeSinceLastGearChange = 0f;
                if (GearShiftedUp != null)
                    GearShiftedUp(this);
            }
        }

        // Returns to the previous gear of the car
        public void ShiftGearDown()
        {
            if (currentGear > -1) {
                // Shifting from neutral to reverse likewise skips the disengaged period.
                if (currentGear != 0) {                            // To neutral or back does not change
                    changingGear = true;
                    engagingTimer = 0f;
                    prevGear = currentGear;
                }

                currentGear--;
                timeSinceLastGearChange = 0f;
                if (GearShiftedDown != null)
                    GearShiftedDown(this);
            }
        }

        /// <summary>
        /// Used to force a gear want and set it to the gearbox without any animations or changes in the gear
        /// </summary>
        public void ForceSetGear(int gear)
        {
            currentGear = gear;
            prevGear = gear;
            timeSinceLastGearChange = 0f;
            // Also cancels any shift in progress. engagingTimer is left as it is, but Update
            // resets it at the next shift.
            changingGear = false;
        }
        #endregion
    }
}
