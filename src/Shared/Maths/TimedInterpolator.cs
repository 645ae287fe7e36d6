/*
 * Time-driven interpolation between two values. Each Update adds elapsed time to a timer. Value
 * turns timer / interpolationTime, clamped to 0..1, into an eased t through
 * BasicInterpolation.Interpolate, and a per-type blend function mixes start and end by that t. The
 * abstract base holds the timer, endpoints, curve type and blend delegate. Each subclass installs
 * its own static Lerp as the delegate in its constructors and again in its typed Init, so no
 * delegate has to be passed. Because some curves overshoot 0..1, the blends can extrapolate past
 * either endpoint.
 */
using System;

namespace Shared.Maths
{
	// ================================================

	public abstract class TimedInterpolator<T>
	{
		/// <summary>
		/// Blends a and b at parameter t; t may lie outside 0..1 for overshooting curves.
		/// </summary>
		public delegate T InterpolateDelegate (T a, T b, float t);

		protected T start;
		protected T end;
		protected InterpolationType interpolationType;
		protected float interpolationTime;

		/// <summary>
		/// While this is null, Update leaves the timer alone and returns end.
		/// </summary>
		protected InterpolateDelegate interpolationFunc = null;
		
		protected float timer;
		
		//-------------------------------------------------------
		// Properties
		//-------------------------------------------------------

		public T Start
		{
			get { return start; }
			internal set { start = value; }
		}

		public T End
		{
			get { return end; }
			internal set { end = value; }
		}

		public InterpolationType Type
		{
			get { return interpolationType; }
			set { interpolationType = value; }
		}

		public float InterpolationTime
		{
			get { return interpolationTime; }
			set { interpolationTime = value; }
		}

		public float Timer
		{
			get { return timer; }
			set { timer = value; }
		}

		public T Value
		{
			get 
			{ 
				// Reads the state without advancing it, so it can be polled between updates. For
				// example, duration 2 and timer 1 give 0.5; Quadratic turns that into 0.25, and a
				// float blend from 0 to 10 then gives 2.5.
				float normalizedTime = InterpolationValue;
				float t = BasicInterpolation.Interpolate(interpolationType, normalizedTime);
				return this.interpolationFunc(start, end, t); 
			}
		}

		public float InterpolationValue
		{
			// A timer past the duration clamps to 1, so the end of the curve is held.
			get { return UnityEngine.Mathf.Clamp01(timer / interpolationTime); }
		}
		
		public bool Active
		{
			// A duration of 0 or less never counts as active.
			get { return timer < interpolationTime; }
		}
		
		public bool Finished
		{
			get { return !Active; }
		}
		
		//-------------------------------------------------------
		// Constructors
		//-------------------------------------------------------

		public TimedInterpolator()
		{

		}
		
		public TimedInterpolator(InterpolationType type)
		{
			interpolationType = type;
		}

		//-------------------------------------------------------
		// Methods
		//-------------------------------------------------------

		public abstract void Init (T start, T end, float interpolationTime);
		public abstract void Init (T start, T end, float interpolationTime, InterpolationType interpolationType);

		/// <summary>
		/// Lets a caller supply its own blend. The typed Init overloads in the subclasses reset the
		/// delegate back to their Lerp.
		/// </summary>
		public virtual void Init (T start, T end, float interpolationTime, InterpolateDelegate func)
		{
			this.start = start;
			this.end = end;
			this.interpolationTime = interpolationTime;
			this.interpolationFunc = func;
			timer = 0f;
		}
		/// <summary>
		/// Sets the curve type first, then runs the four-argument Init.
		/// </summary>
		public virtual void Init (T start, T end, float interpolationTime, InterpolateDelegate func, InterpolationType type)
		{
			interpolationType = type;
			Init (start, end, interpolationTime, func);
		}

		/// <summary>
		/// Jumps the timer to the duration, so the next Value reads t = 1 and Active turns false. A
		/// timer already past the duration is left as it is.
		/// </summary>
		public void ForceFinish()
		{
			if(timer < interpolationTime)
			{
				timer = interpolationTime;
			}
		}

		public T Update (float dt)
		{
			// A zero or negative duration returns end at once without touching the timer, so Value
			// and its division are never evaluated.
			if (interpolationFunc == null || interpolationTime <= 0f) 
			{
				return end;
			}
			else
			{
				// dt is not limited, so one large frame step can move straight to the end.
				timer += dt;
			
				return Value;
			}
		}
	}

