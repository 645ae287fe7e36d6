/*
 * Writing side of the serialization contract: each value is written under a name, and StartObject
 * and EndObject bracket the members of a nested object. The interface itself fixes no output
 * format.
 */
using UnityEngine;

namespace Shared.Serialization
{
    public interface IBasicSerializer
    {
        void StartObject(string name);
        void EndObject(string name);

        /// <summary>
        /// Unlike the deserializer, whose calls return a success flag, serializer calls return
        /// nothing.
        /// </summary>
        void Serialize(string name, ISerializable obj);

        void Serialize(string name, byte val);
        void Serialize(string name, bool val);
        void Serialize(string name, short val);
        void Serialize(string name, ushort val);
        void Serialize(string name, uint val);
        void Serialize(string name, int val);
        void Serialize(string name, long val);
        void Serialize(string name, ulong val);
        void Serialize(string name, float val);

        void Serialize(string name, string val);

        void Serialize(string name, Color val);
        void Serialize(string name, Vector2 val);
        void Serialize(string name, Vector3 val);
        void Serialize(string name, Vector4 val);
        void Serialize(string name, Quaternion val);
    }
}
