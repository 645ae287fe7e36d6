/*
 * Computes the spring force one wheel's suspension produces from a ground raycast, keeping
 * displacement, speed and the last force between steps. UpdateAsync runs the chain.
 * CalculateDisplacement turns the hit distance into displacements, CalculateSpringForce applies a
 * cubic spring and an extension-only damper, and CalculateWheelInGroundExtraForce pushes back when
 * the wheel sinks past upperPos. The total fades while the car is airborne. The result is only
 * stored; ApplySuspensionForce is what adds a force to the rigidbody at the wheel.
 * CalculateSuspensionForceForPrediction runs a proportional spring on a copy of the displacement,
 * leaving the stored state untouched.
 */
using UnityEngine;

namespace Shared.Vehicle
{
	/// <summary>
	/// Suspension class: configures vehicle suspension model.
	/// </summary>
	public class Suspension
	{
		/// <summary>
		/// Maximum suspension offset that is applied.
		/// </summary>
		public const float MaxSuspensionOffsetProp = 2.0f;

		/// <summary>
		/// Minimum suspension offset that is applied.
		/// </summary>
		public const float MinSuspensionOffsetProp = -1.0f;

		/// <summary>
		/// Vehicle wheel this suspension is bound to.
		/// </summary>
		private WheelSim wheel;

		/// <summary>
		/// The suspension displacement in the last frame of the simulation.
		/// </summary>
		internal float displacement;

		/// <summary>
		/// The suspension displacement in the previous frame of the simulation.
		/// </summary>
		internal float lastDisplacement;

		/// <summary>
		/// Ideal displacement value without clipping the suspension.
		/// </summary>
		private float idealDisplacement;

		/// <summary>
		/// Actual displacement value measured from a raycast from the wheel.
		/// </summary>
		private float actualDisplacement;

		/// <summary>
		/// Suspension speed in the last frame of the simulation.
		/// </summary>
		private float speed;

		/// <summary>
		/// Distance suspension ray from the wheel beyond suspension range.
		/// </summary>
		private float distToGround;

		private float forceOnCenterOfMass = 0.5f;

		private float wheelInGroundForceFactor = 10.0f;

		private float timeGroundedToAllowDownwardsForce = 0.1f;

		private float carMass = 1000.0f;

		internal Vector3 lastSuspensionForce = new Vector3(0.0f, 0.0f, 0.0f);
		internal Vector3 lastPredictedSuspForce = new Vector3(0.0f, 0.0f, 0.0f);
		internal Vector3 lastPredictedSuspForcePos = new Vector3(0.0f, 0.0f, 0.0f);

		private float idealSuspensionPosFactor;

		/// <summary>
		/// Read from the wheel on every access, so edits to the wheel's suspensionSpring take
		/// effect immediately.
		/// </summary>
		public SuspensionDesc Desc
		{
			get { return wheel.suspensionSpring; }
		}

		public float Displacement
		{
			get { return displacement; }
			set { displacement = value; }
		}

		public float LastDisplacement
		{
			get { return lastDisplacement; }
			set { lastDisplacement = value; }
		}

		public float IdealDisplacement
		{
			get { return idealDisplacement; }
			set { idealDisplacement = value; }
		}

		public float ActualDisplacement
		{
			get { return actualDisplacement; }
			set { actualDisplacement = value; }
		}

		public float DistToGround
		{
			get { return distToGround; }
			set { distToGround = value; }
		}

		public float Speed
		{
			get { return speed; }
			set { speed = value; }
		}

		public Vector3 LastSuspensionForce
		{
			get { return lastSuspensionForce; }
		}

