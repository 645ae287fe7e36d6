/*
 * Reading side of the serialization contract: each overload looks up a named attribute, writes it
 * into the ref argument and returns whether that succeeded. Nested objects are read through the
 * ISerializable overload.
 */
using UnityEngine;

namespace Shared.Serialization
{
    public interface IBasicDeserializer
    {
        bool Deserialize(string attribName, ISerializable obj);
        bool Deserialize(string attribName, ref bool val);

        bool Deserialize(string attribName, ref short val);
        bool Deserialize(string attribName, ref ushort val);
        bool Deserialize(string attribName, ref uint val);
        /// <summary>
        /// This char overload has no counterpart in IBasicSerializer, which cannot write a char.
        /// </summary>
        bool Deserialize(string attribName, ref char val);
        bool Deserialize(string attribName, ref byte val);
        bool Deserialize(string attribName, ref int val);
        bool Deserialize(string attribName, ref long val);
        bool Deserialize(string attribName, ref ulong val);
        bool Deserialize(string attribName, ref float val);

        bool Deserialize(string attribName, ref string val);

        /// <summary>
        /// Unity colour, vector and quaternion values are read by the same name-and-ref pattern as
        /// the primitives.
        /// </summary>
        bool Deserialize(string attribName, ref Color val);
        bool Deserialize(string attribName, ref Vector2 val);
        bool Deserialize(string attribName, ref Vector3 val);
        bool Deserialize(string attribName, ref Vector4 val);
        bool Deserialize(string attribName, ref Quaternion val);
    }
}
