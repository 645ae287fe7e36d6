/*
 * MonoBehaviours that animate one value held by another object. On Start, each finds the first
 * Behaviour on target that implements IInterpolableComponent<T> and builds the TimedInterpolator
 * its subclass chooses. While interpolating, every frame's output is written into that component.
 * StartInterpolation relies on both the component and the interpolator, so it only works after
 * Start has run.
 */
using UnityEngine;

namespace Shared.Maths
{
	public class FloatInterpolationComponent : InterpolationComponent<float>
	{
		protected override void CreateInterpolator()
		{
			interpolator = new TimedFloatInterpolator(interpolationType);
		}
	}

	public class Color32InterpolationComponent : InterpolationComponent<Color32>
	{
		protected override void CreateInterpolator()
		{
			interpolator = new TimedColor32Interpolator(interpolationType);
		}
	}

	public class ColorInterpolationComponent : InterpolationComponent<Color>
	{
		protected override void CreateInterpolator()
		{
			interpolator = new TimedColorInterpolator(interpolationType);
		}
	}
	
	public class Vector3InterpolationComponent : InterpolationComponent<Vector3>
	{
		protected override void CreateInterpolator()
		{
			interpolator = new TimedVector3Interpolator(interpolationType);
		}
	}

	/// <summary>
	/// Uses the angle-aware interpolator, which rebuilds the end angles from a normalized
	/// difference.
	/// </summary>
	public class EulerAnglesInterpolationComponent : InterpolationComponent<Vector3>
	{
		protected override void CreateInterpolator()
		{
			interpolator = new TimedEulerAnglesInterpolator(interpolationType);
		}
	}

	public abstract class InterpolationComponent<T> : MonoBehaviour 
	{
		public GameObject target;
		public InterpolationType interpolationType;

		protected float interpolationTime = 1.0f;
		
		protected IInterpolableComponent<T> component;
		protected TimedInterpolator<T> interpolator;
		
		protected bool interpolating;
		protected float time;
		
		protected T start;
		protected T end;

		void Start()
		{
			// Only the first matching Behaviour is used; if none matches, component stays null.
			Behaviour[] components = target.GetComponents<Behaviour>();
			for(int i = 0;i < components.Length; ++i)
			{
				if(components[i] is IInterpolableComponent<T>)
				{
					component = components[i] as IInterpolableComponent<T>;
					break;
				}
			}

			CreateInterpolator();
		}
		
		
		void Update()
		{
			if(interpolating)
			{
				float dt = Time.deltaTime;
				T x = interpolator.Update(dt);
				component.InterpolableElem = x;
				// Stops once the interpolator's timer reaches its duration. The final frame still
				// writes the value for t = 1 before stopping.
				interpolating = interpolator.Active;
			}
		}

		public void StartInterpolation(T end, float targetTime)
		{
			// The start value is read from the target's current value, so starting again mid-way
			// continues from where the value is now.
			start = component.InterpolableElem;
			this.end = end;
			interpolationTime = targetTime;
			time = 0.0f;
			interpolating = true;
			interpolator.Init(start, end, interpolationTime);
		}
		
		protected abstract void CreateInterpolator();
	}
}
