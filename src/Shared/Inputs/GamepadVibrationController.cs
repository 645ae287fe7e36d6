/*
 * Keeps one scene-wide component that starts and stops rumble on a Rewired player's joysticks.
 * Create finds or builds that component and stores it in the static field that Instance returns.
 */
using UnityEngine;

namespace Shared.Inputs
{
    public class GamepadVibrationController : MonoBehaviour
    {
        private static GamepadVibrationController instance = null;

        public static GamepadVibrationController Instance => instance;

        public float MaxRumbleDuration = 1.0f;

        /// <summary>
        /// Instance stays null until this runs; it first reuses an existing component in the scene
        /// and only creates a new GameObject if none exists.
        /// </summary>
        public static GamepadVibrationController Create()
        {
            if (instance == null)
            {
                instance = FindObjectOfType<GamepadVibrationController>();
                if (instance == null)
                {
                    var gameObject = new GameObject("Rumble Controller");
                    instance = gameObject.AddComponent<GamepadVibrationController>();
                }
            }

            return instance;
        }

        /// <summary>
        /// Clamps the duration first, e.g. 3 becomes 1.0 with the default cap, then drives every
        /// motor on each joystick that supports vibration at the same intensity.
        /// </summary>
        public void StartVibration(Rewired.Player rewiredPlayer, float intensity, float duration)
        {
            duration = Mathf.Min(duration, MaxRumbleDuration);
            foreach (var joystick in rewiredPlayer.controllers.Joysticks)
            {
                if (joystick.supportsVibration)
                {
                    for (int i = 0; i < joystick.vibrationMotorCount; i++)
                    {
                        joystick.SetVibration(i, intensity, duration, false);
                    }
                }
            }
        }

        public void StopVibration(Rewired.Player rewiredPlayer)
        {
            rewiredPlayer.StopVibration();
        }



        public void StartVibration(InputType input, float intensity, float duration)
        {
        }

        public void StopVibration(InputType input)
        {
        }


    }
}
