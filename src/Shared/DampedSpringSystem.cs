/*
 * Moves a point toward a target with a spring and velocity damping, while keeping it inside a box
 * around the target. The box is measured along three caller-set axes, so it can follow an object's
 * orientation. Callers set the axes with SetLocalTransform, then call Update each step, optionally
 * passing a new target; Reset puts the point on the target. Serializable, so its tuning fields can
 * be stored on a component.
 */
using System;
using UnityEngine;

namespace Shared
{
    namespace Cameras
    {
        [Serializable]
        public class DampedSpringSystem
        {
            public float springK = 5.0f;
            public float damping = 10.0f;
            /// <summary>
            /// Half-extents of the box along right, up and fwd, centered on idealPos.
            /// </summary>
            public Vector3 localMaxDist = new Vector3(1.0f, 1.0f, 1.0f);

            public Vector3 Pos
            {
                get { return pos;}
                set { pos = value;}
            }

            public Vector3 Vel 
            { 
                get { return vel; }
                set { vel = value; }
            }

            public Vector3 IdealPos
            {
                get { return idealPos; }
                set { idealPos = value; }
            }

            public Vector3 Right
            {
                get { return right; }
                set { right = value; }
            }

            public Vector3 Up
            {
                get { return up; }
                set { up = value; }
            }

            public Vector3 Fwd
            {
                get { return fwd; }
                set { fwd = value; }
            }

            private Vector3 idealPos = new Vector3();
            private Vector3 right = new Vector3(1, 0, 0);
            private Vector3 up = new Vector3(0, 1, 0);
            private Vector3 fwd = new Vector3(0, 0, 1);

            private Vector3 pos;
            private Vector3 vel;

            public DampedSpringSystem()
            {
            }

            public DampedSpringSystem(float springK, float damping, Vector3 maxDist)
            {
                this.springK = springK;
                this.damping = damping;
                localMaxDist = maxDist;
            }

            public void Reset()
            {
                pos = idealPos;
                vel = new Vector3(0, 0, 0);
            }

            public void Reset(Vector3 idealPos)
            {
                this.idealPos = idealPos;
                Reset();
            }

            /// <summary>
            /// Unlike the other overloads, keeps the given velocity instead of zeroing it.
            /// </summary>
            public void Reset(Vector3 idealPos, Vector3 vel)
            {
                this.idealPos = idealPos;
                pos = idealPos;
                this.vel = vel;
            }
                        
            public void SetLocalTransform(Vector3 right, Vector3 up, Vector3 fwd)
            {
                this.right = right;
                this.up = up;
                this.fwd = fwd;
            }

            public void Update(float dt)
            {
                // Also protects the division by dt at the end of this method.
                if (dt < Mathf.Epsilon)
                {
                    return;
                }

                Vector3 oldPos = pos;

                // Apply damping (note: load the samples per second knowledge into current frame!)
                float velocityFactor = Mathf.Max(0, 1.0f - damping * dt);
                // The damping factor drops to 0 for large steps: with damping 10, dt 0.016 gives
                // 0.84, while a dt of 0.1 or more cancels the velocity entirely.
                vel *= velocityFactor;

                // Apply spring imbalance force
                Vector3 springForce = (idealPos - pos) * springK;

                // Velocity is updated before position, and the spring acts as an acceleration on a
                // unit mass.
                vel += springForce * dt;
                pos += vel * dt;

                // Clamp along axes in local space
                Vector3 localPos = WorldToLocalPos(pos);
                localPos.x = Mathf.Clamp(localPos.x, -localMaxDist.x, localMaxDist.x);
                localPos.y = Mathf.Clamp(localPos.y, -localMaxDist.y, localMaxDist.y);
                localPos.z = Mathf.Clamp(localPos.z, -localMaxDist.z, localMaxDist.z);
                // The round trip through local space returns the same point only when right, up
                // and fwd are orthonormal.
                pos = LocalToWorldPos(localPos);

                // Velocity is rebuilt from the clamped displacement, so reaching the box limit
                // removes the velocity that would push past it; moving 0.01 in dt 0.02 gives 0.5.
                vel = (1.0f / dt) * (pos - oldPos);
            }

            public void Update(float dt, Vector3 idealPos)
            {
                this.idealPos = idealPos;
                Update(dt);
            }

            private Vector3 WorldToLocalPos(Vector3 pos)
            {
                // Local coordinates are relative to idealPos, so the clamp limits the distance
                // from the target, not from the world origin.
                Vector3 localPos = pos - idealPos;
                float x = Vector3.Dot(localPos, right);
                float y = Vector3.Dot(localPos, up);
                float z = Vector3.Dot(localPos, fwd);

                return new Vector3(x, y, z);
            }

            private Vector3 LocalToWorldPos(Vector3 localPos)
            {
                return idealPos + localPos.x * right + localPos.y * up + localPos.z * fwd;
            }
        }
    }
}
