/*
 * Static helpers that write arrays, lists and a 64-bit unsigned value through any
 * IBasicSerializer. Each collection helper writes a "<name>.count" entry first, then one entry per
 * element named "<name>[i]", handing each element to the serializer's own Serialize for its type.
 * A null collection is written as count 0 with no element entries. The count entry is what tells
 * how many indexed entries follow, since element keys carry only their index.
 */
using System.Collections.Generic;


namespace Shared.Serialization
{
	public class SerializerHelper
	{
		public static void Serialize(IBasicSerializer serializer, string name, ulong val)
		{
			// low is the lower 32 bits and high the upper 32 bits, as DeserializerHelper rebuilds
			// them. Both go through the serializer's uint overload, with "_high" written before
			// "_low". For val 10 this writes high 0 and low 10.
			uint low = (uint)(val & 0xffffffff);
			// The shift works on an unsigned value, so no sign bit is carried in; 0x100000005
			// gives high 1 and low 5.
			uint high = (uint)(val >> 32);

			serializer.Serialize(name + "_high", high);
			serializer.Serialize(name + "_low", low);
		}

		/// <summary>
		/// With PlayerPrefsSerializer each byte widens to an int key, so array {7, 9} under "b"
		/// writes b.count=2, b[0]=7 and b[1]=9.
		/// </summary>
		public static void Serialize(IBasicSerializer serializer, string name, byte[] array)
		{
			// array_length stays 0 for a null array, so the count entry is still written and the
			// loop never runs; null and empty arrays produce the same entries.
			int array_length = 0;
			if (array != null)
			{
				array_length = array.Length;
			}

			serializer.Serialize(name + ".count", array_length);
			for (int i = 0; i < array_length; i++)
			{
				// The index is appended in decimal, so "items" and 3 give "items[3]";
				// PlayerPrefsSerializer then puts its object prefixes in front.
				string indexedName = name + "[" + i + "]";
				serializer.Serialize(indexedName, array[i]);
			}
		}

		/// <summary>
		/// PlayerPrefsSerializer stores each bool element as 1 or 0.
		/// </summary>
		public static void Serialize(IBasicSerializer serializer, string name, bool[] array)
		{
			int array_length = 0;
			if (array != null)
			{
				array_length = array.Length;
			}

			serializer.Serialize(name + ".count", array_length);
			for (int i = 0; i < array_length; i++)
			{
				string indexedName = name + "[" + i + "]";
				serializer.Serialize(indexedName, array[i]);
			}
		}

		/// <summary>
		/// Negative elements keep their value when PlayerPrefsSerializer widens them to int, so -3
		/// is stored as -3.
		/// </summary>
		public static void Serialize(IBasicSerializer serializer, string name, short[] array)
		{
			int array_length = 0;
			if (array != null)
			{
				array_length = array.Length;
			}

			serializer.Serialize(name + ".count", array_length);
			for (int i = 0; i < array_length; i++)
			{
				string indexedName = name + "[" + i + "]";
				serializer.Serialize(indexedName, array[i]);
			}
		}

		/// <summary>
		/// Every ushort fits in an int, so no element changes sign on its way through
		/// PlayerPrefsSerializer.
		/// </summary>
		public static void Serialize(IBasicSerializer serializer, string name, ushort[] array)
		{
			int array_length = 0;
			if (array != null)
			{
				array_length = array.Length;
			}

			serializer.Serialize(name + ".count", array_length);
			for (int i = 0; i < array_length; i++)
			{
				string indexedName = name + "[" + i + "]";
				serializer.Serialize(indexedName, array[i]);
			}
		}

		/// <summary>
		/// Elements and count take the same int overload; only the ".count" and "[i]" suffixes keep
		/// their keys apart.
		/// </summary>
		public static void Serialize(IBasicSerializer serializer, string name, int[] array)
		{
			int array_length = 0;
			if (array != null)
			{
				array_length = array.Length;
			}

			serializer.Serialize(name + ".count", array_length);
			for (int i = 0; i < array_length; i++)
			{
				string indexedName = name + "[" + i + "]";
				serializer.Serialize(indexedName, array[i]);
			}
		}

		/// <summary>
		/// Each element is one call to the serializer with a uint, not the two-part ulong split, so
		/// each element is one entry.
		/// </summary>
		public static void Serialize(IBasicSerializer serializer, string name, uint[] array)
		{
			int array_length = 0;
			if (array != null)
			{
				array_length = array.Length;
			}

			serializer.Serialize(name + ".count", array_length);
			for (int i = 0; i < array_length; i++)
			{
				string indexedName = name + "[" + i + "]";
				serializer.Serialize(indexedName, array[i]);
			}
		}

