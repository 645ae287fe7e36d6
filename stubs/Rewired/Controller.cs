// Stand-in for the Rewired input plugin: plain C# over the engine stand-in's input, no Rewired here. This file: Controller and Joystick.
using System;

namespace Rewired
{
    public abstract class Controller
    {
        private readonly int controllerId;
        private readonly string controllerName;
        private readonly ControllerType controllerType;

        protected Controller(int id, string name, ControllerType type)
        {
            controllerId = id;
            controllerName = name ?? "";
            controllerType = type;
        }

        public int id { get { return controllerId; } }
        public string name { get { return controllerName; } }
        public ControllerType type { get { return controllerType; } }
    }

    /// <summary>
    /// A gamepad. Its id is the system joystick index from 0: joystick id n is read from the engine
    /// stand-in's input as "Joy{n+1}AxisK" axes and KeyCode.Joystick{n+1}ButtonK keys. Vibration
    /// only records motor levels (readable through the host-side MotorLevels).
    /// </summary>
    public sealed class Joystick : Controller
    {
        private readonly float[] levels;
        private readonly float[] stopTimes;   // engine real time at which a motor stops; 0 = no limit

        /// <summary>Host side: a joystick with that system index, name and number of vibration motors.</summary>
        public Joystick(int id, string name = "Joystick", int vibrationMotorCount = 2)
            : base(id, name, ControllerType.Joystick)
        {
            if (vibrationMotorCount < 0)
                throw new ArgumentOutOfRangeException("vibrationMotorCount");
            levels = new float[vibrationMotorCount];
            stopTimes = new float[vibrationMotorCount];
        }

        /// <summary>The player this joystick is assigned to, or null.</summary>
        internal Player Owner { get; set; }

        public bool supportsVibration { get { return levels.Length > 0; } }

        public int vibrationMotorCount { get { return levels.Length; } }

        /// <summary>
        /// Sets one motor's level (clamped to 0..1) for duration seconds of the engine's real time
        /// (no limit if duration is 0 or less); stopOtherMotors sets the others to 0. An index out
        /// of range is ignored.
        /// </summary>
        public void SetVibration(int motorIndex, float motorLevel, float duration, bool stopOtherMotors)
        {
            if (motorIndex < 0 || motorIndex >= levels.Length)
                return;
            if (stopOtherMotors)
            {
                for (int i = 0; i < levels.Length; ++i)
                {
                    levels[i] = 0f;
                    stopTimes[i] = 0f;
                }
            }
            float level = float.IsNaN(motorLevel) ? 0f : Math.Max(0f, Math.Min(1f, motorLevel));
            levels[motorIndex] = level;
            stopTimes[motorIndex] = duration > 0f && level > 0f ? Now() + duration : 0f;
        }

        /// <summary>All motors to 0.</summary>
        public void StopVibration()
        {
            for (int i = 0; i < levels.Length; ++i)
            {
                levels[i] = 0f;
                stopTimes[i] = 0f;
            }
        }

        /// <summary>
        /// HOST SIDE (not Rewired): the current level of each motor, a copy; a motor whose duration
        /// has run out reads 0.
        /// </summary>
        public float[] MotorLevels
        {
            get
            {
                float now = Now();
                float[] result = new float[levels.Length];
                for (int i = 0; i < levels.Length; ++i)
                {
                    if (stopTimes[i] > 0f && now >= stopTimes[i])
                    {
                        levels[i] = 0f;
                        stopTimes[i] = 0f;
                    }
                    result[i] = levels[i];
                }
                return result;
            }
        }

        private static float Now()
        {
            return UnityEngine.Time.realtimeSinceStartup;
        }
    }
}