		/// <summary>
		/// Sets the wheel this suspension its bound to.
		/// </summary>
		/// <param name="wheel">the wheel this suspension will be bound to</param>
		public Suspension(WheelSim wheel)
		{
			this.wheel = wheel;
			this.idealDisplacement = 0.0f;
			this.displacement = 0.0f;
			this.lastDisplacement = displacement;

			// Tuning values are copied from the car once, so later changes on the car are not seen
			// by this instance.
			carMass = wheel.Vehicle != null ? wheel.Vehicle.mass : 1000.0f;
			forceOnCenterOfMass = wheel.Vehicle != null ? wheel.Vehicle.suspensionForceOnCenterOfMass : 0.5f;
			this.idealSuspensionPosFactor = wheel.Vehicle.defaultSuspensionRestPosFactor;
			wheelInGroundForceFactor = wheel.Vehicle.suspensionWheelInGroundForceFactor;
			timeGroundedToAllowDownwardsForce = wheel.Vehicle.SuspensionTimeGroundedToAllowDownwardsForce;
		}

		public void UpdateAsync(float dt, bool raycastHitSuccess, RaycastHit raycastInfo)
		{
			// Displacement must be updated first, because the spring force uses the new and
			// previous values it produces.
			CalculateDisplacement(raycastHitSuccess, raycastInfo, out actualDisplacement, out idealDisplacement, out distToGround, out lastDisplacement, ref displacement);

			lastSuspensionForce = CalculateSpringForce(dt, actualDisplacement, displacement, lastDisplacement, distToGround, ref speed);

			Vector3 wheelInGroundForce = CalculateWheelInGroundExtraForce(actualDisplacement, dt);
			lastSuspensionForce += wheelInGroundForce;

			Car vehicle = this.Vehicle;
			if (vehicle.NumWheelsOnGround == 0)
			{
				// Example: with TimeInAirToRemoveSuspensionForces at 0.5 and 0.2 s in the air,
				// factor01 is 0.4 and 60% of the force remains; from 0.5 s on, none remains.
				float factor01 = Mathf.Clamp01(vehicle.TimeJumping / vehicle.TimeInAirToRemoveSuspensionForces);
				float lerp01 = 1 - factor01;
				lastSuspensionForce *= lerp01;
			}
		}

		/// <summary>
		/// Pins the suspension at upperPos and reports no force, so a broken wheel pushes nothing.
		/// </summary>
		public void UpdateBrokenWheel(float dt)
		{
			idealDisplacement = Desc.upperPos;
			lastDisplacement = displacement;
			displacement = idealDisplacement;

			lastSuspensionForce = new Vector3(0.0f, 0.0f, 0.0f);
		}

		protected Car Vehicle { 
			get {
				return wheel.Vehicle;
			}
		}

		/// <summary>
		/// Works on a local copy of displacement and discards the other outputs, so only the
		/// lastPredicted fields change.
		/// </summary>
		public Vector3 CalculateSuspensionForceForPrediction(bool raycastHitSuccess, RaycastHit hit, float dt, float forceFactor)
		{
			if (hit.collider != null)
			{				
				float actualDisplacement_dummy, idealDisplacement_dummy, distToGround_dummy, lastDisplacement_dummy;
				float displacement = this.displacement;

				lastPredictedSuspForcePos = hit.point;

				CalculateDisplacement(raycastHitSuccess, hit, out actualDisplacement_dummy, out idealDisplacement_dummy, out distToGround_dummy, out lastDisplacement_dummy, ref displacement);
				lastPredictedSuspForce = CalculatePredictedSpringForce(hit, displacement, forceFactor);
			}
			else
			{
				lastPredictedSuspForce = new Vector3(0.0f, 0.0f, 0.0f);
				lastPredictedSuspForcePos = new Vector3(0.0f, 0.0f, 0.0f);
			}

			return lastPredictedSuspForce;
		}

		private void CalculateDisplacement(bool raycastHitSuccess, RaycastHit raycastInfo, out float actualDisplacement, out float idealDisplacement, out float distToGround, out float lastDisplacement, ref float displacement)
		{
			if (raycastHitSuccess)
			{
				// Example with radius 0.3 and upperPos -0.1: a hit at 0.75 gives 0.05, within
				// range. A hit at 0.9 gives 0.2, so distToGround is 0.1 past lowerPos 0.1 and the
				// ideal value clamps to 0.1.
				actualDisplacement = raycastInfo.distance - (2.0f * wheel.radius - Desc.upperPos);
				distToGround = Mathf.Max(0.0f, actualDisplacement - Desc.lowerPos);
				idealDisplacement = Mathf.Clamp(actualDisplacement, Desc.upperPos, Desc.lowerPos);				

			}
			else
			{
				// With no hit, the wheel is treated as fully extended.
				idealDisplacement = Desc.lowerPos;
				actualDisplacement = idealDisplacement;
				distToGround = 0.0f;
			}

			// The old displacement must be saved before it is overwritten, because the damper
			// speed is the difference of the two.
			lastDisplacement = displacement;
			displacement = idealDisplacement;
		}