		/// <summary>
		/// With PlayerPrefsSerializer each long element takes two keys, "&lt;name&gt;[i]_low" and
		/// "&lt;name&gt;[i]_high", while the count takes one.
		/// </summary>
		public static void Serialize(IBasicSerializer serializer, string name, long[] array)
		{
			int array_length = 0;
			if (array != null)
			{
				array_length = array.Length;
			}

			serializer.Serialize(name + ".count", array_length);
			for (int i = 0; i < array_length; i++)
			{
				string indexedName = name + "[" + i + "]";
				serializer.Serialize(indexedName, array[i]);
			}
		}

		/// <summary>
		/// Elements are passed to the serializer, not to this class's 32-bit split, so their key
		/// layout is whatever the serializer uses for a ulong.
		/// </summary>
		public static void Serialize(IBasicSerializer serializer, string name, ulong[] array)
		{
			int array_length = 0;
			if (array != null)
			{
				array_length = array.Length;
			}

			serializer.Serialize(name + ".count", array_length);
			for (int i = 0; i < array_length; i++)
			{
				string indexedName = name + "[" + i + "]";
				serializer.Serialize(indexedName, array[i]);
			}
		}

		/// <summary>
		/// PlayerPrefsSerializer stores each float element as it is, so the count and the indexed
		/// names are the only additions.
		/// </summary>
		public static void Serialize(IBasicSerializer serializer, string name, float[] array)
		{
			int array_length = 0;
			if (array != null)
			{
				array_length = array.Length;
			}

			serializer.Serialize(name + ".count", array_length);
			for (int i = 0; i < array_length; i++)
			{
				string indexedName = name + "[" + i + "]";
				serializer.Serialize(indexedName, array[i]);
			}
		}

		/// <summary>
		/// Only a null array is handled here; a null string element is still passed on to the
		/// serializer.
		/// </summary>
		public static void Serialize(IBasicSerializer serializer, string name, string[] array)
		{
			int array_length = 0;
			if (array != null)
			{
				array_length = array.Length;
			}

			serializer.Serialize(name + ".count", array_length);
			for (int i = 0; i < array_length; i++)
			{
				string indexedName = name + "[" + i + "]";
				serializer.Serialize(indexedName, array[i]);
			}
		}

		/// <summary>
		/// With PlayerPrefsSerializer each color element adds four float keys, "c[0].r" through
		/// "c[0].a" for the first element of "c".
		/// </summary>
		public static void Serialize(IBasicSerializer serializer, string name, UnityEngine.Color[] array)
		{
			int array_length = 0;
			if (array != null)
			{
				array_length = array.Length;
			}

			serializer.Serialize(name + ".count", array_length);
			for (int i = 0; i < array_length; i++)
			{
				string indexedName = name + "[" + i + "]";
				serializer.Serialize(indexedName, array[i]);
			}
		}

		/// <summary>
		/// Under PlayerPrefsSerializer each element adds "&lt;name&gt;[i].x" and
		/// "&lt;name&gt;[i].y".
		/// </summary>
		public static void Serialize(IBasicSerializer serializer, string name, UnityEngine.Vector2[] array)
		{
			int array_length = 0;
			if (array != null)
			{
				array_length = array.Length;
			}

			serializer.Serialize(name + ".count", array_length);
			for (int i = 0; i < array_length; i++)
			{
				string indexedName = name + "[" + i + "]";
				serializer.Serialize(indexedName, array[i]);
			}
		}

		/// <summary>
		/// Under PlayerPrefsSerializer each element adds three keys, so n vectors write 3n + 1
		/// entries including the count.
		/// </summary>
		public static void Serialize(IBasicSerializer serializer, string name, UnityEngine.Vector3[] array)
		{
			int array_length = 0;
			if (array != null)
			{
				array_length = array.Length;
			}

			serializer.Serialize(name + ".count", array_length);
			for (int i = 0; i < array_length; i++)
			{
				string indexedName = name + "[" + i + "]";
				serializer.Serialize(indexedName, array[i]);
			}
		}

		/// <summary>
		/// Under PlayerPrefsSerializer each element adds four keys, so n vectors write 4n + 1
		/// entries including the count.
		/// </summary>
		public static void Serialize(IBasicSerializer serializer, string name, UnityEngine.Vector4[] array)
		{
			int array_length = 0;
			if (array != null)
			{
				array_length = array.Length;
			}

			serializer.Serialize(name + ".count", array_length);
			for (int i = 0; i < array_length; i++)
			{
				string indexedName = name + "[" + i + "]";
				serializer.Serialize(indexedName, array[i]);
			}
		}

