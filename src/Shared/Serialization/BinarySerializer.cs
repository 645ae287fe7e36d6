/*
 * Turns an ISerializable object graph into a flat byte buffer, then writes that buffer to a file
 * or returns it as a trimmed byte array. Each save allocates a fresh buffer, resets the write
 * position and passes this serializer to the object's Serialize, using the runtime type name as
 * the name. The public Serialize overloads and StartObject/EndObject append entries at the current
 * position. Every entry is a 4-byte name hash, a 4-byte int size and then the payload; the size is
 * first written as a zero placeholder and patched once the payload length is known. The buffer,
 * the write position and the open-object stack are instance state shared by every call, so one
 * save must finish before the next one starts.
 */
using System.Collections.Generic;
using System.IO;
using System;
using UnityEngine;

namespace Shared.Serialization
{
    /// <summary>
    /// Entries go into one fixed-size array that never grows. Writing past bufferSize bytes throws
    /// IndexOutOfRangeException, which both Save methods catch and turn into a false result.
    /// </summary>
    public class BinarySerializer : IBasicSerializer
    {
        /// <summary>
        /// This is 102400 bytes, the largest output a save can produce with the parameterless
        /// constructor.
        /// </summary>
        internal const int DefaultBufferSize = 100 * 1024;

        public BinarySerializer() : this(DefaultBufferSize)
        {
        }

        /// <summary>
        /// bufferSize caps one whole serialized graph. A value of 0 makes every save fail on its
        /// first write, and a negative value makes the allocation throw inside the try, so the save
        /// also returns false.
        /// </summary>
        public BinarySerializer(int bufferSize)
        {
            this.bufferSize = bufferSize;
        }

        /// <summary>
        /// Returns true only when the whole graph fit in the buffer and the file was written. The
        /// file holds exactly the first index bytes, never the unused tail of the buffer.
        /// </summary>
        public bool SaveToFile(ISerializable obj, string path)
        {
            if (obj == null) return false;
            FileStream outStream = null;
            try
            {
                buffer = new byte[bufferSize];
                index = 0;
                // The runtime type name is passed as the name under which the root object
                // serializes itself.
                string objType = obj.GetType().ToString();
                obj.Serialize(this, objType);
                // Opened only once serializing has succeeded, so a failed save keeps the old file.
                outStream = new FileStream(path, FileMode.Create, FileAccess.Write);
                outStream.Write(buffer, 0, index);
            }
            catch (Exception e)
            {
                Debug.LogWarning("Error saving object " + obj.ToString() + " to file " + path + ":" + e.ToString());
                // On failure the buffer is dropped and index is set to -1, so a partly written
                // buffer is never reused; the next save allocates a new one.
                buffer = null;
                index = -1;
                return false;
            }
            finally
            {
                // Close runs after a successful write and after a failed one alike; it is skipped
                // only when the stream was never opened.
                if (outStream != null) outStream.Close();
            }

            return true;
        }

