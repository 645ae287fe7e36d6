/*
 * Holds one suspension's tuning: the displacement limits, spring and damper strengths, and the
 * mass used by the in-ground force. Each read of DefaultSuspension builds a new preset instance.
 */
using System;

namespace Shared.Vehicle
{
	/// <summary>
	/// Suspension description class.
	/// </summary>
	[Serializable]
	public class SuspensionDesc
	{
		public float upperPos;
		public float lowerPos;
		public float spring;
		public float damper;
		public float carMassOnSpring;

		public static SuspensionDesc DefaultSuspension
		{
			get
			{

				SuspensionDesc suspInfo = new SuspensionDesc();

				suspInfo.upperPos		= -0.1f;
				suspInfo.lowerPos		= 0.1f;
				suspInfo.spring			= 10000.0f;
				suspInfo.damper			= 5000.0f;
				suspInfo.carMassOnSpring= 250.0f;

				return suspInfo;
			}
		}
	}
}