		/// <summary>
		/// Components are written raw in x, y, z, w order; nothing here normalizes the rotation.
		/// </summary>
		public static void Serialize(IBasicSerializer serializer, string name, UnityEngine.Quaternion[] array)
		{
			int array_length = 0;
			if (array != null)
			{
				array_length = array.Length;
			}

			serializer.Serialize(name + ".count", array_length);
			for (int i = 0; i < array_length; i++)
			{
				string indexedName = name + "[" + i + "]";
				serializer.Serialize(indexedName, array[i]);
			}
		}

		/// <summary>
		/// Each element goes to the serializer's ISerializable overload and writes its own fields
		/// with "&lt;name&gt;[i]" as its name.
		/// </summary>
		public static void Serialize<T>(IBasicSerializer serializer, string name, T[] array) where T : ISerializable, new()
		{
			int array_length = 0;
			if (array != null)
			{
				array_length = array.Length;
			}

			serializer.Serialize(name + ".count", array_length);
			for (int i = 0; i < array_length; i++)
			{
				string indexedName = name + "[" + i + "]";
				serializer.Serialize(indexedName, array[i]);
			}
		}

		/// <summary>
		/// The list overloads mirror the array ones but read Count, so a list and an array holding
		/// the same values write the same entries.
		/// </summary>
		public static void Serialize(IBasicSerializer serializer, string name, List<byte> array)
		{
			// A null list, like a null array, is written as count 0 with no element entries.
			int array_length = 0;
			if (array != null)
			{
				array_length = array.Count;
			}

			serializer.Serialize(name + ".count", array_length);
			for (int i = 0; i < array_length; i++)
			{
				string indexedName = name + "[" + i + "]";
				serializer.Serialize(indexedName, array[i]);
			}
		}

		/// <summary>
		/// With PlayerPrefsSerializer, list {true, false} under "f" writes f.count=2, f[0]=1 and
		/// f[1]=0.
		/// </summary>
		public static void Serialize(IBasicSerializer serializer, string name, List<bool> array)
		{
			int array_length = 0;
			if (array != null)
			{
				array_length = array.Count;
			}

			serializer.Serialize(name + ".count", array_length);
			for (int i = 0; i < array_length; i++)
			{
				string indexedName = name + "[" + i + "]";
				serializer.Serialize(indexedName, array[i]);
			}
		}

		/// <summary>
		/// List {-1, 2} under "s" writes s.count=2, s[0]=-1 and s[1]=2.
		/// </summary>
		public static void Serialize(IBasicSerializer serializer, string name, List<short> array)
		{
			int array_length = 0;
			if (array != null)
			{
				array_length = array.Count;
			}

			serializer.Serialize(name + ".count", array_length);
			for (int i = 0; i < array_length; i++)
			{
				string indexedName = name + "[" + i + "]";
				serializer.Serialize(indexedName, array[i]);
			}
		}

		public static void Serialize(IBasicSerializer serializer, string name, List<ushort> array)
		{
			int array_length = 0;
			if (array != null)
			{
				array_length = array.Count;
			}

			serializer.Serialize(name + ".count", array_length);
			for (int i = 0; i < array_length; i++)
			{
				string indexedName = name + "[" + i + "]";
				serializer.Serialize(indexedName, array[i]);
			}
		}

		/// <summary>
		/// Indexes run from 0 to Count - 1, so entries follow the list's order.
		/// </summary>
		public static void Serialize(IBasicSerializer serializer, string name, List<int> array)
		{
			int array_length = 0;
			if (array != null)
			{
				array_length = array.Count;
			}

			serializer.Serialize(name + ".count", array_length);
			for (int i = 0; i < array_length; i++)
			{
				string indexedName = name + "[" + i + "]";
				serializer.Serialize(indexedName, array[i]);
			}
		}

		public static void Serialize(IBasicSerializer serializer, string name, List<uint> array)
		{
			int array_length = 0;
			if (array != null)
			{
				array_length = array.Count;
			}

			serializer.Serialize(name + ".count", array_length);
			for (int i = 0; i < array_length; i++)
			{
				string indexedName = name + "[" + i + "]";
				serializer.Serialize(indexedName, array[i]);
			}
		}

		/// <summary>
		/// Under PlayerPrefsSerializer an element 5000000000 at index 0 of "l" writes
		/// "l[0]_low"=705032706 and "l[0]_high"=2.
		/// </summary>
		public static void Serialize(IBasicSerializer serializer, string name, List<long> array)
		{
			int array_length = 0;
			if (array != null)
			{
				array_length = array.Count;
			}

			serializer.Serialize(name + ".count", array_length);
			for (int i = 0; i < array_length; i++)
			{
				string indexedName = name + "[" + i + "]";
				serializer.Serialize(indexedName, array[i]);
			}
		}