        /// <summary>
        /// Follows the same steps as SaveToFile but returns the bytes. For example, a graph holding
        /// only one int entry gives a 12-byte memBuffer. On any failure memBuffer is null.
        /// </summary>
        public bool SaveToMemory(ISerializable obj, out byte[] memBuffer)
        {
            if (obj == null)
            {
                Logger.LogWarning(LogChannels.IO, "Can't serialize to memory a null object!");
                memBuffer = null;
                return false;
            }

            try
            {
                buffer = new byte[bufferSize];
                index = 0;
                string objType = obj.GetType().ToString();
                obj.Serialize(this, objType);
                // Copying into an array of exactly index bytes keeps the unused tail of the
                // bufferSize-long buffer away from callers.
                memBuffer = new byte[index];
                Array.Copy(buffer, memBuffer, index);
            }
            catch (Exception e)
            {
                Logger.LogWarningFormat(LogChannels.IO, "Error saving object {0} to memory: {1}", obj.ToString(), e.ToString());
                buffer = null;
                index = -1;
                memBuffer = null;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Holds the positions needed to patch an object's size once its body has been written.
        /// </summary>
        public struct ObjInfo
        {
            public string name;
            public int sizeIndex; // the index in buffer that contains the ObjectSize
            public int startIndex; // the index in buffer that marks the start of the object
        }

        /// <summary>
        /// Stack of open objects: StartObject pushes an entry and EndObject pops one, so nested
        /// objects must be closed innermost first.
        /// </summary>
        List<ObjInfo> objHierarchy = new List<ObjInfo>();

        /// <summary>
        /// Writes the name hash and a zero size, then records where the size sits and where the
        /// body begins. Without a matching EndObject the size field stays 0.
        /// </summary>
        public void StartObject(string name)
        {
            ObjInfo info;
            info.name = name;
            SerializeName(name);
            info.sizeIndex = index;

            int size = 0;
            Write(size);
            info.startIndex = index;

            objHierarchy.Add(info);
        }

        /// <summary>
        /// Closes the most recently started object, matching by order only, and patches its size to
        /// the body length. Example: a body with one int entry (4 hash + 4 size + 4 value) gives a
        /// size of 12. Calling it with no open object throws ArgumentOutOfRangeException.
        /// </summary>
        public void EndObject(string name)
        {
            ObjInfo info = objHierarchy[objHierarchy.Count - 1];
            objHierarchy.RemoveAt(objHierarchy.Count - 1);
            int size = index - info.startIndex;

            WriteToIndex(info.sizeIndex, size);
        }

        /// <summary>
        /// Writes no header of its own; whatever obj writes under name appears directly in the
        /// stream.
        /// </summary>
        public void Serialize(string name, ISerializable obj)
        {
            obj.Serialize(this, name);
        }

        /// <summary>
        /// Entry layout is name hash (4 bytes), size (4 bytes), then the value. For a byte the size
        /// field is 1, so the whole entry is 9 bytes; the overloads below differ only in payload
        /// length.
        /// </summary>
        public void Serialize(string name, byte val)
        {
            SerializeName(name);

            // The placeholder's position is remembered so that it can be overwritten once the
            // payload length is known.
            int targetIndex = index;
            int serSize = 0;
            Write(serSize);

            serSize += Write(val);

            WriteToIndex(targetIndex, serSize);
        }

        public void Serialize(string name, bool val)
        {
            SerializeName(name);

            int targetIndex = index;
            int serSize = 0;
            Write(serSize);

            serSize += Write(val);

            WriteToIndex(targetIndex, serSize);
        }

        public void Serialize(string name, short val)
        {
            SerializeName(name);

            int targetIndex = index;
            int serSize = 0;
            Write(serSize);

            serSize += Write(val);

            WriteToIndex(targetIndex, serSize);
        }

        public void Serialize(string name, ushort val)
        {
            SerializeName(name);

            int targetIndex = index;
            int serSize = 0;
            Write(serSize);

            serSize += Write(val);

            WriteToIndex(targetIndex, serSize);
        }

        public void Serialize(string name, int val)
        {
            SerializeName(name);

            int targetIndex = index;
            int serSize = 0;
            Write(serSize);

            serSize += Write(val);

            WriteToIndex(targetIndex, serSize);
        }

        public void Serialize(string name, uint val)
        {
            SerializeName(name);

            int targetIndex = index;
            int serSize = 0;
            Write(serSize);

            serSize += Write(val);

            WriteToIndex(targetIndex, serSize);
        }

        public void Serialize(string name, long val)
        {
            SerializeName(name);

            int targetIndex = index;
            int serSize = 0;
            Write(serSize);

            serSize += Write(val);

            WriteToIndex(targetIndex, serSize);
        }

        public void Serialize(string name, ulong val)
        {
            SerializeName(name);

            int targetIndex = index;
            int serSize = 0;
            Write(serSize);

            serSize += Write(val);

            WriteToIndex(targetIndex, serSize);
        }

        public void Serialize(string name, float val)
        {
            SerializeName(name);

            int targetIndex = index;
            int serSize = 0;
            Write(serSize);

            serSize += Write(val);

            WriteToIndex(targetIndex, serSize);
        }

        /// <summary>
        /// Writes the string as UTF-16 code units with no terminator. The size field holds its byte
        /// length: "ab" gives 4 and an empty string gives 0. A null val throws
        /// NullReferenceException, and the save then fails.
        /// </summary>
        public void Serialize(string name, string val)
        {
            SerializeName(name);

            int targetIndex = index;
            int serSize = 0;
            Write(serSize);

            serSize += Write(val);

            WriteToIndex(targetIndex, serSize);
        }

        /// <summary>
        /// Writes the components in the order r, g, b, a as four floats, so the size field is 16.
        /// </summary>
        public void Serialize(string name, Color val)
        {
            SerializeName(name);

            int targetIndex = index;
            int serSize = 0;
            Write(serSize);

            serSize += Write(val.r);
            serSize += Write(val.g);
            serSize += Write(val.b);
            serSize += Write(val.a);

            WriteToIndex(targetIndex, serSize);
        }

        public void Serialize(string name, Vector2 val)
        {
            SerializeName(name);

            int targetIndex = index;
            int serSize = 0;
            Write(serSize);

            serSize += Write(val.x);
            serSize += Write(val.y);

            WriteToIndex(targetIndex, serSize);
        }

        public void Serialize(string name, Vector3 val)
        {
            SerializeName(name);

            int targetIndex = index;
            int serSize = 0;
            Write(serSize);

            serSize += Write(val.x);
            serSize += Write(val.y);
            serSize += Write(val.z);

            WriteToIndex(targetIndex, serSize);
        }

        public void Serialize(string name, Vector4 val)
        {
            SerializeName(name);

            int targetIndex = index;
            int serSize = 0;
            Write(serSize);

            serSize += Write(val.x);
            serSize += Write(val.y);
            serSize += Write(val.z);
            serSize += Write(val.w);

            WriteToIndex(targetIndex, serSize);
        }

        /// <summary>
        /// Stored as x, y, z, w, the same 16-byte layout as Vector4.
        /// </summary>
        public void Serialize(string name, Quaternion val)
        {
            SerializeName(name);

            int targetIndex = index;
            int serSize = 0;
            Write(serSize);

            serSize += Write(val.x);
            serSize += Write(val.y);
            serSize += Write(val.z);
            serSize += Write(val.w);

            WriteToIndex(targetIndex, serSize);
        }

        /// <summary>
        /// Only the hash of the name is stored, so the name text cannot be recovered from the
        /// stream, and two names with the same hash cannot be told apart.
        /// </summary>
        void SerializeName(string name)
        {
            uint nameID = Utils.Hash(name);
            Write(nameID);
        }

        /// <summary>
        /// Overwrites 4 bytes at targetIndex and then restores index, leaving the write position
        /// where it was. targetIndex must point at a placeholder that has already been written.
        /// </summary>
        void WriteToIndex(int targetIndex, int val)
        {
            int saveIndex = index;
            index = targetIndex;
            Write(val);
            index = saveIndex;
        }

        /// <summary>
        /// Each Write returns the number of bytes it added, and callers sum these into the size
        /// field.
        /// </summary>
        int Write(byte val)
        {
            buffer[index] = val;
            index++;

            return 1;
        }

        /// <summary>
        /// BitConverter produces bytes in the machine's byte order, so the stream's layout follows
        /// the platform it was written on.
        /// </summary>
        int Write(short val)
        {
            byte[] bytes = BitConverter.GetBytes(val);
            for (int i = 0; i < bytes.Length; i++)
            {
                buffer[index] = bytes[i];
                index++;
            }
            return bytes.Length;
        }

        int Write(ushort val)
        {
            byte[] bytes = BitConverter.GetBytes(val);
            for (int i = 0; i < bytes.Length; i++)
            {
                buffer[index] = bytes[i];
                index++;
            }
            return bytes.Length;
        }

        int Write(int val)
        {
            byte[] bytes = BitConverter.GetBytes(val);
            for (int i = 0; i < bytes.Length; i++)
            {
                buffer[index] = bytes[i];
                index++;
            }
            return bytes.Length;
        }

        int Write(uint val)
        {
            byte[] bytes = BitConverter.GetBytes(val);
            for (int i = 0; i < bytes.Length; i++)
            {
                buffer[index] = bytes[i];
                index++;
            }
            return bytes.Length;
        }

        int Write(long val)
        {
            byte[] bytes = BitConverter.GetBytes(val);
            for (int i = 0; i < bytes.Length; i++)
            {
                buffer[index] = bytes[i];
                index++;
            }
            return bytes.Length;
        }

        int Write(ulong val)
        {
            byte[] bytes = BitConverter.GetBytes(val);
            for (int i = 0; i < bytes.Length; i++)
            {
                buffer[index] = bytes[i];
                index++;
            }
            return bytes.Length;
        }

        int Write(float val)
        {
            byte[] bytes = BitConverter.GetBytes(val);
            for (int i = 0; i < bytes.Length; i++)
            {
                buffer[index] = bytes[i];
                index++;
            }
            return bytes.Length;
        }

        /// <summary>
        /// BitConverter gives a single byte for bool: 1 for true and 0 for false.
        /// </summary>
        int Write(bool val)
        {
            byte[] bytes = BitConverter.GetBytes(val);
            for (int i = 0; i < bytes.Length; i++)
            {
                buffer[index] = bytes[i];
                index++;
            }
            return bytes.Length;
        }

        /// <summary>
        /// A char takes two bytes, its UTF-16 code unit.
        /// </summary>
        int Write(char val)
        {
            byte[] bytes = BitConverter.GetBytes(val);
            for (int i = 0; i < bytes.Length; i++)
            {
                buffer[index] = bytes[i];
                index++;
            }
            return bytes.Length;
        }

        /// <summary>
        /// The byte count returned is twice the character count.
        /// </summary>
        int Write(string val)
        {
            int valSize = 0;
            char[] chars = val.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                valSize += Write(chars[i]);
            }
            return valSize;
        }

        /// <summary>
        /// Hard limit on bytes per save, fixed at construction.
        /// </summary>
        int bufferSize;
        /// <summary>
        /// Null until the first save and again after a failed one.
        /// </summary>
        byte[] buffer;
        /// <summary>
        /// Next free position in buffer, which also equals the number of bytes written so far; it
        /// is -1 after a failed save.
        /// </summary>
        int index;
    }
}
