/*
 * Writes an ISerializable object's values into Unity PlayerPrefs as flat keys. The object calls
 * back into the Serialize overloads, and StartObject/EndObject push and pop name prefixes that
 * ComposeFullName joins with dots into each key. Each primitive value ends as a PlayerPrefs int,
 * float or string; other integers and bools are converted or split first, and vectors, colors and
 * quaternions become one float key per component.
 */
using UnityEngine;
using System.Collections.Generic;


namespace Shared.Serialization
{
	public class PlayerPrefsSerializer : IBasicSerializer
	{
		// Public constructors

		public PlayerPrefsSerializer()
		{
		}

		// Interface implementation

		public bool SaveToDisk(ISerializable obj)
		{
			// A null object writes nothing and reports false; otherwise it is serialized with an
			// empty name, so its keys start from the current prefixes.
			if (obj == null)
			{
				return false;
			}

			obj.Serialize(this, "");
			return true;
		}

		// Utility methods

		string ComposeFullName(string name)
		{
			string res = "";
			// Empty prefixes are skipped, so prefixes "a", "" and "b" with name "hp" give
			// "a.b.hp".
			for (int nameIndex = 0; nameIndex < prefixes.Count; nameIndex++)
			{
				if (prefixes[nameIndex].Length > 0)
				{
					res += prefixes[nameIndex] + ".";
				}
			}

			res += name;
			return res;
		}

		public void StartObject(string name)
		{
			prefixes.Add(name);
		}

		public void EndObject(string name)
		{
			// The name argument is not checked and the last prefix is popped, so calls must pair
			// with StartObject; popping with no prefix left throws.
			prefixes.RemoveAt(prefixes.Count - 1);
		}

		public void Serialize(string name, ISerializable obj)
		{
			obj.Serialize(this, name);
		}

		// Direct Variables Methods

		public void Serialize(string name, byte val)
		{
			int converted = (int)val;
			Serialize(name, converted);
		}

		public void Serialize(string name, bool val)
		{
			int converted = (val == true) ? 1 : 0;
			Serialize(name, converted);
		}

		public void Serialize(string name, short val)
		{
			int converted = (int)val;
			Serialize(name, converted);
		}

		public void Serialize(string name, ushort val)
		{
			int converted = (int)val;
			Serialize(name, converted);
		}

		public void Serialize(string name, uint val)
		{
			// A uint above int.MaxValue keeps its bits and is stored as a negative int, so
			// 4294967295 becomes -1.
			int converted = (int)val;
			Serialize(name, converted);
		}

		public void Serialize(string name, int val)
		{
			PlayerPrefs.SetInt(ComposeFullName(name), val);
		}

		public void Serialize(string name, long val)
		{
			string fullName = ComposeFullName(name);
			// The split divides by int.MaxValue, not by bits: 5000000000 gives high 2 and low
			// 705032706.
			int low = (int)(val % int.MaxValue);
			int high = (int)(val / int.MaxValue);

			PlayerPrefs.SetInt(fullName + "_low", low);
			PlayerPrefs.SetInt(fullName + "_high", high);
		}

		public void Serialize(string name, ulong val)
		{
			string fullName = ComposeFullName(name);

			// 4294967300 gives high 1 and low 5; both are stored through an int cast that keeps
			// their bits.
			uint low = (uint)(val % uint.MaxValue);
			uint high = (uint)(val / uint.MaxValue);

			PlayerPrefs.SetInt(fullName + "_low", (int)low);
			PlayerPrefs.SetInt(fullName + "_high", (int)high);
		}

		public void Serialize(string name, float val)
		{
			PlayerPrefs.SetFloat(ComposeFullName(name), val);
		}

		public void Serialize(string name, string val)
		{
			PlayerPrefs.SetString(ComposeFullName(name), val);
		}

		public void Serialize(string name, Color val)
		{
			Serialize(name + ".r", val.r);
			Serialize(name + ".g", val.g);
			Serialize(name + ".b", val.b);
			Serialize(name + ".a", val.a);
		}

		public void Serialize(string name, Vector2 val)
		{
			Serialize(name + ".x", val.x);
			Serialize(name + ".y", val.y);
		}

		public void Serialize(string name, Vector3 val)
		{
			Serialize(name + ".x", val.x);
			Serialize(name + ".y", val.y);
			Serialize(name + ".z", val.z);
		}

		public void Serialize(string name, Vector4 val)
		{
			Serialize(name + ".x", val.x);
			Serialize(name + ".y", val.y);
			Serialize(name + ".z", val.z);
			Serialize(name + ".w", val.w);
		}

		public void Serialize(string name, Quaternion val)
		{
			Serialize(name + ".x", val.x);
			Serialize(name + ".y", val.y);
			Serialize(name + ".z", val.z);
			Serialize(name + ".w", val.w);
		}

		// Private members

		List<string> prefixes = new List<string>();
	}
}