		/// <summary>
		/// As with the ulong array, elements go to the serializer rather than to the 32-bit split
		/// in this class.
		/// </summary>
		public static void Serialize(IBasicSerializer serializer, string name, List<ulong> array)
		{
			int array_length = 0;
			if (array != null)
			{
				array_length = array.Count;
			}

			serializer.Serialize(name + ".count", array_length);
			for (int i = 0; i < array_length; i++)
			{
				string indexedName = name + "[" + i + "]";
				serializer.Serialize(indexedName, array[i]);
			}
		}

		public static void Serialize(IBasicSerializer serializer, string name, List<float> array)
		{
			int array_length = 0;
			if (array != null)
			{
				array_length = array.Count;
			}

			serializer.Serialize(name + ".count", array_length);
			for (int i = 0; i < array_length; i++)
			{
				string indexedName = name + "[" + i + "]";
				serializer.Serialize(indexedName, array[i]);
			}
		}

		/// <summary>
		/// A null string element is passed on; only a null list becomes count 0.
		/// </summary>
		public static void Serialize(IBasicSerializer serializer, string name, List<string> array)
		{
			int array_length = 0;
			if (array != null)
			{
				array_length = array.Count;
			}

			serializer.Serialize(name + ".count", array_length);
			for (int i = 0; i < array_length; i++)
			{
				string indexedName = name + "[" + i + "]";
				serializer.Serialize(indexedName, array[i]);
			}
		}

		/// <summary>
		/// Under PlayerPrefsSerializer n colors write 4n + 1 entries, the count plus four channels
		/// each.
		/// </summary>
		public static void Serialize(IBasicSerializer serializer, string name, List<UnityEngine.Color> array)
		{
			int array_length = 0;
			if (array != null)
			{
				array_length = array.Count;
			}

			serializer.Serialize(name + ".count", array_length);
			for (int i = 0; i < array_length; i++)
			{
				string indexedName = name + "[" + i + "]";
				serializer.Serialize(indexedName, array[i]);
			}
		}

		public static void Serialize(IBasicSerializer serializer, string name, List<UnityEngine.Vector2> array)
		{
			int array_length = 0;
			if (array != null)
			{
				array_length = array.Count;
			}

			serializer.Serialize(name + ".count", array_length);
			for (int i = 0; i < array_length; i++)
			{
				string indexedName = name + "[" + i + "]";
				serializer.Serialize(indexedName, array[i]);
			}
		}

		/// <summary>
		/// Under PlayerPrefsSerializer n vectors write 3n + 1 entries, the count plus x, y and z
		/// each.
		/// </summary>
		public static void Serialize(IBasicSerializer serializer, string name, List<UnityEngine.Vector3> array)
		{
			int array_length = 0;
			if (array != null)
			{
				array_length = array.Count;
			}

			serializer.Serialize(name + ".count", array_length);
			for (int i = 0; i < array_length; i++)
			{
				string indexedName = name + "[" + i + "]";
				serializer.Serialize(indexedName, array[i]);
			}
		}

		public static void Serialize(IBasicSerializer serializer, string name, List<UnityEngine.Vector4> array)
		{
			int array_length = 0;
			if (array != null)
			{
				array_length = array.Count;
			}

			serializer.Serialize(name + ".count", array_length);
			for (int i = 0; i < array_length; i++)
			{
				string indexedName = name + "[" + i + "]";
				serializer.Serialize(indexedName, array[i]);
			}
		}

		/// <summary>
		/// Quaternion components are written raw in x, y, z, w order, four keys per element under
		/// PlayerPrefsSerializer.
		/// </summary>
		public static void Serialize(IBasicSerializer serializer, string name, List<UnityEngine.Quaternion> array)
		{
			int array_length = 0;
			if (array != null)
			{
				array_length = array.Count;
			}

			serializer.Serialize(name + ".count", array_length);
			for (int i = 0; i < array_length; i++)
			{
				string indexedName = name + "[" + i + "]";
				serializer.Serialize(indexedName, array[i]);
			}
		}

		/// <summary>
		/// Each element serializes itself with "&lt;name&gt;[i]" as its name, the same layout as
		/// the generic array overload.
		/// </summary>
		public static void Serialize<T>(IBasicSerializer serializer, string name, List<T> array) where T : ISerializable, new()
		{
			int array_length = 0;
			if (array != null)
			{
				array_length = array.Count;
			}

			serializer.Serialize(name + ".count", array_length);
			for (int i = 0; i < array_length; i++)
			{
				string indexedName = name + "[" + i + "]";
				serializer.Serialize(indexedName, array[i]);
			}
		}
	}
}
