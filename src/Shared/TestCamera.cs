/*
 * Flies the object with a gamepad for testing. The right stick turns it, the left stick moves it
 * along its forward and right axes, the shoulder buttons move it along its up axis, and the right
 * trigger speeds movement up. Start also asks an attached Camera for a depth texture.
 */
using UnityEngine;
using Shared.Inputs;

namespace Shared
{
    namespace Cameras
    {
        public class TestCamera : MonoBehaviour
        {
            public float yawFactor = 1.0f;
            public float pitchFactor = 1.0f;
            public float speedFactor = 5.0f;
            public float fastSpeedFactor = 3.0f;

            private GamepadInputs inputs = new GamepadInputs();

            // Use this for initialization
            void Start()
            {
                Camera cam = GetComponent<Camera>();

                if (cam != null)
                {
                    // Makes a depth texture available to shaders rendered by this camera.
                    cam.depthTextureMode = DepthTextureMode.Depth;
                }
            }

            // Update is called once per frame
            void Update()
            {
                float dt = Time.deltaTime;

                float yaw = 0.0f;
                float pitch = 0.0f;

                float upDown = 0.0f;
                float leftRight = 0.0f;
                float zUpDown = 0.0f;
                float speedFactorCur = speedFactor;

                // Refreshes the stick, shoulder and trigger values read below.
                inputs.Update(InputType.Controller1);

                yaw = yawFactor * inputs.rightStickHorizontal;
                pitch = pitchFactor * inputs.rightStickVertical;

                // speedFactorCur is still speedFactor here; the trigger boost applies only in the
                // final position step, on top of it.
                upDown = speedFactorCur * inputs.leftStickVertical;
                leftRight = speedFactorCur * inputs.leftStickHorizontal;
                if (inputs.leftShoulder)
                {
                    zUpDown += speedFactorCur;
                }

                if (inputs.rightShoulder)
                {
                    zUpDown -= speedFactorCur;
                }

                // Trigger at 0 keeps the multiplier at 1, and fully pressed gives fastSpeedFactor;
                // with the defaults, a full stick moves 5 × 3 = 15 units per second.
                speedFactorCur = Mathf.Lerp(1.0f, fastSpeedFactor, inputs.rightTrigger);

                // Update camera transform
                Vector3 euler = transform.localEulerAngles;
                // Stick values are added to the Euler angles each frame, in degrees, since
                // localEulerAngles uses degrees.
                euler.x += pitch;
                euler.y += yaw;
                transform.localEulerAngles = euler;

                transform.position += dt * speedFactorCur * (transform.forward * upDown + transform.right * leftRight + transform.up *  zUpDown);
            }
        }
    }
}
