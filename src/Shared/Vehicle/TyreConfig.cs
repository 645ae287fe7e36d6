using UnityEngine;

namespace Shared.Vehicle
{
	/// <summary>
	/// Tyre configuration.
	/// 
	/// This class is used by the physic wheel simulation of the car and stores the 
	/// readable values of the tyre's physical constants, from which the tyre forces
	/// of a wheel are calculated.
	/// </summary>
	[System.Serializable]
	public class TyreConfig
	{
		/// <summary>
		/// Simulates the extra grip of newer tyres, qualitative value of tyre brand
		/// Multiplier for forward and sidewars friction
		/// </summary>
		public float tyreEfficiency = 1.0f;

		/// <summary>
		/// Curves of the maximum forward and sideways force against the load on the wheel.
		/// </summary>
		public SlipForceVsWeightCurve forwardForceVsLoad = new SlipForceVsWeightCurve(SlipForceVsWeightCurve.DefaultForwardCurve);

		public SlipForceVsWeightCurve sidewaysForceVsLoad = new SlipForceVsWeightCurve(SlipForceVsWeightCurve.DefaultSidewaysCurve);

		/// <summary>
		/// Asymptote slip.
		/// 
		/// Value in the x coordinates of aligned with the curve value after stope = 0.
		/// 
		/// In WheelFrictionCurve of PhysX, correctly configured values are 80 for the 
		/// forward asymptote and 0.5 for side stiffness. Sadly, the friction is
		/// calcualted in units that aren't readily readable (it uses meters and
		/// spins per second).
		/// </summary>
		public float forwardAsymptoteSlip = 1.0f;

		/// <summary>
		/// Extremum slip.
		/// 
		/// Value in the x coordinates of the curve where the maximum y value is.
		/// 
		/// In WheelFrictionCurve of PhysX, correctly configured values are 0.02 for the 
		/// forward extremum and 0.15 for the side extremum. Sadly, the friction is
		/// calcualted in units that aren't readily readable (it uses meters and
		/// spins per second).
		/// </summary>
		public float forwardExtremumSlip = 0.25f;
		/// <summary>
		/// Sideways counterparts of the forward extremum and asymptote slip above.
		/// </summary>
		public float sidewaysAsymptoteSlip = 1.0f;
		public float sidewaysExtremumSlip = 0.25f;


		/// <summary>
		/// Forward friction stiffness value of the tyre.
		/// 
		/// This values sets the maximum forwards friction of the tyre.
		/// Larger values, up to a point, provide better grip in low speeds
		/// and acceleration.
		/// </summary>
		public float forwardFrictionExtremumValue = 10.0f;

		/// <summary>
		/// Forward friction stiffness value of the tyre.
		/// 
		/// This values sets the asymptotic forwards friction of the tyre.
		/// Larger values, up to a point, provide better grip when the tyre
		/// has already been skidding.
		/// 
		/// PhysX NOTE: In PhysX, the forwards asymptote must always be <=
		/// the forwards extremum.
		/// </summary>
		public float forwardFrictionAsymptoteValue = 5.0f; // must be < given forwardStiffnessValue for correct friction curve in PhysX

		/// <summary>
		/// 
		/// Speed in m/s where the sidewaysFrictionExtremumMinValue is
		/// the value of the sidewaysStiffnessValue
		/// 
		/// We use this speed because high sideways friction will cause the tank to
		/// overturn even more.
		/// </summary>
		public float speedForMinSidewaysFriction = 200.0f;

		/// <summary>
		/// Sideways friction stiffness value of the tyre.
		/// 
		///  This values sets the maximum sideways friction of the tyre.
		///  Larger values, up to a point, provide better grip in low speeds
		/// and cornering.
		/// </summary>
		public float sidewaysFrictionExtremumMaxValue = 12.0f;

		/// <summary>
		/// Value of the asymptote friction at high speed
		/// </summary>
		public float sidewaysFrictionExtremumMinValue = 7.0f;

