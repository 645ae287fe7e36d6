using UnityEngine;

namespace Shared.MultiThread
{
	/// <summary>
	/// Linear congruential generator with no locking. Each thread needs its own instance, or calls
	/// must be serialized.
	/// </summary>
	public class MultithreadRandom
	{
		#region Constants

		private const ulong A = 25214903917;
		private const ulong C = 11;
		/// <summary>
		/// Modulus 2^32 keeps the state within 32 bits after each step.
		/// </summary>
		private const ulong M = 4294967296;

		#endregion

		#region Variables

		private ulong seed = 0;

		#endregion

		#region Properties

		public ulong Seed { get { return seed; } set { seed = value; } }
		/// <summary>
		/// GenerateFloat divides a signed int by int.MaxValue, so the result runs from 0 to 1
		/// inclusive.
		/// </summary>
		public float Next { get { return GenerateFloat(); } }	// Between 0f and 1f
		public int NextInt { get { return GenerateInt(); } }

		#endregion

		#region Constructors

		public MultithreadRandom()
		{
			// Instances created within the same clock tick get the same sequence.
			seed = (ulong)System.DateTime.Now.Ticks;
		}

		public MultithreadRandom(int seed)
		{
			// A negative seed is sign-extended to a large ulong; the first step reduces it modulo
			// M.
			this.seed = (ulong)seed;
		}

		public MultithreadRandom(long seed)
		{
			this.seed = (ulong)seed;
		}

		#endregion

		#region Public Methods

		// Min inclusive, max exclusive
		public float Range(float min, float max)
		{
			float nextFloat = GenerateFloat();
			return Mathf.Lerp(min, max, nextFloat);
		}

		/// <summary>
		/// If max &lt;= min this returns min. Mathf.Abs(int.MinValue) overflows, so that one case
		/// can produce a value below min.
		/// </summary>
		public int Range(int min, int max)
		{
			int result = min;

			if(max > min)
			{
				// Always return value that's bigger than zero
				int nextInt = Mathf.Abs(GenerateInt());

				// Min inclusive, max exclusive
				result += nextInt % (max - min);
			}

			return result;
		}
		
		public int Range(int max)
		{
			int result = 0;

			if(max > 0)
			{
				// Always return value that's bigger than zero
				int nextInt = Mathf.Abs(GenerateInt());

				result = nextInt % max;
			}

			return result;
		}
		
		#endregion

		#region Private Methods

		private int GenerateInt()
		{
			// Example: seed 1 gives (25214903917 + 11) % 4294967296 = 3139164776. Casting that to
			// int makes it negative.
			seed = (A * seed + C) % M;
			int next = (int)seed;

			// Prevent low values for low seeds
			ulong lowBits = (seed >> 16) | (seed << 16); // Swap halfs of the seed before XORing it
			seed = seed ^ lowBits; // Xor 32 bit value with itself but in a different swap

			return next;
		}

		private float GenerateFloat()
		{
			// Make it always positive in the range [0f, 1f]
			double nextInt = GenerateInt();
			double unsignedIntRange = int.MaxValue;
			return Mathf.Abs((float)(nextInt/unsignedIntRange));
		}

		#endregion
	}
}
