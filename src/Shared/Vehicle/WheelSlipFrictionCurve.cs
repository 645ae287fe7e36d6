/*
 * Turns a wheel's slip and mass into a friction force: a piecewise-linear curve over slip, built
 * from the same four points as Unity's WheelFrictionCurve, multiplied by a SlipForceVsWeightCurve
 * value for the mass. The descriptor holds both shapes and is kept by reference, so edits to it
 * change later results.
 */
using System;
using UnityEngine;

namespace Shared.Vehicle
{
	[Serializable]
	public class WheelSlipFrictionCurveDesc
	{
		public SlipForceVsWeightCurve forceVsWeight = new SlipForceVsWeightCurve();

		public float extremumSlip = 0.25f;
		public float extremumValue = 10f;
		public float asymptoteSlip = 1f;
		public float asymptoteValue = 5f;

		public WheelSlipFrictionCurveDesc() { }
		/// <summary>
		/// Copies the four slip points from the Unity curve and keeps forceVsWeight by reference.
		/// </summary>
		public WheelSlipFrictionCurveDesc(WheelFrictionCurve curve, SlipForceVsWeightCurve forceVsWeight)
		{
			this.forceVsWeight = forceVsWeight;

			this.extremumSlip	= curve.extremumSlip;
			this.extremumValue	= curve.extremumValue;
			this.asymptoteSlip	= curve.asymptoteSlip;
			this.asymptoteValue	= curve.asymptoteValue;
		}
	}

	public class WheelSlipFrictionCurve
	{
		public float this[float slip, float mass]
		{
			get { return Get (slip, mass); }
		}

		public WheelSlipFrictionCurveDesc desc;

		public WheelSlipFrictionCurve(WheelSlipFrictionCurveDesc curveDesc)
		{
			this.desc = curveDesc;
		}

		/// <summary>
		/// Symmetric in slip. Example with the defaults: slip 0.625 gives t = (0.625 - 0.25) / 0.75
		/// = 0.5, hence 7.5 between extremumValue 10 and asymptoteValue 5, which is then multiplied
		/// by the mass factor.
		/// </summary>
		public float Get(float slip, float mass)
		{
			if (slip < 0f)
				slip = -slip;

			float result;

			if (slip <= desc.extremumSlip)
			{
				result = slip / desc.extremumSlip * desc.extremumValue;
			}
			else if (slip >= desc.asymptoteSlip)
			{
				result = desc.asymptoteValue;
			}
			else
			{
				float t = (slip - desc.extremumSlip) / (desc.asymptoteSlip - desc.extremumSlip);
				result = Mathf.Lerp (desc.extremumValue, desc.asymptoteValue, t);
			}

			result *= desc.forceVsWeight.Get(mass);

			return result;
		}
	}
}