		/// <summary>
		/// Sideways friction stiffness value of the tyre.
		/// 
		///  This values sets the asymptotic sideways friction of the tyre.
		///  Larger values, up to a point, provide better grip when the tyre
		/// has already been skidding.
		///
		/// PhysX NOTE: In PhysX, the sidewaysAsymptote must always be <=
		/// the sidewaysExtremum.
		/// </summary>
		public float sidewaysFrictionAsymptoteMaxValue = 10.0f; // must be < given sidewaysStiffnessValue for correct friction curve in PhysX
		/// <summary>
		/// Reached at speedForMinSidewaysFriction, following the same scheme as
		/// sidewaysFrictionExtremumMinValue.
		/// </summary>
		public float sidewaysFrictionAsymptoteMinValue = 5.0f;

		/// <summary>
		/// 
		/// Speed in m/s where the handbrakeFrictionExtremumMinValue is
		/// the value of the sidewaysStiffnessValue
		/// 
		/// We use this speed because high sideways friction will cause the tank to
		/// overturn even more.
		/// </summary>
		public float speedForMinHandbrakeFriction = 200.0f;

		/// <summary>
		/// Sideways friction stiffness value of the tyre.
		/// 
		///  This values sets the maximum sideways friction of the tyre.
		///  Larger values, up to a point, provide better grip in low speeds
		/// and cornering.
		/// </summary>
		public float handbrakeFrictionExtremumMaxValue = 4.0f;

		/// <summary>
		/// Value of the asymptote friction at high speed
		/// </summary>
		public float handbrakeFrictionExtremumMinValue = 1.0f;

		/// <summary>
		/// Sideways friction stiffness value of the tyre.
		/// 
		///  This values sets the asymptotic sideways friction of the tyre.
		///  Larger values, up to a point, provide better grip when the tyre
		/// has already been skidding.
		///
		/// PhysX NOTE: In PhysX, the sidewaysAsymptote must always be <=
		/// the sidewaysExtremum.
		/// </summary>
		public float handbrakeFrictionAsymptoteMaxValue = 2.0f;
		/// <summary>
		/// Reached at speedForMinHandbrakeFriction; keep it at or below
		/// handbrakeFrictionExtremumMinValue for the same PhysX rule.
		/// </summary>
		public float handbrakeFrictionAsymptoteMinValue = 0.75f;


		/// <summary>
		/// Extra lateral friction that fights the sideways sliding when steer is neutral.
		/// 
		/// Default 1.25 to leave .25 extra gripping friction for cornering.
		/// </summary>
		public float extraLateralFrictionNoSteering = 1.25f;


		/// <summary>
		/// Threshold of steering that counts as none. 
		/// 
		/// Absolute steering must be under this threshold to be considered "no steering".
		/// This is a small value that can be used to compensate for controller slight offsets.
		/// </summary>
		public float steeringForNoExtraLatFriction = 0.1f;


		/// <summary>
		/// Time elapsed since steering was under "no steering" threshold 
		/// before the added lateral friction starts being interpolated up. 
		/// </summary>
		public float timeToApplyExtraLateralFriction = 0.1f;


		/// <summary>
		/// Factor to lerp between regular forward and sidewaysfriction, to be applied more 
		/// the more turned the wheels are. Setting the value at 0 means no extra friction at 
		/// any steering angle. Setting the value to 1.0f means max extra friction at max steering.
		/// 
		/// NOTE: set to a big value like 10.0f to prevent rotating outside of skidding, because
		/// even at low steering, friction will be applied.
		/// </summary>
		public float constantSteeringFrictionFactor = 1.5f;


		/// <summary>
		/// Time elapsed since steering was started before the extra constant steering friction gets applied.
		/// This is used to allow major drifting regardless of speed.
		/// </summary>
		public float timeSteeringToStartConstantSteering = 0.3f;

		
		/// <summary>
		/// Time elapsed since steering was started until the extra constant steering friction gets up to its
		/// specified maximum value (constantSteeringFrictionFactor) multiplying by (sideways/backwards)ExtraStiffnessValue.
		/// </summary>
		public float timeSteeringForMaxConstantSteering = 0.5f;


		/// <summary>
		/// Below this speed, the lowSpeedSteeringFactor will be linearly applied to the wheels turning angle.
		/// </summary>
		public float speedToStopApplyingLowSpeedSteering = 50.0f;


		/// <summary>
		/// For speeds below speedToStopApplyingLowSpeedSteering, the real steering applied to wheels 
		/// will be reduced using lowSpeedSteeringFactor.
		/// </summary>
		public float lowSpeedSteeringFactor = 0.5f;

	}
}
