/*
 * Maps a normalized progress t to an eased value, with one static function for each
 * InterpolationType and Interpolate as the single dispatch point. TimedInterpolator calls it with
 * t already clamped to 0..1. Every curve gives 0 at t = 0 and 1 at t = 1, but several leave that
 * range in between, so a caller blending with the result can overshoot either endpoint. No
 * function here clamps t itself.
 */
using Shared;

namespace Shared.Maths
{
	// ================================================
	
	public static class BasicInterpolation
	{
		/// <summary>
		/// Weight of the sine bump in BackOut. At 1.25 the curve peaks at 2·0.5 − 0.25 + 1.25·0.5 =
		/// 1.375 for x = 0.5.
		/// </summary>
		public const float BackOutK = 1.25f;
		
		public static float Interpolate(InterpolationType type, float t)
		{
			switch(type)
			{	
				case InterpolationType.Linear:		
				{
					return Linear(t);
				}

				case InterpolationType.Quadratic:
				{
					return Quadratic(t);
				}

				case InterpolationType.Sine:
				{
					return Sine(t);
				}

				case InterpolationType.Sine2:
				{
					return Sine2(t);
				}

				case InterpolationType.Cubic:
				{
					return Cubic(t);
				}

				case InterpolationType.Quadratic2:
				{
					return Quadratic2(t);
				}

				case InterpolationType.Cubic2:
				{
					return Cubic2(t);
				}
				
				case InterpolationType.QuadraticOver:
				{
					return QuadraticOver(t);
				}
				
				case InterpolationType.QuadraticBounce:
				{
					return QuadraticBounce(t);
				}
				
				case InterpolationType.LinearSine:
				{
					return LinearSine(t);
				}
				
				case InterpolationType.QuadraticSine:
				{
					return QuadraticSine(t);
				}
				
				case InterpolationType.BackOut:
				{
					return BackOut(t);
				}
				
				case InterpolationType.HalfLinearHalfQuad:
				{
					return HalfLinearHalfQuad(t);
				}

                case InterpolationType.Exp2:
                {
                    return Exp(t, 2);
                }
                case InterpolationType.Exp5:
                {
                    return Exp(t, 5);
                }
                case InterpolationType.Exp10:
                {
                    return Exp(t, 10);
                }
				
				// Types without a case fall back to linear and return t unchanged.
				default:
				{
					return t;
				}
			}
		}

		public static float Linear(float x)
		{
			return x;
		}
		
		public static float Quadratic(float x)
		{
			return x * x;
		}
		
		public static float Sine(float x)
		{
			return UnityEngine.Mathf.Sin(x * 0.5f * UnityEngine.Mathf.PI);
		}
		
		public static float Sine2(float x)
		{
			return 0.5f + 0.5f * UnityEngine.Mathf.Sin(UnityEngine.Mathf.PI * (x - 0.5f));
		}
		
		public static float Quadratic2(float x)
		{
			return (2f - x) * x;
		}
		
		public static float Cubic2(float x)
		{
			return ((x - 3f) * x + 3f) * x;
		}
		
		/// <summary>
		/// Rises past 1 and settles back. The peak is (3 − 1.5)·0.75 = 1.125 at x = 0.75, and x = 1
		/// gives 1 again.
		/// </summary>
		public static float QuadraticOver(float x)
		{
			return (3f - 2f * x) * x;
		}
		
		public static float QuadraticBounce(float x)
		{
			// This is the same parabola as QuadraticOver, but any part above 1 is mirrored below
			// it. So x = 0.75 gives 2 − 1.125 = 0.875, which reads as a small bounce off the
			// target.
			var qo = (3f - 2f * x) * x;
			return qo > 1f ? 2f - qo : qo;
		}
		
		public static float Cubic(float x)
		{
			return x * x * x;
		}
		
		public static float LinearSine(float x)
		{
			// The sine term adds a wobble of at most ±0.1 that vanishes at both ends, since sin(0)
			// and sin(3π) are zero.
			return x + 0.1f * UnityEngine.Mathf.Sin(3f * UnityEngine.Mathf.PI * x);
		}
		
		public static float QuadraticSine(float x)
		{
			// At x = 1 the sine term is sin(3.5π) = −1, so the total is 0.9 + 0.1 = 1.
			return 0.9f * (2f - x) * x - 0.1f * UnityEngine.Mathf.Sin(3.5f * UnityEngine.Mathf.PI * x);
		}
		
		public static float BackOut(float x)
		{
			return 2 * x - x * x + BackOutK * (1f - x) * UnityEngine.Mathf.Sin(UnityEngine.Mathf.PI * x);
		}
		
		public static float HalfLinearHalfQuad(float x)
		{
			return 0.5f * x * (x + 1f);
		}

        public static float Exp(float x, float n)
        {
            // Raises n to the power 2x and rescales, so the result runs from 0 at x = 0 to 1 at x
            // = 1. For n = 2 and x = 0.5 it gives (2 − 1) / 3 ≈ 0.333.
            float endValue = n * n - 1f;
            float y = 2f * x;
            return (UnityEngine.Mathf.Pow(n, y) - 1f) / endValue;
        }
    }
}
