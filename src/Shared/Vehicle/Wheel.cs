using UnityEngine;

namespace Shared.Vehicle
{
	/// <summary>
	/// Wheel class: controls the behaviour of a tank wheel in the simulation, each
	/// car must have one of these per each wheel.
	/// </summary>
	public class Wheel
	{
        /// <summary>
        /// Not read anywhere in this class.
        /// </summary>
        private const float WheelSpeedLostPerSecInAir = 0.5f;

		/// <summary>
		/// The rotation between 2 points to start to add skidmark
		/// </summary>
		public const float CosAngleToAddSkidmarks = 0.93969f;	// 20 degrees

		/// <summary>
		/// RPMs/wheelRadius for the max average speed of the wheel to play burnout FX
		/// </summary>
		public const float RPMsPropForBurnout = 1.25f; // RPM = 200, radius = 0.16, averageSpeed = 32
		/// <summary>
		/// Same scale as RPMsPropForBurnout, for detecting a locked wheel: 80 RPM on a 0.16 radius
		/// gives 0.5.
		/// </summary>
		public const float RPMsPropForWheelLock = 0.5f; // RPM = 80, radius = 0.16, averageSpeed = 13

		public static Color GluedSkidmarksColor { get { return new Color (0.1f, 0.7f, 0.3f, 1); } }

		/// <summary>
		/// Car that owns this wheel
		/// </summary>
		public Car car;

		/// <summary>
		/// Wheel part of the model
		/// </summary>
		public WheelVisualInfo wheelGraphic;

		/// <summary>
		/// Wheel collider of the vehicle
		/// </summary>
		public WheelSim wheelCol;

		public bool driveWheel;
		public bool steerWheel;

		/// <summary>
		/// Particle system to instantiate when skidding
		/// </summary>
		public ParticleSystem smokeFX;

		/// <summary>
		/// Particle system that plays when the wheel is touching ground and high RPM's
		/// </summary>
		public ParticleSystem levelWheelFX;

		/// <summary>
		/// Extra steering angle in degrees added on top of the player's steering while drifting.
		/// </summary>
		private float driftingExtraAngle;

		private float lastSteerAngle;

		public float DriftingExtraAngle
		{
			get { return driftingExtraAngle; }
			set { driftingExtraAngle = value;}
		}

		/// <summary>
		/// Resets the wheel visuals. To be called when a wheel gets reset or teleported
		/// in the scene.
		/// </summary>
		public void ResetVisuals ()
		{
			lastSkidmarkIndex = -1;
		}

		/// <summary>
		/// Updates the rotation of the wheel.
		/// </summary>
		public void UpdateRotation (float  dt)
		{
			wheelCol.UpdateCachedAttribs(dt);
			wheelGraphic.transform.position = wheelCol.WheelPos;
			wheelGraphic.UpdateSuspension();

			if (steerWheel)
			{
				// Turning speed is limited to wheelsTurningAngularVel degrees per second, e.g. 180
				// deg/s over a 0.02 s step allows at most 3.6 degrees of change.
				float baseSteerAngle = car.Steer * car.GetMaxWheelsTurningAngle();
				float angle = driftingExtraAngle + baseSteerAngle;

				float maxDeltaAngle = car.wheelsTurningAngularVel * dt;
				float angleDeltaClamped = angle - lastSteerAngle;

				angleDeltaClamped = Mathf.Clamp(angleDeltaClamped, -maxDeltaAngle, maxDeltaAngle);

				angle = lastSteerAngle + angleDeltaClamped;
				
				// The model's angle may exaggerate or limit the physics angle, but the physics
				// parent always gets the rate-limited angle.
				float visualAngle = Mathf.Clamp(angle * car.visualTurningFactor, -car.maxVisualTurnAngle, car.maxVisualTurnAngle);


				Transform parentPhys = wheelCol.transform.parent;
				Vector3 localEulerPhys = parentPhys.localEulerAngles;
				localEulerPhys.y = angle;
				parentPhys.localEulerAngles = localEulerPhys;

				Transform parentGraph = wheelGraphic.transform.parent;
				Vector3 localEulerGraph = parentGraph.localEulerAngles;
				localEulerGraph.y = visualAngle;
				parentGraph.localEulerAngles = localEulerGraph;

				lastSteerAngle = angle;

				wheelGraphic.UpdateTurning(visualAngle);
			}

			// rotation effect
			float wheelAngleDelta = wheelCol.AngularVelocity * dt;
			// Radians to degrees, since Transform.Rotate takes degrees.
			float deltaDegrees = 57.29578f * wheelAngleDelta;
			wheelGraphic.SpinParent.Rotate(new Vector3(deltaDegrees, 0, 0));
		}

