/*
 * Static helpers that rebuild 64-bit unsigned values, arrays and lists from any
 * IBasicDeserializer, using only the per-name scalar and object reads that interface offers. A
 * collection is read as an int under "name.count", then one entry per element under the key
 * "name[i]"; for example, "items.count" is followed by "items[0]" and "items[1]". Every method
 * carries out all of its reads even after one fails, and returns true only if every read
 * succeeded, so a partly stored collection still comes back with default values in its missing
 * slots. The count starts at 0, so a deserializer that leaves a missing count untouched yields an
 * empty collection.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Shared.Serialization
{
    public class DeserializerHelper
    {
        /// <summary>
        /// Reads the two halves as uints and rebuilds the value as high * 2^32 + low. The current
        /// val is split first, so each half keeps its old value if its read leaves it untouched.
        /// Example: a val of 0x0000000300000009 gives defaults of high 3 and low 9; reading high 1
        /// and low 2 then yields 4294967298.
        /// </summary>
        public static bool Deserialize(IBasicDeserializer deserializer, string name, ref ulong val)
        {
            // the ULong type can't be serialized nativaly by the engine,
            // so we write it as two UInts and we compose it back here.
            uint lowBits = (uint)(val & uint.MaxValue);
            ulong temp = val >> (sizeof(uint) * 8);
            uint highBits = (uint)temp;
            bool success = deserializer.Deserialize(name + "_high", ref highBits);
            // The read comes before the && so that it still runs when the high read failed;
            // swapping the operands would skip it.
            success = deserializer.Deserialize(name + "_low",  ref lowBits) && success;
            temp = highBits;
            temp = temp << (sizeof(uint) * 8);
            // high was widened to ulong before the shift, so no bits are lost. Shifting a uint by
            // 32 in C# would leave it unchanged, because the shift count is masked to 5 bits.
            val = temp + lowBits;

            return success;
        }

        /// <summary>
        /// The array is sized to the stored count and filled in place through ref array[i]. A
        /// negative count makes the allocation throw OverflowException before any element is read.
        /// </summary>
        public static bool Deserialize(IBasicDeserializer deserializer, string name, out byte[] array)
        {
            int count = 0;
            bool success = deserializer.Deserialize(name + ".count", ref count);

            array = new byte[count];
            for (int i = 0; i < count; i++)
            {
                // Each element key is the collection name followed by the index in brackets, such
                // as "data[0]", and it must match the key under which that element was stored.
                string indexedName = string.Format("{0}[{1}]", name, i);
                // The element read is placed before && so that every index is tried even after an
                // earlier failure.
                success = deserializer.Deserialize(indexedName, ref array[i]) && success;
            }
            return success;
        }
        /// <summary>
        /// Elements that fail to read stay false, the default value of a new bool array.
        /// </summary>
        public static bool Deserialize(IBasicDeserializer deserializer, string name, out bool[] array)
        {
            int count = 0;
            bool success = deserializer.Deserialize(name + ".count", ref count);

            array = new bool[count];
            for (int i = 0; i < count; i++)
            {
                string indexedName = string.Format("{0}[{1}]", name, i);
                success = deserializer.Deserialize(indexedName, ref array[i]) && success;
            }
            return success;
        }
        /// <summary>
        /// Same pattern for short elements; a missing element stays 0.
        /// </summary>
        public static bool Deserialize(IBasicDeserializer deserializer, string name, out short[] array)
        {
            int count = 0;
            bool success = deserializer.Deserialize(name + ".count", ref count);

            array = new short[count];
            for (int i = 0; i < count; i++)
            {
                string indexedName = string.Format("{0}[{1}]", name, i);
                success = deserializer.Deserialize(indexedName, ref array[i]) && success;
            }
            return success;
        }
        /// <summary>
        /// Same pattern for ushort elements; a missing element stays 0.
        /// </summary>
        public static bool Deserialize(IBasicDeserializer deserializer, string name, out ushort[] array)
        {
            int count = 0;
            bool success = deserializer.Deserialize(name + ".count", ref count);

            array = new ushort[count];
            for (int i = 0; i < count; i++)
            {
                string indexedName = string.Format("{0}[{1}]", name, i);
                success = deserializer.Deserialize(indexedName, ref array[i]) && success;
            }
            return success;
        }
        /// <summary>
        /// With a count of 3 this reads "name.count", then "name[0]", "name[1]" and "name[2]", four
        /// reads in all, and returns false if any one of them fails.
        /// </summary>
        public static bool Deserialize(IBasicDeserializer deserializer, string name, out int[] array)
        {
            int count = 0;
            bool success = deserializer.Deserialize(name + ".count", ref count);

            array = new int[count];
            for (int i = 0; i < count; i++)
            {
                string indexedName = string.Format("{0}[{1}]", name, i);
                success = deserializer.Deserialize(indexedName, ref array[i]) && success;
            }
            return success;
        }
        /// <summary>
        /// Same pattern for uint elements; a missing element stays 0.
        /// </summary>
        public static bool Deserialize(IBasicDeserializer deserializer, string name, out uint[] array)
        {
            int count = 0;
            bool success = deserializer.Deserialize(name + ".count", ref count);

            array = new uint[count];
            for (int i = 0; i < count; i++)
            {
                string indexedName = string.Format("{0}[{1}]", name, i);
                success = deserializer.Deserialize(indexedName, ref array[i]) && success;
            }
            return success;
        }
        /// <summary>
        /// Same pattern for long elements, each read through the deserializer's own long overload.
        /// </summary>
        public static bool Deserialize(IBasicDeserializer deserializer, string name, out long[] array)
        {
            int count = 0;
            bool success = deserializer.Deserialize(name + ".count", ref count);

            array = new long[count];
            for (int i = 0; i < count; i++)
            {
                string indexedName = string.Format("{0}[{1}]", name, i);
                success = deserializer.Deserialize(indexedName, ref array[i]) && success;
            }
            return success;
        }
        /// <summary>
        /// Each element goes straight to the deserializer's ulong read, not to the static split
        /// helper above, so the keys follow that deserializer's own ulong format.
        /// </summary>
        public static bool Deserialize(IBasicDeserializer deserializer, string name, out ulong[] array)
        {
            int count = 0;
            bool success = deserializer.Deserialize(name + ".count", ref count);

            array = new ulong[count];
            for (int i = 0; i < count; i++)
            {
                string indexedName = string.Format("{0}[{1}]", name, i);
                success = deserializer.Deserialize(indexedName, ref array[i]) && success;
            }
            return success;
        }
        /// <summary>
        /// Missing float elements stay 0.
        /// </summary>
        public static bool Deserialize(IBasicDeserializer deserializer, string name, out float[] array)
        {
            int count = 0;
            bool success = deserializer.Deserialize(name + ".count", ref count);

            array = new float[count];
            for (int i = 0; i < count; i++)
            {
                string indexedName = string.Format("{0}[{1}]", name, i);
                success = deserializer.Deserialize(indexedName, ref array[i]) && success;
            }
            return success;
        }
        /// <summary>
        /// Each slot is set to "" before its read, so a missing element comes back as an empty
        /// string rather than null whenever the read leaves it untouched.
        /// </summary>
        public static bool Deserialize(IBasicDeserializer deserializer, string name, out string[] array)
        {
            int count = 0;
            bool success = deserializer.Deserialize(name + ".count", ref count);

            array = new string[count];
            for (int i = 0; i < count; i++)
            {
                string indexedName = string.Format("{0}[{1}]", name, i);
                array[i] = "";
                success = deserializer.Deserialize(indexedName, ref array[i]) && success;
            }
            return success;
        }
        /// <summary>
        /// Slots start as transparent black (0, 0, 0, 0), and any component that fails to read
        /// keeps its zero.
        /// </summary>
        public static bool Deserialize(IBasicDeserializer deserializer, string name, out Color[] array)
        {
            int count = 0;
            bool success = deserializer.Deserialize(name + ".count", ref count);

            array = new Color[count];
            for (int i = 0; i < count; i++)
            {
                string indexedName = string.Format("{0}[{1}]", name, i);
                array[i] = new Color(0, 0, 0, 0);
                success = deserializer.Deserialize(indexedName, ref array[i]) && success;
            }
            return success;
        }
        /// <summary>
        /// Slots start at the zero vector before each element's components are read.
        /// </summary>
        public static bool Deserialize(IBasicDeserializer deserializer, string name, out Vector2[] array)
        {
            int count = 0;
            bool success = deserializer.Deserialize(name + ".count", ref count);

            array = new Vector2[count];
            for (int i = 0; i < count; i++)
            {
                string indexedName = string.Format("{0}[{1}]", name, i);
                array[i] = new Vector2(0, 0);
                success = deserializer.Deserialize(indexedName, ref array[i]) && success;
            }
            return success;
        }
        /// <summary>
        /// Same as the Vector2 version with three components, all starting at 0.
        /// </summary>
        public static bool Deserialize(IBasicDeserializer deserializer, string name, out Vector3[] array)
        {
            int count = 0;
            bool success = deserializer.Deserialize(name + ".count", ref count);

            array = new Vector3[count];
            for (int i = 0; i < count; i++)
            {
                string indexedName = string.Format("{0}[{1}]", name, i);
                array[i] = new Vector3(0, 0, 0);
                success = deserializer.Deserialize(indexedName, ref array[i]) && success;
            }
            return success;
        }
        /// <summary>
        /// Same as the Vector2 version with four components, all starting at 0.
        /// </summary>
        public static bool Deserialize(IBasicDeserializer deserializer, string name, out Vector4[] array)
        {
            int count = 0;
            bool success = deserializer.Deserialize(name + ".count", ref count);

            array = new Vector4[count];
            for (int i = 0; i < count; i++)
            {
                string indexedName = string.Format("{0}[{1}]", name, i);
                array[i] = new Vector4(0, 0, 0, 0);
                success = deserializer.Deserialize(indexedName, ref array[i]) && success;
            }
            return success;
        }
        /// <summary>
        /// Slots start as Quaternion.identity (0, 0, 0, 1) rather than the all-zero default of a
        /// new Quaternion array, so an element that fails entirely is still a unit rotation.
        /// </summary>
        public static bool Deserialize(IBasicDeserializer deserializer, string name, out Quaternion[] array)
        {
            int count = 0;
            bool success = deserializer.Deserialize(name + ".count", ref count);

            array = new Quaternion[count];
            for (int i = 0; i < count; i++)
            {
                string indexedName = string.Format("{0}[{1}]", name, i);
                array[i] = Quaternion.identity;
                success = deserializer.Deserialize(indexedName, ref array[i]) && success;
            }
            return success;
        }
        /// <summary>
        /// Each element is created with new T() and passed to the object-reading overload, which
        /// fills it through the ISerializable interface rather than by ref. An element whose read
        /// fails keeps whatever its parameterless constructor set.
        /// </summary>
        public static bool Deserialize<T>(IBasicDeserializer deserializer, string name, out T[] array) where T : ISerializable, new()
        {
            int count = 0;
            bool success = deserializer.Deserialize(name + ".count", ref count);

            array = new T[count];
            for (int i = 0; i < count; i++)
            {
                string indexedName = string.Format("{0}[{1}]", name, i);
                array[i] = new T();
                success = deserializer.Deserialize(indexedName, array[i]) && success;
            }
            return success;
        }
        /// <summary>
        /// The list versions read each element into a local and then Add it whether or not the read
        /// succeeded, so the list always has count entries. Capacity is preset to count, and a
        /// negative count throws ArgumentOutOfRangeException.
        /// </summary>
        public static bool Deserialize(IBasicDeserializer deserializer, string name, out List<byte> list)
        {
            int count = 0;
            bool success = deserializer.Deserialize(name + ".count", ref count);

            list = new List<byte>(count);
            for (int i = 0; i < count; i++)
            {
                string indexedName = string.Format("{0}[{1}]", name, i);
                byte val = 0;
                success = deserializer.Deserialize(indexedName, ref val) && success;
                // Adding even after a failed read keeps each list index aligned with the stored
                // "[i]" key.
                list.Add(val);
            }
            return success;
        }
        /// <summary>
        /// A failed bool read adds false.
        /// </summary>
        public static bool Deserialize(IBasicDeserializer deserializer, string name, out List<bool> list)
        {
            int count = 0;
            bool success = deserializer.Deserialize(name + ".count", ref count);

            list = new List<bool>(count);
            for (int i = 0; i < count; i++)
            {
                string indexedName = string.Format("{0}[{1}]", name, i);
                bool val = false;
                success = deserializer.Deserialize(indexedName, ref val) && success;
                list.Add(val);
            }
            return success;
        }
        /// <summary>
        /// A failed short read adds 0.
        /// </summary>
        public static bool Deserialize(IBasicDeserializer deserializer, string name, out List<short> list)
        {
            int count = 0;
            bool success = deserializer.Deserialize(name + ".count", ref count);

            list = new List<short>(count);
            for (int i = 0; i < count; i++)
            {
                string indexedName = string.Format("{0}[{1}]", name, i);
                short val = 0;
                success = deserializer.Deserialize(indexedName, ref val) && success;
                list.Add(val);
            }
            return success;
        }
        /// <summary>
        /// A failed ushort read adds 0.
        /// </summary>
        public static bool Deserialize(IBasicDeserializer deserializer, string name, out List<ushort> list)
        {
            int count = 0;
            bool success = deserializer.Deserialize(name + ".count", ref count);

            list = new List<ushort>(count);
            for (int i = 0; i < count; i++)
            {
                string indexedName = string.Format("{0}[{1}]", name, i);
                ushort val = 0;
                success = deserializer.Deserialize(indexedName, ref val) && success;
                list.Add(val);
            }
            return success;
        }
        /// <summary>
        /// A failed int read adds 0; with a count of 0 only the count key is read and an empty list
        /// is returned.
        /// </summary>
        public static bool Deserialize(IBasicDeserializer deserializer, string name, out List<int> list)
        {
            int count = 0;
            bool success = deserializer.Deserialize(name + ".count", ref count);

            list = new List<int>(count);
            for (int i = 0; i < count; i++)
            {
                string indexedName = string.Format("{0}[{1}]", name, i);
                int val = 0;
                success = deserializer.Deserialize(indexedName, ref val) && success;
                list.Add(val);
            }
            return success;
        }
        /// <summary>
        /// A failed uint read adds 0.
        /// </summary>
        public static bool Deserialize(IBasicDeserializer deserializer, string name, out List<uint> list)
        {
            int count = 0;
            bool success = deserializer.Deserialize(name + ".count", ref count);

            list = new List<uint>(count);
            for (int i = 0; i < count; i++)
            {
                string indexedName = string.Format("{0}[{1}]", name, i);
                uint val = 0;
                success = deserializer.Deserialize(indexedName, ref val) && success;
                list.Add(val);
            }
            return success;
        }

        /// <summary>
        /// A failed long read adds 0.
        /// </summary>
        public static bool Deserialize(IBasicDeserializer deserializer, string name, out List<long> list)
        {
            int count = 0;
            bool success = deserializer.Deserialize(name + ".count", ref count);

            list = new List<long>(count);
            for (int i = 0; i < count; i++)
            {
                string indexedName = string.Format("{0}[{1}]", name, i);
                long val = 0;
                success = deserializer.Deserialize(indexedName, ref val) && success;
                list.Add(val);
            }
            return success;
        }
        /// <summary>
        /// Elements use the deserializer's ulong read directly, as the ulong array version does.
        /// </summary>
        public static bool Deserialize(IBasicDeserializer deserializer, string name, out List<ulong> list)
        {
            int count = 0;
            bool success = deserializer.Deserialize(name + ".count", ref count);

            list = new List<ulong>(count);
            for (int i = 0; i < count; i++)
            {
                string indexedName = string.Format("{0}[{1}]", name, i);
                ulong val = 0;
                success = deserializer.Deserialize(indexedName, ref val) && success;
                list.Add(val);
            }
            return success;
        }
        /// <summary>
        /// A failed float read adds 0.
        /// </summary>
        public static bool Deserialize(IBasicDeserializer deserializer, string name, out List<float> list)
        {
            int count = 0;
            bool success = deserializer.Deserialize(name + ".count", ref count);

            list = new List<float>(count);
            for (int i = 0; i < count; i++)
            {
                string indexedName = string.Format("{0}[{1}]", name, i);
                float val = 0;
                success = deserializer.Deserialize(indexedName, ref val) && success;
                list.Add(val);
            }
            return success;
        }
        /// <summary>
        /// val starts as "", so a failed read that leaves it untouched adds an empty string rather
        /// than null.
        /// </summary>
        public static bool Deserialize(IBasicDeserializer deserializer, string name, out List<string> list)
        {
            int count = 0;
            bool success = deserializer.Deserialize(name + ".count", ref count);

            list = new List<string>(count);
            for (int i = 0; i < count; i++)
            {
                string indexedName = string.Format("{0}[{1}]", name, i);
                string val = "";
                success = deserializer.Deserialize(indexedName, ref val) && success;
                list.Add(val);
            }
            return success;
        }
        /// <summary>
        /// A fully failed element is added as transparent black (0, 0, 0, 0).
        /// </summary>
        public static bool Deserialize(IBasicDeserializer deserializer, string name, out List<Color> list)
        {
            int count = 0;
            bool success = deserializer.Deserialize(name + ".count", ref count);

            list = new List<Color>(count);
            for (int i = 0; i < count; i++)
            {
                string indexedName = string.Format("{0}[{1}]", name, i);
                Color val = new Color(0, 0, 0, 0);
                success = deserializer.Deserialize(indexedName, ref val) && success;
                list.Add(val);
            }
            return success;
        }
        /// <summary>
        /// A failed element is added as the zero vector.
        /// </summary>
        public static bool Deserialize(IBasicDeserializer deserializer, string name, out List<Vector2> list)
        {
            int count = 0;
            bool success = deserializer.Deserialize(name + ".count", ref count);

            list = new List<Vector2>(count);
            for (int i = 0; i < count; i++)
            {
                string indexedName = string.Format("{0}[{1}]", name, i);
                Vector2 val = new Vector2(0, 0);
                success = deserializer.Deserialize(indexedName, ref val) && success;
                list.Add(val);
            }
            return success;
        }
        /// <summary>
        /// A failed element is added as the zero vector.
        /// </summary>
        public static bool Deserialize(IBasicDeserializer deserializer, string name, out List<Vector3> list)
        {
            int count = 0;
            bool success = deserializer.Deserialize(name + ".count", ref count);

            list = new List<Vector3>(count);
            for (int i = 0; i < count; i++)
            {
                string indexedName = string.Format("{0}[{1}]", name, i);
                Vector3 val = new Vector3(0, 0, 0);
                success = deserializer.Deserialize(indexedName, ref val) && success;
                list.Add(val);
            }
            return success;
        }
        /// <summary>
        /// A failed element is added as the zero vector.
        /// </summary>
        public static bool Deserialize(IBasicDeserializer deserializer, string name, out List<Vector4> list)
        {
            int count = 0;
            bool success = deserializer.Deserialize(name + ".count", ref count);

            list = new List<Vector4>(count);
            for (int i = 0; i < count; i++)
            {
                string indexedName = string.Format("{0}[{1}]", name, i);
                Vector4 val = new Vector4(0, 0, 0, 0);
                success = deserializer.Deserialize(indexedName, ref val) && success;
                list.Add(val);
            }
            return success;
        }
        /// <summary>
        /// A fully failed element is added as Quaternion.identity, not as an all-zero quaternion.
        /// </summary>
        public static bool Deserialize(IBasicDeserializer deserializer, string name, out List<Quaternion> list)
        {
            int count = 0;
            bool success = deserializer.Deserialize(name + ".count", ref count);

            list = new List<Quaternion>(count);
            for (int i = 0; i < count; i++)
            {
                string indexedName = string.Format("{0}[{1}]", name, i);
                Quaternion val = Quaternion.identity;
                success = deserializer.Deserialize(indexedName, ref val) && success;
                list.Add(val);
            }
            return success;
        }
        /// <summary>
        /// Each element is built with new T(), filled through its ISerializable implementation, and
        /// then added, even when its read failed.
        /// </summary>
        public static bool Deserialize<T>(IBasicDeserializer deserializer, string name, out List<T> list) where T : ISerializable, new()
        {
            int count = 0;
            bool success = deserializer.Deserialize(name + ".count", ref count);

            list = new List<T>(count);
            for (int i = 0; i < count; i++)
            {
                string indexedName = string.Format("{0}[{1}]", name, i);
                T val = new T();
                success = deserializer.Deserialize(indexedName, val) && success;
                list.Add(val);
            }
            return success;
        }
    }

}
