/*
 * Scales a mass by a coefficient that eases along a half cosine from Kb + Kf at zero mass down to
 * Kb at Km, and stays at Kb beyond Km.
 */
using System;
using UnityEngine;

namespace Shared.Vehicle
{
	[Serializable]
	public class SlipForceVsWeightCurve
	{
		public static readonly SlipForceVsWeightCurve DefaultForwardCurve = new SlipForceVsWeightCurve(2000, 0.7f, 0.5f);
		public static readonly SlipForceVsWeightCurve DefaultSidewaysCurve = new SlipForceVsWeightCurve(2000, 1.75f, 1.25f);

		public float Km = 2000f;
		public float Kf = 0.7f;
		public float Kb = 0.5f;

		public SlipForceVsWeightCurve() { }
		public SlipForceVsWeightCurve(float Km, float Kf, float Kb)
		{
			this.Km = Km;
			this.Kf = Kf;
			this.Kb = Kb;
		}
		public SlipForceVsWeightCurve(SlipForceVsWeightCurve other)
		{
			this.Km = other.Km;
			this.Kf = other.Kf;
			this.Kb = other.Kb;
		}

		/// <summary>
		/// Example with Km 2000, Kf 0.7, Kb 0.5: mass 1000 gives cos(pi/2) = 0, a coefficient of
		/// 0.85 and a result of 850; mass 2000 or more gives 0.5 × mass. The two branches meet at
		/// Km because cos(pi) = -1.
		/// </summary>
		public float Get(float mass)
		{
			float result = Kb;

			if (mass < Km)
			{
				result += Kf * (0.5F * (Mathf.Cos(Mathf.PI * (mass / Km)) + 1F));
			}

			return (mass * result);
		}
	}
}