		private Vector3 CalculateSpringForce(float dt, float actualDisplacement, float displacement, float lastDisplacement, float distToGround, ref float speed)
		{
			float compressionRange = Desc.lowerPos - Desc.upperPos;
			float suspForce = 0.0f;

			float compressionReal;
			if (distToGround <= 0.0f)
			{
				float currentCompression = actualDisplacement - Desc.upperPos;
				// Compression is range at upperPos and 0 at lowerPos; beyond lowerPos it goes
				// negative by the gap to the ground.
				compressionReal = compressionRange - currentCompression;
			}
			else
			{
				compressionReal = -distToGround;
			}

			float nonClippedCompression01 = Mathf.Clamp(compressionReal / compressionRange, Suspension.MinSuspensionOffsetProp, Suspension.MaxSuspensionOffsetProp);
			// The cubic 4x³-6x²+4x-0.5 rises steadily; x=0 gives -0.5, x=0.5 gives 0.5 and x=1
			// gives 1.5. With the defaults, range times spring is 2000, so half compression pushes
			// 1000 along Up and full extension pulls 1000 down.
			suspForce = (4.0f * nonClippedCompression01 * nonClippedCompression01 * nonClippedCompression01 - 6.0f * nonClippedCompression01 * nonClippedCompression01 + 4.0f * nonClippedCompression01 - 0.5f) * (compressionRange * Desc.spring);


			// Calculate damper force				
			speed = (displacement - lastDisplacement) / dt;
			float damperForce = speed * Desc.damper * carMass;
			// Only growing displacement (the wheel extending) is damped, and the damper can only
			// reduce the upward push.
			damperForce = Mathf.Max(damperForce, 0.0f);

			float suspensionForce = suspForce - damperForce;
			if (suspForce > 0.0f)
			{
				// Damping may cancel an upward push but never turns it into a pull.
				suspensionForce = System.Math.Max(suspensionForce, 0.0f);
			}
			else if (suspForce < 0.0f && Vehicle.TimeGrounded < timeGroundedToAllowDownwardsForce)
			{
				suspensionForce = 0.0f;
			}

			return (suspensionForce) * wheel.Up;
		}

		private Vector3 CalculatePredictedSpringForce(RaycastHit hitInfo, float displacement, float forceFactor)
		{
			// Example: with factor 0.5 and the defaults, rest is 0, so displacement 0.05 gives
			// -500·forceFactor along Up.
			float currentPos = Mathf.Lerp(Desc.upperPos, Desc.lowerPos, idealSuspensionPosFactor);
			float displacementForIdealPos = displacement - currentPos;
			return -forceFactor * displacementForIdealPos * Desc.spring * wheel.Up;
		}

		private Vector3 CalculateWheelInGroundExtraForce(float actualDisplacement, float dt)
		{
			// small positive value so that the wheel doesn't get into the ground
			float thresholdToCompensateInGroundFromWheelPart = Mathf.Max(0.0f, Desc.upperPos - actualDisplacement);
			
			// dampen extra so that the body doesn't shake and the wheel remains stable
			return wheelInGroundForceFactor * thresholdToCompensateInGroundFromWheelPart * thresholdToCompensateInGroundFromWheelPart * Desc.carMassOnSpring/dt * wheel.Up;
		}

		public void ApplySuspensionForce(Vector3 force)
		{
			lastSuspensionForce = force;
			wheel.VehicleRigidBody.AddForceAtPosition(force, wheel.Position, ForceMode.Force);
		}

	}
}
