/*
 * Reads an ISerializable object back from Unity's PlayerPrefs, where each value sits under a
 * dotted key made from the names of its enclosing objects. LoadFromDisk is the only way to get an
 * instance: it passes a fresh deserializer to the object's Deserialize, and each nested object
 * pushes its name onto a prefix stack while its own fields are read. Scalars narrower than int, as
 * well as bool and uint, are stored as ints and cast back. 64-bit values are split over a "_low"
 * key and a "_high" key. A missing key makes a read return false and leaves the target unchanged.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Shared.Serialization
{
    public class PlayerPrefsDeserializer : IBasicDeserializer
    {
        /// <summary>
        /// Private, so every instance comes from LoadFromDisk and starts with an empty prefix
        /// stack.
        /// </summary>
        private PlayerPrefsDeserializer()
        {
        }

        /// <summary>
        /// Returns false for a null obj without touching PlayerPrefs; otherwise it returns whatever
        /// the object's own Deserialize reports.
        /// </summary>
        public static bool LoadFromDisk(ISerializable obj)
        {
            if (obj == null) return false;

            PlayerPrefsDeserializer deserializer = new PlayerPrefsDeserializer();
            return obj.Deserialize(deserializer);
        }
        /// <summary>
        /// Joins the non-empty prefixes with dots in front of name. Example: the prefixes "player",
        /// "" and "stats" with the name "hp" give "player.stats.hp". An object read under ""
        /// therefore shares its parent's keys, and a null prefix throws NullReferenceException on
        /// Length.
        /// </summary>
        string ComposeFullName(string name)
        {
            string fullName = "";
            for (int i = 0; i < prefixes.Count; i++)
            {
                if (prefixes[i].Length > 0)
                {
                    fullName += prefixes[i] + ".";
                }
            }
            fullName += name;
            return fullName;
        }
        /// <summary>
        /// attribName stays on the stack for as long as obj is reading, so every key obj reads is
        /// nested under it; the pop afterwards restores the parent's prefix.
        /// </summary>
        public bool Deserialize(string attribName, ISerializable obj)
        {
            prefixes.Add(attribName);
            bool success = obj.Deserialize(this);
            prefixes.RemoveAt(prefixes.Count-1);
            return success;
        }
        /// <summary>
        /// Stored as an int, so any nonzero value reads as true.
        /// </summary>
        public bool Deserialize(string attribName, ref bool val)
        {
            int converted = val ? 1:0;
            bool success = Deserialize(attribName, ref converted);
            if (success)
                val = (converted != 0) ? true : false;
            return success;
        }
        /// <summary>
        /// Read through the int overload, and the cast back keeps the low 16 bits: a stored 70000
        /// reads as 4464.
        /// </summary>
        public bool Deserialize(string attribName, ref short val)
        {
            int converted = (int)val;
            bool success = Deserialize(attribName, ref converted);
            if (success)
                val = (short)converted;
            return success;
        }
        /// <summary>
        /// The cast keeps the low 16 bits, so a stored -1 reads as 65535.
        /// </summary>
        public bool Deserialize(string attribName, ref ushort val)
        {
            int converted = (int)val;
            bool success = Deserialize(attribName, ref converted);
            if (success)
                val = (ushort)converted;
            return success;
        }

        /// <summary>
        /// A uint round-trips through int bits, so a stored -1 reads back as 4294967295
        /// (uint.MaxValue).
        /// </summary>
        public bool Deserialize(string attribName, ref uint val)
        {
            int converted = (int)val;
            bool success = Deserialize(attribName, ref converted);
            if (success)
                val = (uint)converted;
            return success;
        }
        /// <summary>
        /// The cast keeps the low 16 bits of the stored int as a UTF-16 code unit.
        /// </summary>
        public bool Deserialize(string attribName, ref char val)
        {
            int converted = (int)val;
            bool success = Deserialize(attribName, ref converted);
            if (success)
                val = (char)converted;
            return success;
        }
        /// <summary>
        /// The cast keeps the low byte, so a stored 300 reads as 44.
        /// </summary>
        public bool Deserialize(string attribName, ref byte val)
        {
            int converted = (int)val;
            bool success = Deserialize(attribName, ref converted);
            if (success)
                val = (byte)converted;
            return success;
        }
        /// <summary>
        /// HasKey is checked first so that a missing key can be reported as false; in that case val
        /// is not assigned at all.
        /// </summary>
        public bool Deserialize(string attribName, ref int val)
        {
            string fullName = ComposeFullName(attribName);

            if (PlayerPrefs.HasKey(fullName))
            {
                val = PlayerPrefs.GetInt(fullName, val);
                return true;
            }
            else
                return false;
        }
        /// <summary>
        /// Only the _low key is checked; if _high is missing, that half's default comes from the
        /// current val.
        /// </summary>
        public bool Deserialize(string attribName, ref long val)
        {
            string fullName = ComposeFullName(attribName);

            if (PlayerPrefs.HasKey(fullName + "_low"))
            {
                // Defaults split the current val by int.MaxValue (2147483647), not by 2^32, so a
                // val of 10 gives low 10 and high 0.
                int low = (int)(val % int.MaxValue);
                int high = (int)(val / int.MaxValue);
                low = PlayerPrefs.GetInt(fullName + "_low", low);
                // Example: a stored low of 5 and a stored high of 2 give 5 + 2 * 2147483647 =
                // 4294967299.
                high = PlayerPrefs.GetInt(fullName + "_high", high);
                // Both parts keep the sign of the saved value, so a low of -1 adds -1.
                val = low + high * (long)int.MaxValue;
                return true;
            }
            else
                return false;
        }
        // the unsigned long type is not serializable by the engine, so it's saved in Player Prefs as two integers.
        public bool Deserialize(string attribName, ref ulong val)
        {
            // Splits on uint.MaxValue (4294967295): a stored low of 7 and a stored high of 1 give
            // 7 + 4294967295 = 4294967302. Both halves are read as int and cast to uint, so a
            // stored -1 stands for 4294967295.
            string fullName = ComposeFullName(attribName);

            if (PlayerPrefs.HasKey(fullName + "_low"))
            {
                uint low = (uint)(val % uint.MaxValue);
                uint high = (uint)(val / uint.MaxValue);
                low = (uint)PlayerPrefs.GetInt(fullName + "_low", (int)low);
                high = (uint)PlayerPrefs.GetInt(fullName + "_high", (int)high);
                // high is widened to ulong before the multiplication, so the product does not wrap
                // at 32 bits.
                val = (ulong)low + high * (ulong)uint.MaxValue;
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Same presence check as the int read; val keeps its value when the key is missing.
        /// </summary>
        public bool Deserialize(string attribName, ref float val)
        {
            string fullName = ComposeFullName(attribName);
            if (PlayerPrefs.HasKey(fullName))
            {
                val = PlayerPrefs.GetFloat(fullName, val);
                return true;
            }
            else
                return false;
        }
        /// <summary>
        /// When the key is missing, val is left as passed, which may be null.
        /// </summary>
        public bool Deserialize(string attribName, ref string val)
        {
            string fullName = ComposeFullName(attribName);
            if (PlayerPrefs.HasKey(fullName))
            {
                val = PlayerPrefs.GetString(fullName, val);
                return true;
            }
            else
                return false;
        }
        /// <summary>
        /// Reads the components r, g, b and a under keys such as "tint.r". Every component is tried
        /// even after an earlier failure, and a missing component keeps its current value.
        /// </summary>
        public bool Deserialize(string attribName, ref Color val)
        {
            bool success = true;
            success = this.Deserialize(attribName + ".r", ref val.r) && success;
            success = this.Deserialize(attribName + ".g", ref val.g) && success;
            success = this.Deserialize(attribName + ".b", ref val.b) && success;
            success = this.Deserialize(attribName + ".a", ref val.a) && success;
            return success;
        }
        /// <summary>
        /// Same scheme with the components x and y.
        /// </summary>
        public bool Deserialize(string attribName, ref Vector2 val)
        {
            bool success = true;
            success = this.Deserialize(attribName + ".x", ref val.x) && success;
            success = this.Deserialize(attribName + ".y", ref val.y) && success;
            return success;
        }
        public bool Deserialize(string attribName, ref Vector3 val)
        {
            bool success = true;
            success = this.Deserialize(attribName + ".x", ref val.x) && success;
            success = this.Deserialize(attribName + ".y", ref val.y) && success;
            success = this.Deserialize(attribName + ".z", ref val.z) && success;
            return success;
        }
        public bool Deserialize(string attribName, ref Vector4 val)
        {
            bool success = true;
            success = this.Deserialize(attribName + ".x", ref val.x) && success;
            success = this.Deserialize(attribName + ".y", ref val.y) && success;
            success = this.Deserialize(attribName + ".z", ref val.z) && success;
            success = this.Deserialize(attribName + ".w", ref val.w) && success;
            return success;
        }
        /// <summary>
        /// Same key scheme as Vector4, with the components x, y, z and w.
        /// </summary>
        public bool Deserialize(string attribName, ref Quaternion val)
        {
            bool success = true;
            success = this.Deserialize(attribName + ".x", ref val.x) && success;
            success = this.Deserialize(attribName + ".y", ref val.y) && success;
            success = this.Deserialize(attribName + ".z", ref val.z) && success;
            success = this.Deserialize(attribName + ".w", ref val.w) && success;
            return success;
        }

        /// <summary>
        /// Names of the objects currently being read, outermost first; ComposeFullName joins them
        /// into the key prefix.
        /// </summary>
        List<string> prefixes = new List<string>();
    }
}