	// ================================================
	
	public class TimedVector4Interpolator : TimedInterpolator<UnityEngine.Vector4>
	{
		public TimedVector4Interpolator()
		{
			interpolationFunc = Lerp;
		}
		
		public TimedVector4Interpolator(InterpolationType type) : base(type)
		{
			interpolationFunc = Lerp;
		}

		public override void Init(UnityEngine.Vector4 start, UnityEngine.Vector4 end, float interpolationTime)
		{
			this.start = start;
			this.end = end;
			this.interpolationTime = interpolationTime;
			// Reassigned here so that a custom delegate installed by an earlier Init is replaced.
			interpolationFunc = Lerp;
			timer = 0f;
		}

		public override void Init (UnityEngine.Vector4 start, UnityEngine.Vector4 end, float interpolationTime, InterpolationType type)
		{
			interpolationType = type;
			Init(start, end, interpolationTime);
		}

		public static UnityEngine.Vector4 Lerp (UnityEngine.Vector4 a, UnityEngine.Vector4 b, float t) 
		{
			// A component-wise blend; a t outside 0..1 extrapolates beyond a or b.
			return (1f - t) * a + t * b;
		}	
	}

	// ================================================
	
	public class TimedVector3Interpolator : TimedInterpolator<UnityEngine.Vector3>
	{
		public TimedVector3Interpolator()
		{
			interpolationFunc = Lerp;
		}
		
		public TimedVector3Interpolator(InterpolationType type) : base(type)
		{
			interpolationFunc = Lerp;
		}
		
		public override void Init(UnityEngine.Vector3 start, UnityEngine.Vector3 end, float interpolationTime)
		{
			this.start = start;
			this.end = end;
			this.interpolationTime = interpolationTime;
			interpolationFunc = Lerp;
			timer = 0f;
		}
		
		public override void Init (UnityEngine.Vector3 start, UnityEngine.Vector3 end, float interpolationTime, InterpolationType type)
		{
			interpolationType = type;
			Init(start, end, interpolationTime);
		}
		
		public static UnityEngine.Vector3 Lerp (UnityEngine.Vector3 a, UnityEngine.Vector3 b, float t) 
		{
			return (1f - t) * a + t * b;
		}
	}

	// ================================================
	
	public class TimedVector2Interpolator : TimedInterpolator<UnityEngine.Vector2>
	{
		public TimedVector2Interpolator()
		{
			interpolationFunc = Lerp;
		}
		
		public TimedVector2Interpolator(InterpolationType type) : base(type)
		{
			interpolationFunc = Lerp;
		}
		
		public override void Init(UnityEngine.Vector2 start, UnityEngine.Vector2 end, float interpolationTime)
		{
			this.start = start;
			this.end = end;
			this.interpolationTime = interpolationTime;
			interpolationFunc = Lerp;
			timer = 0f;
		}
		
		public override void Init (UnityEngine.Vector2 start, UnityEngine.Vector2 end, float interpolationTime, InterpolationType type)
		{
			interpolationType = type;
			Init(start, end, interpolationTime);
		}
		
		public static UnityEngine.Vector2 Lerp (UnityEngine.Vector2 a, UnityEngine.Vector2 b, float t) 
		{
			return (1f - t) * a + t * b;
		}
	}

	// ================================================
	
	public class TimedFloatInterpolator : TimedInterpolator<float>
	{
		public TimedFloatInterpolator()
		{
			interpolationFunc = Lerp;
		}
		
		public TimedFloatInterpolator(InterpolationType type) : base(type)
		{
			interpolationFunc = Lerp;
		}
		
		public override void Init(float start, float end, float interpolationTime)
		{
			this.start = start;
			this.end = end;
			this.interpolationTime = interpolationTime;
			interpolationFunc = Lerp;
			timer = 0f;
		}
		
		public override void Init (float start, float end, float interpolationTime, InterpolationType type)
		{
			interpolationType = type;
			Init(start, end, interpolationTime);
		}
		
		public static float Lerp (float a, float b, float t) 
		{
			return (1f - t) * a + t * b;
		}
	}

	// ================================================
	
	public class TimedColorInterpolator : TimedInterpolator<UnityEngine.Color>
	{
		public TimedColorInterpolator()
		{
			interpolationFunc = Lerp;
		}
		
