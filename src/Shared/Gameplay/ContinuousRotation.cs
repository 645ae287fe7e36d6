/*
 * Spins the object about one local axis at a fixed rate. It keeps its own copy of the Euler
 * angles, seeded in Start, advances the chosen component each frame and writes the whole vector
 * back, so any rotation set elsewhere on this transform is overwritten.
 */
using UnityEngine;

using Shared.Maths;

namespace Shared.Gameplay
{
    [DisallowMultipleComponent]
    public class ContinuousRotation: MonoBehaviour
    {
        public AxisType axis = AxisType.Y;  //! Rotation axis
        public float angVelDegs = 90.0f;    //! Angular velocity in degrees per second
        private Vector3 localAngles = new Vector3(0,0,0);  //! Current local rotation (mirrored here to save GC allocs)

        private void Start()
        {
            localAngles = transform.localEulerAngles;
        }

        private void Update()
        {
            float deltaTime = Time.deltaTime;

            switch(axis)
            {
                case AxisType.X:
                    // At angVelDegs 90 and a 0.02 s frame, the angle advances 1.8 degrees before
                    // the sum passes through MathUtils.NormalizeAngleDegs.
                    localAngles.x = MathUtils.NormalizeAngleDegs(localAngles.x + (angVelDegs * deltaTime));
                    break;
                case AxisType.Y:
                    localAngles.y = MathUtils.NormalizeAngleDegs(localAngles.y + (angVelDegs * deltaTime));
                    break;
                case AxisType.Z:
                    localAngles.z = MathUtils.NormalizeAngleDegs(localAngles.z + (angVelDegs * deltaTime));
                    break;
            }

            transform.localEulerAngles = localAngles;
        }
    }
}
