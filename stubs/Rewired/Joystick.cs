// Stand-in for the Rewired input plugin: plain C# over the engine stand-in's input, no Rewired here. This file: Joystick.
using System;

namespace Rewired
{
    /// <summary>
    /// A gamepad; its id is the system joystick index from 0, read from the engine stand-in's input
    /// as "Joy{id+1}AxisK" and KeyCode.Joystick{id+1}ButtonK. Vibration only records motor levels
    /// (host side: MotorLevels).
    /// </summary>
    public sealed class Joystick
    {
        private readonly float[] levels;
        private readonly float[] stopTimes;   // engine real time at which a motor stops; 0: no limit

        /// <summary>Host side: a joystick with that system index and number of vibration motors.</summary>
        public Joystick(int id, int vibrationMotorCount = 2)
        {
            this.id = id;
            levels = new float[vibrationMotorCount];
            stopTimes = new float[vibrationMotorCount];
        }

        public int id { get; private set; }

        internal Player Owner { get; set; }

        public bool supportsVibration { get { return levels.Length > 0; } }

        public int vibrationMotorCount { get { return levels.Length; } }

        /// <summary>One motor's level (clamped to 0..1) for duration seconds of engine real time (no limit if 0 or less); stopOtherMotors sets the others to 0.</summary>
        public void SetVibration(int motorIndex, float motorLevel, float duration, bool stopOtherMotors)
        {
            if (motorIndex < 0 || motorIndex >= levels.Length)
                return;
            if (stopOtherMotors)
                StopVibration();
            levels[motorIndex] = Math.Max(0f, Math.Min(1f, motorLevel));
            stopTimes[motorIndex] = duration > 0f ? UnityEngine.Time.realtimeSinceStartup + duration : 0f;
        }

        public void StopVibration()
        {
            Array.Clear(levels, 0, levels.Length);
            Array.Clear(stopTimes, 0, stopTimes.Length);
        }

        /// <summary>HOST SIDE (not Rewired): each motor's level now; a motor whose time ran out reads 0.</summary>
        public float[] MotorLevels
        {
            get
            {
                float[] now = new float[levels.Length];
                for (int i = 0; i < levels.Length; ++i)
                    now[i] = stopTimes[i] > 0f && UnityEngine.Time.realtimeSinceStartup >= stopTimes[i] ? 0f : levels[i];
                return now;
            }
        }
    }
}