		public TimedColorInterpolator(InterpolationType type) : base(type)
		{
			interpolationFunc = Lerp;
		}
		
		public override void Init(UnityEngine.Color start, UnityEngine.Color end, float interpolationTime)
		{
			this.start = start;
			this.end = end;
			this.interpolationTime = interpolationTime;
			interpolationFunc = Lerp;
			timer = 0f;
		}
		
		public override void Init (UnityEngine.Color start, UnityEngine.Color end, float interpolationTime, InterpolationType type)
		{
			interpolationType = type;
			Init(start, end, interpolationTime);
		}
		
		public static UnityEngine.Color Lerp (UnityEngine.Color a, UnityEngine.Color b, float t) 
		{
			// Each channel is blended separately and not clamped, so an overshooting curve can
			// push a channel above 1 or below 0.
			UnityEngine.Color result = new UnityEngine.Color();
			result.r = (1f - t) * a.r + t * b.r;
			result.g = (1f - t) * a.g + t * b.g;
			result.b = (1f - t) * a.b + t * b.b;
			result.a = (1f - t) * a.a + t * b.a;
			return result;
		}
	}

	// ================================================
	
	public class TimedColor32Interpolator : TimedInterpolator<UnityEngine.Color32>
	{
		public TimedColor32Interpolator()
		{
			interpolationFunc = Lerp;
		}
		
		public TimedColor32Interpolator(InterpolationType type) : base(type)
		{
			interpolationFunc = Lerp;
		}
		
		public override void Init(UnityEngine.Color32 start, UnityEngine.Color32 end, float interpolationTime)
		{
			this.start = start;
			this.end = end;
			this.interpolationTime = interpolationTime;
			interpolationFunc = Lerp;
			timer = 0f;
		}
		
		public override void Init (UnityEngine.Color32 start, UnityEngine.Color32 end, float interpolationTime, InterpolationType type)
		{
			interpolationType = type;
			Init(start, end, interpolationTime);
		}
		
		public static UnityEngine.Color32 Lerp (UnityEngine.Color32 c0, UnityEngine.Color32 c1, float t) 
		{
			// The cast truncates. For example, halfway from 0 to 255 gives 127.5, which becomes
			// 127. Curves that overshoot are clamped to 0..255 first.
			byte r = (byte)UnityEngine.Mathf.Clamp((1f - t) * c0.r + t * c1.r, 0f, 255f);
			byte g = (byte)UnityEngine.Mathf.Clamp((1f - t) * c0.g + t * c1.g, 0f, 255f);
			byte b = (byte)UnityEngine.Mathf.Clamp((1f - t) * c0.b + t * c1.b, 0f, 255f);
			byte a = (byte)UnityEngine.Mathf.Clamp((1f - t) * c0.a + t * c1.a, 0f, 255f);

			return new UnityEngine.Color32(r, g, b, a);
		}
	}

	// ================================================
	
	public class TimedEulerAnglesInterpolator : TimedInterpolator<UnityEngine.Vector3>
	{
		public TimedEulerAnglesInterpolator()
		{
			interpolationFunc = Lerp;
		}
		
		public TimedEulerAnglesInterpolator(InterpolationType type) : base(type)
		{
			interpolationFunc = Lerp;
		}
		
		public override void Init(UnityEngine.Vector3 start, UnityEngine.Vector3 end, float interpolationTime)
		{
			// Start is normalized first, and end is rebuilt as start plus the normalized
			// difference. The blend therefore follows that difference rather than the raw end
			// passed in.
			this.start = MathUtils.NormalizeAnglesDegs(start);
			UnityEngine.Vector3 diff = end - this.start;
			diff = MathUtils.NormalizeAnglesDegs(diff);
			// As a result, the stored End can differ from the end argument.
			this.end = this.start + diff;

			this.interpolationTime = interpolationTime;
			interpolationFunc = Lerp;
			timer = 0f;
		}
		
		public override void Init (UnityEngine.Vector3 start, UnityEngine.Vector3 end, float interpolationTime, InterpolationType type)
		{
			interpolationType = type;
			Init(start, end, interpolationTime);
		}
		
		public static UnityEngine.Vector3 Lerp (UnityEngine.Vector3 a, UnityEngine.Vector3 b, float t) 
		{
			return (1f - t) * a + t * b;
		}
	}
}
