/*
 * Evaluates a cubic Bezier curve over any struct type, using caller-supplied delegates for
 * scaling, adding and measuring distance. This lets one class serve every value type those
 * delegates support. Get and GetTangent apply Bernstein weights to the four control points. The
 * length and parameter routines sample Get along t and sum straight chord distances. Control
 * points can change at any time through Set or the properties, and every query reads them afresh,
 * so no sampled table is kept between calls.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Shared.Maths
{
	public class BezierCubicInterpolation<T> where T : struct
	{
		public const int DefaultNumPointsLengthEstimate = 11;

		/// <summary>
		/// The three delegates are the only arithmetic the class performs on T, and the
		/// constructors are the only place they are assigned.
		/// </summary>
		public delegate T ScalarProductDelegate (T a, float t);
		public delegate T AdditionDelegate (T a, T b);
		public delegate float DistanceDelegate (T a, T b);
		
		protected ScalarProductDelegate product;
		protected AdditionDelegate add;
		protected DistanceDelegate distance;
		
		protected T p0;
		protected T p1;
		protected T p2;
		protected T p3;
		
		
		//-------------------------------------------------------
		// Properties
 		//-------------------------------------------------------

		public T P0
		{
			get { return p0; }
			set { p0 = value; }
		}
		
		public T P1
		{
			get { return p1; }
			set { p1 = value; }
		}
		
		public T P2
		{
			get { return p2; }
			set { p2 = value; }
		}
		
		public T P3
		{
			get { return p3; }
			set { p3 = value; }
		}
		
		
		//-------------------------------------------------------
		// Constructor
 		//-------------------------------------------------------

		public BezierCubicInterpolation (
			ScalarProductDelegate scalarProduct, 
			AdditionDelegate addition,
			DistanceDelegate distance)
		{
			this.product = scalarProduct;
			this.add = addition;
			this.distance = distance;
		}

		
		public BezierCubicInterpolation (
			ScalarProductDelegate scalarProduct, 
			AdditionDelegate addition,
			DistanceDelegate distance,
	        T p0, T p1, T p2, T p3) : this(scalarProduct, addition, distance)
		{
			Set(p0, p1, p2, p3);
		}
		
		public void Set (T p0, T p1, T p2, T p3)
		{
			this.p0 = p0;
			this.p1 = p1;
			this.p2 = p2;
			this.p3 = p3;
		}
		
		//-------------------------------------------------------
		// Operations
 		//-------------------------------------------------------

		public T Get (float t)
	    {
	        // A t outside 0..1 is clamped by returning the end control points directly.
	        if (t <= 0f)
				return p0;
			else if (t >= 1f)
	            return p3;
	 
	        float tt = t * t;
	        float ttt = tt * t;
			float u = 1f - t;
	        float uu = u * u;
	        float uuu = uu * u;

			// Bernstein form: the weights u³, 3u²t, 3ut² and t³ always sum to 1. At t = 0.5 they
			// are 0.125, 0.375, 0.375 and 0.125.
			return add(
	            add(product(p0, uuu), product(p1, 3f * uu * t)), 
	            add(product(p2, 3f * u * tt), product(p3, ttt)));
	    }
		
		public T GetTangent (float t)
		{
			t = Mathf.Clamp01(t);
			float tt = t * t;
			float u = 1f - t;
			
			float uu = u * u;
			// These are the derivative weights of the Bernstein form. The result is not
			// normalized, so its size grows with the spacing of the control points.
			float weight0 = 3f * uu;
			float weight1 = 3f * uu - 6f * t * u;
			float weight2 = 6f * t * u - 3f * tt;
			float weight3 = 3f * tt;
			
			return add(
				add(product(p0, -weight0), product(p1, weight1)), 
				add(product(p2,  weight2), product(p3, weight3)));
		}
		
		public float EstimateLength()
		{
			return EstimateLength(DefaultNumPointsLengthEstimate);
		}
		
		/// <summary>
		/// Sums straight chords between numPoints samples taken at even steps of t, so the default
		/// 11 samples give 10 chords. A chord is never longer than the arc it cuts, so more samples
		/// raise the estimate toward the true length. Fewer than 2 samples return 0.
		/// </summary>
		public float EstimateLength(int numPoints)
		{
			//first attempt will just be to sample.
			
			float length = 0.0f;
			T lastP = Get(0);
			for(int i = 1; i < numPoints; ++i)
			{
				float t = (float)i / (numPoints - 1);
				T p = Get(t);
				length += distance(lastP, p);
				lastP = p;
			}
			return length;
		}

        /// <summary>
        /// Returns numPoints parameters whose curve points are spaced about equally by arc length,
        /// with the first 0 and the last 1. It builds a table of cumulative chord length using 10
        /// steps per requested point. Each interior target length is then located in the table, and
        /// t is interpolated linearly between the two rows that bracket it. For numPoints = 5 the
        /// table has 51 rows, and the targets are a quarter, half and three quarters of the total.
        /// numPoints must be at least 1; with 1, the single entry ends as 1.
        /// </summary>
        public float[] CreateEvenlyDistributedTs(int numPoints)
		{
			
			var pointsT = new float[numPoints];
			pointsT[0] = 0f;
			pointsT[numPoints - 1] = 1f;
			
			if(numPoints > 2)
			{		
				const float divideIterator = 10f;
				int divider = (int)(divideIterator * numPoints);
				
				float length = 0.0f;
				// Each pair holds t as Key and the cumulative length up to t as Value.
				var lengthToTPairs = new List<KeyValuePair<float, float>>(divider);
				lengthToTPairs.Add(new KeyValuePair<float, float>(0f, 0f));
				T lastP = p0;
				// The table runs up to t = 1, so length covers the whole curve.
				for(int i = 1; i <= divider; ++i)
				{
					float t = i / (float) divider;
					T p = Get(t);
					float stepLength = distance(p, lastP);
					length += stepLength;
					lengthToTPairs.Add(new KeyValuePair<float, float>(t, length));
					lastP = p;
				}	
				
				
				// forward interpolation on points
				int j = 1;
				for(int i = 1; i < (numPoints - 1); ++i)
				{
					float iLength = (i / (float)(numPoints - 1)) * length;
					
					// look for proper j
					while(j < lengthToTPairs.Count - 1 
						&& lengthToTPairs[j].Value < iLength)
					{
						j++;
					}
					
					float prev = lengthToTPairs[j - 1].Value;
					float post = lengthToTPairs[j].Value;
					
					// If all control points coincide, post equals prev and the ratio is taken as 0.
					float iPrevRatio = post > prev ? (iLength - prev) / (post - prev) : 0f;					
					
					// Key holds t, so the length ratio found between two rows is mapped back onto
					// their t interval.
					float iT = Mathf.Lerp(lengthToTPairs[j - 1].Key, lengthToTPairs[j].Key, iPrevRatio);
					
					pointsT[i] = iT;

				}
			}
			
			return pointsT;
		}
		
		/// <summary>
		/// Finds the t at which the curve has covered prop of its estimated length. It walks 23
		/// equal t steps, stops at the first step whose end reaches the target, and interpolates
		/// linearly inside that step. Every call resamples the curve. A prop at or below 0 gives 0,
		/// and at or above 1 gives 1.
		/// </summary>
		public float GetTAtProp(float prop)
		{
			//precondition
			if(prop <= 0)
			{
				return 0f;
			}
			if(prop >= 1)
			{
				return 1f;
			}
			
			int numPoints = 23;
			float length = EstimateLength(numPoints);
			
			float objectiveLength = prop * length;
			
			
			// forward interpolation on points
			float lastT = 0f;
			float lastLength = 0f;
			T lastP = Get(0);
			float t = 1f;
			float objectiveMaxLength = length;
			
			for(int i = 1; i <= numPoints; ++i)
			{
				t = i / (float) numPoints;
				T p = Get(t);
				float stepLength = distance(p, lastP);
				objectiveMaxLength = lastLength + stepLength;
				// The i == numPoints test ends the walk on the last step even when the summed
				// chords fall short of the target.
				if(objectiveMaxLength >= objectiveLength 
					|| i == numPoints)
				{
					break;
				}
				else
				{
					// from all them, just the last ones remeaning
					// are relevant for forward interpolation
					lastT = t;
					lastLength = objectiveMaxLength;
					lastP = p;			
				}
			}

			// ok so at this point, it has been found this is the pair of points
			// between which a forward interpolation is needed
			
			float objectiveRatio = (objectiveLength - lastLength) / (objectiveMaxLength - lastLength);

			return Mathf.Lerp(lastT, t, objectiveRatio);
		}
	}
}