		int lastSkidmarkIndex = -1;

		/// <summary>
		/// Skidmarks are only drawn on colliders in the "Ground" layer; the layer is looked up once
		/// per wheel instance.
		/// </summary>
		private int groundLayer = LayerMask.NameToLayer("Ground");
		
		/// <summary>
		/// Updates the skidmarks that the wheel generates to the ground, as 
		/// well as the wheel smoke and the level wheel FXs.
		/// </summary>
		/// <param name="dt">Dt.</param>
		public void UpdateSkidmarks (float dt)
		{
			// dt is used to project the hit point forward, so a paused or zero step would add no
			// useful data.
			if (dt <= 0.0f)
				return;

			bool useSmokeFX = false;

			Vector3 worldVel = wheelCol.GroundVelocity;
			WheelHit groundHit;
			wheelCol.GetGroundHit(out groundHit);
			if (car.skidmarkManager == null || !wheelCol.IsGrounded || groundHit.collider == null || groundHit.collider.gameObject.layer != groundLayer)
			{
				// Breaks the trail so the next skidmark starts a new strip instead of bridging a
				// gap.
				lastSkidmarkIndex = -1;
				useSmokeFX = false;
			}
			else
			{
				int skidmarkIndex = -1;

				Vector3 forward = car.transform.forward;
				Vector2 skidDir = new Vector2(forward.x, forward.z);
				Vector2 moveDir = new Vector2(worldVel.x, worldVel.z);
				skidDir.Normalize();
				moveDir.Normalize();
				
				Vector3 normal = groundHit.normal;

				// The point is moved forward by one step of ground velocity so the mark lines up
				// with where the wheel will be.
				Vector3 matrixPos = groundHit.point + worldVel * dt;

				if (car.drifting)
				{
					// The first node of a drift trail is added with zero intensity, so the strip
					// fades in from transparent.
					float lastSkidmarkIntensity = lastSkidmarkIndex == -1 ? 0.0f : 1.0f;
					skidmarkIndex = car.skidmarkManager.AddSkidMark(matrixPos, normal, lastSkidmarkIntensity, lastSkidmarkIndex);
					useSmokeFX = true;
				}
				else			//driving in a straight line
				{
					if (wheelCol.IsSkidding)
					{
						skidmarkIndex = car.skidmarkManager.AddSkidMark(matrixPos, normal, 1.0f, lastSkidmarkIndex);
					}

					useSmokeFX = wheelCol.IsSkidding || car.engine.ESPActive;
				}

				// Set to -1 when no mark was added this frame, which ends the current trail.
				lastSkidmarkIndex = skidmarkIndex;
			}

			// level wheel fx and burnout effect
			if (levelWheelFX != null)
			{
				// levelWheelFX takes priority; when it is assigned, smokeFX is never driven.
				if (wheelCol.IsGrounded && wheelCol.RPM >= 60.0f && !levelWheelFX.isPlaying)
				{
					levelWheelFX.Play(true);
				}
				else if ((!wheelCol.IsGrounded || wheelCol.RPM < 60.0f) && levelWheelFX.isPlaying)
				{
					levelWheelFX.Stop(true);
				}
			}
			else if (smokeFX != null)
			{
				if (useSmokeFX)
				{
					if (!smokeFX.isPlaying)
					{
						smokeFX.Play();
						// Points the smoke opposite the wheel's ground velocity, set only when the
						// effect starts.
						smokeFX.transform.LookAt(smokeFX.transform.position - worldVel);
					}
				}
				else if (!useSmokeFX && smokeFX.isPlaying)
				{
					smokeFX.Stop();
				}
			}
		}
	}
}
