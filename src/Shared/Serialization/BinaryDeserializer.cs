/*
 * Reads objects back from a flat binary layout in which each attribute is a 4-byte name hash, then
 * a 4-byte signed size, then that many value bytes. The constructor scans a byte range once and
 * indexes every attribute it finds by hash. The typed Deserialize overloads then hash the
 * requested name, look up the entry and decode its bytes with BitConverter, which uses the
 * machine's byte order. A nested object's value is itself an attribute list, read by a child
 * deserializer over that sub-range, and the static loaders expect the root object stored under the
 * hash of its runtime type name.
 */
using System;
using System.IO;
using System.Collections.Generic;
using UnityEngine;

namespace Shared.Serialization
{
	public class BinaryDeserializer : IBasicDeserializer {
		
		/// <summary>
		/// Location of one attribute's value: valueIndex is an absolute position in buffer, not
		/// relative to offset, and valueSize is its byte count.
		/// </summary>
		public struct AttribInfo
		{
			public uint nameHash;
			public int valueIndex;
			public int valueSize;
		}
		
		/// <summary>
		/// The buffer array is shared by every child deserializer, while offset and size bound the
		/// part this instance scans and reads.
		/// </summary>
		private byte[] buffer;
		private int offset;
		private int size;
		
		private int EndIndex
		{
			get { return offset + size; }
		}
		
		/// <summary>
		/// Filled once by AnalyzeBuffer and keyed by name hash, so two names with the same hash
		/// cannot both be stored.
		/// </summary>
		private Dictionary<uint, AttribInfo> attributes = new Dictionary<uint, AttribInfo>();
		
		
		/// <summary>
		/// Not public, so instances come only from the static loaders and from Deserialize(string,
		/// ISerializable). A header that runs past the buffer makes BitConverter throw out of this
		/// constructor.
		/// </summary>
		BinaryDeserializer(byte[] buffer, int offset, int size)
		{
			this.buffer = buffer;
			this.offset = offset;
			this.size = size;
			AnalyzeBuffer ();
		}
		
		
		/// <summary>
		/// Returns false for a null object, for any exception, for an empty attribute table or for
		/// a failed root Deserialize; exceptions are logged, not rethrown.
		/// </summary>
		public static bool LoadFromFile(ISerializable obj, string path)
		{
			if(obj == null)
				return false;
			Logger.Log("Deserializing from file " + path + " an object of type " + obj.GetType());
			
			bool ok = true;
			
			try
			{
				// A missing file is only logged here; File.ReadAllBytes then throws and the catch
				// returns false.
				if(!File.Exists(path))
				{
					Logger.Log("The file " + path + " doesn't exist!!!");
				}
				
				byte[] buffer = File.ReadAllBytes(path);
				int size = buffer.Length;
				
				Logger.Log(LogChannels.GameLogic, "file open succcessfully. Length = " + size);
				
				BinaryDeserializer deserializer = new BinaryDeserializer(buffer, 0, size);
				
				// An empty table means the scan kept no attribute, as with an empty file, and it
				// is turned into an exception so the catch reports it and returns false.
				if (deserializer.attributes.Keys.Count > 0) 
				{
					string type = obj.GetType().ToString();
					uint hash = Utils.Hash (type);

					// Only the first key the dictionary enumerates is compared, and a mismatch
					// only logs a warning; the lookup below still goes by the type name.
					foreach(uint key in deserializer.attributes.Keys)
					{
						if(hash != key)
						{
							Debug.LogWarning("The type is not the same?: " + hash + " != " + key);
						}
						hash = key;
						break;
					}
					
					// The root attribute is looked up by obj.GetType().ToString(), the full type
					// name, so data written under another type name is not found and this returns
					// false.
					ok = deserializer.Deserialize(type, obj);
					if(!ok)
					{
						Debug.LogWarning("Error deserializing the object. The file contents were loaded though");
					}
				} 
				else {
					throw new System.Exception("Error analyzing the serialized contents!");
				}
				
			}
			catch(System.Exception e)
			{
				Logger.LogWarning("Error loading object " + obj.ToString() + " to file " + path + ":" + e.ToString() + "\n");
				return false;
			}
			
			return ok;
		}
		
		
		/// <summary>
		/// Same steps as LoadFromFile, but reads the stream from its current position to its end;
		/// the stream is not closed here.
		/// </summary>
		public static bool LoadFromStream(ISerializable obj, Stream stream)
		{
			if(obj == null)
				return false;
			
			bool ok = true;
			
			try
			{
				// Reads the stream to its end, however many bytes each Read call returns.
				MemoryStream contents = new MemoryStream();
				stream.CopyTo(contents);
				byte[] buffer = contents.ToArray();
				int size = buffer.Length;
				
				BinaryDeserializer deserializer = new BinaryDeserializer(buffer, 0, size);
				
				if (deserializer.attributes.Keys.Count > 0) 
				{
					string type = obj.GetType().ToString();
					uint hash = Utils.Hash (type);
					foreach(uint key in deserializer.attributes.Keys)
					{
						if(hash != key)
						{
							Debug.LogWarning("The type is not the same?: " + hash + " != " + key);
						}
						hash = key;
						break;
					}
					ok = deserializer.Deserialize(type, obj);
					if(!ok)
					{
						Debug.LogWarning("Error deserializing the object");
					}
				} 
				else {
					throw new System.Exception("Error analyzing the serialized contents!");
				}
			}
			catch(System.Exception e)
			{
				Debug.LogWarning("Error loading object " + obj.ToString() + " from stream:" + e.ToString());
				return false;
			}
			
			return ok;
		}
		
		
		public static bool LoadFromMemory(ISerializable obj, byte[] buffer)
		{
			return LoadFromMemory (obj, buffer, 0, buffer.Length);
		}
		
		
		/// <summary>
		/// The offset and size arguments select a sub-range of buffer, and the positions stored in
		/// the attributes stay absolute within buffer.
		/// </summary>
		public static bool LoadFromMemory(ISerializable obj, byte[] buffer, int offset, int size)
		{
			if(obj == null)
				return false;
			
			bool ok = true;
			
			try
			{
				BinaryDeserializer deserializer = new BinaryDeserializer(buffer, offset, size);
				
				if (deserializer.attributes.Keys.Count > 0) 
				{
					string type = obj.GetType().ToString();
					uint hash = Utils.Hash (type);
					foreach(uint key in deserializer.attributes.Keys)
					{
						if(hash != key)
						{
							Debug.LogWarning("The type is not the same?: " + hash + " != " + key);
						}
						hash = key;
						break;
					}
					ok = deserializer.Deserialize(type, obj);
					if(!ok)
					{
						Debug.LogWarning("Error deserializing the object");
					}
				} 
				else {
					throw new System.Exception("Error analyzing the serialized contents!");
				}
			}
			catch(System.Exception e)
			{
				Debug.LogWarning("Error loading object " + obj.ToString() + " from memory:" + e.ToString());
				return false;
			}
			
			return ok;
		}
		
		
		/// <summary>
		/// Walks headers from offset to the end of the view. Example: offset 0, size 20, one header
		/// at 0 giving size 12: valueIndex is 8, 8 + 12 = 20 fits, i becomes 20 and the loop ends.
		/// </summary>
		void AnalyzeBuffer()
		{
			int i = offset;
			while (i < offset + size) 
			{
				AttribInfo attrib;
				attrib.nameHash = ReadAttribNameHash(ref i);
				attrib.valueSize = ReadSize(ref i);
				attrib.valueIndex = i;
				
				// A value running past the view ends the scan, but attributes already added stay
				// usable, so a truncated buffer can still load partially.
				if(attrib.valueSize < 0 || attrib.valueIndex + attrib.valueSize > this.offset + this.size)
				{
					Debug.LogError ("Error deserializing! An attribute has negative size or too big a size!");
					return;
				}
				
				// On a duplicate hash the first entry is kept and the scan stops.
				if(!attributes.ContainsKey(attrib.nameHash))
				{
					attributes.Add (attrib.nameHash, attrib);
				}
				else
				{
					Logger.LogError(LogChannels.IO, "Duplicated hash in file: " + attrib.nameHash);
					return;
				}
				
				// Skipping the value bytes lands i on the next header, so values are never decoded
				// during the scan.
				i += attrib.valueSize;
			}
		}
		
		uint ReadAttribNameHash(ref int index)
		{
			return ReadHash (ref index);
		}
		
		/// <summary>
		/// A negative stored size is read as 0, giving that attribute an empty value.
		/// </summary>
		int ReadSize(ref int index)
		{
			int val = BitConverter.ToInt32 (buffer, index);
			index += sizeof(Int32);
			return Math.Max(val, 0);
		}
		
		uint ReadHash(ref int index)
		{
			uint val = BitConverter.ToUInt32 (buffer, index);
			index += sizeof(UInt32);
			return val;
		}
		
		
		/// <summary>
		/// The Read helpers check only that the attribute's byte count covers the type; a longer
		/// value is read from its leading bytes and the rest is ignored. On failure val is left
		/// unchanged.
		/// </summary>
		private bool ReadByte(int index, int maxSize, ref byte val)
		{
			if(maxSize < sizeof(byte))
				return false;
			
			val = buffer[index];
			return true;
		}
		
		private bool ReadBool(int index, int maxSize, ref bool val)
		{
			if(maxSize < sizeof(bool))
				return false;
			
			val = BitConverter.ToBoolean(buffer, index);
			return true;
		}
		
		private bool ReadShort(int index, int maxSize, ref short val)
		{
			if(maxSize < sizeof(short))
				return false;
			
			val = BitConverter.ToInt16(buffer, index);
			return true;
		}
		
		private bool ReadUShort(int index, int maxSize, ref ushort val)
		{
			if(maxSize < sizeof(ushort))
				return false;
			
			val = BitConverter.ToUInt16(buffer, index);
			return true;
		}
		
		private bool ReadInt(int index, int maxSize, ref int val)
		{
			if(maxSize < sizeof(int))
				return false;
			
			val = BitConverter.ToInt32(buffer, index);
			return true;
		}
		
		private bool ReadUInt(int index, int maxSize, ref uint val)
		{
			if(maxSize < sizeof(uint))
				return false;
			val = BitConverter.ToUInt32(buffer, index);
			return true;
		}
		
		private bool ReadLong(int index, int maxSize, ref long val)
		{
			if(maxSize < sizeof(long))
				return false;
			val = BitConverter.ToInt64(buffer, index);
			return true;
		}
		
		private bool ReadULong(int index, int maxSize, ref ulong val)
		{
			if(maxSize < sizeof(ulong))
				return false;
			val = BitConverter.ToUInt64(buffer, index);
			return true;
		}
		
		private bool ReadFloat(int index, int maxSize, ref float val)
		{
			if(maxSize < sizeof(float))
				return false;
			val = BitConverter.ToSingle(buffer, index);
			return true;
		}
		
		/// <summary>
		/// BitConverter encodes a char as 2 bytes, one UTF-16 code unit, and that length is the
		/// minimum size accepted.
		/// </summary>
		private bool ReadChar(int index, int maxSize, ref char val)
		{
			int size = BitConverter.GetBytes('A').Length;
			if(maxSize < size)
				return false;
			val = BitConverter.ToChar(buffer, index);
			return true;
		}
		
		/// <summary>
		/// Decodes 2-byte chars from index up to index + size, clamped to this view's end, and
		/// advances index past what it read. Example: size 6 yields three chars, and size 0 yields
		/// an empty string.
		/// </summary>
		private string ReadString(int size, ref int index)
		{
			char character = 'A';
			int wsize = BitConverter.GetBytes(character).Length;
			
			int fin = index + size;
			if(fin > EndIndex)
				fin = EndIndex;
			
			string val = "";
			while(index < fin)
			{
				character = BitConverter.ToChar(buffer, index);
				val += character.ToString();
				index += wsize;
			}
			return val;
		}
		
		/// <summary>
		/// Hashes the name with the same Utils.Hash used for the stored keys; a miss returns a
		/// zeroed AttribInfo and false.
		/// </summary>
		private bool GetAttribFromName(string attribName, out AttribInfo attrib)
		{
			uint hashName = Utils.Hash(attribName);
			if(!attributes.ContainsKey(hashName))
			{
				attrib = new AttribInfo();
				return false;
			}
			attrib = attributes[hashName];
			return true;
		}
		
		/// <summary>
		/// The child deserializer scans only this value's bytes, so the object's own attributes are
		/// looked up within that range and cannot reach its siblings. The result is whatever
		/// obj.Deserialize reports.
		/// </summary>
		public bool Deserialize  (string attribName, ISerializable obj)
		{
			AttribInfo attrib;
			if(!GetAttribFromName(attribName, out attrib))
				return false;
			BinaryDeserializer des = new BinaryDeserializer(buffer, attrib.valueIndex, attrib.valueSize);
			return obj.Deserialize(des);
		}
		
		public bool Deserialize(string attribName, ref bool val)
		{
			AttribInfo attrib;
			if(!GetAttribFromName(attribName, out attrib))
				return false;
			return ReadBool(attrib.valueIndex, attrib.valueSize, ref val);
		}
		
		public bool Deserialize(string attribName, ref short val)
		{
			AttribInfo attrib;
			if(!GetAttribFromName(attribName, out attrib))
				return false;
			return ReadShort(attrib.valueIndex, attrib.valueSize, ref val);
		}
		
		public bool Deserialize(string attribName, ref ushort val)
		{
			AttribInfo attrib;
			if(!GetAttribFromName(attribName, out attrib))
				return false;
			return ReadUShort(attrib.valueIndex, attrib.valueSize, ref val);
		}
		
		public bool Deserialize(string attribName, ref int val)
		{
			AttribInfo attrib;
			if(!GetAttribFromName(attribName, out attrib))
				return false;
			return ReadInt(attrib.valueIndex, attrib.valueSize, ref val);
		}
		
		public bool Deserialize(string attribName, ref uint val)
		{
			AttribInfo attrib;
			if(!GetAttribFromName(attribName, out attrib))
				return false;
			return ReadUInt(attrib.valueIndex, attrib.valueSize, ref val);
		}
		
		public bool Deserialize(string attribName, ref long val)
		{
			AttribInfo attrib;
			if(!GetAttribFromName(attribName, out attrib))
				return false;
			return ReadLong(attrib.valueIndex, attrib.valueSize, ref val);
		}
		
		public bool Deserialize(string attribName, ref ulong val)
		{
			AttribInfo attrib;
			if(!GetAttribFromName(attribName, out attrib))
				return false;
			return ReadULong(attrib.valueIndex, attrib.valueSize, ref val);
		}
		
		public bool Deserialize(string attribName, ref float val)
		{
			AttribInfo attrib;
			if(!GetAttribFromName(attribName, out attrib))
				return false;
			return ReadFloat(attrib.valueIndex, attrib.valueSize, ref val);
		}
		
		public bool Deserialize(string attribName, ref char val)
		{
			AttribInfo attrib;
			if(!GetAttribFromName(attribName, out attrib))
				return false;
			return ReadChar(attrib.valueIndex, attrib.valueSize, ref val);
		}
		
		public bool Deserialize(string attribName, ref byte val)
		{
			AttribInfo attrib;
			if(!GetAttribFromName(attribName, out attrib))
				return false;
			return ReadByte(attrib.valueIndex, attrib.valueSize, ref val);
		}
		
		/// <summary>
		/// Returns true whenever the attribute exists, even when its value is empty.
		/// </summary>
		public bool Deserialize(string attribName, ref string val)
		{
			AttribInfo attrib;
			if(!GetAttribFromName(attribName, out attrib))
				return false;
			int index = attrib.valueIndex;
			val = ReadString(attrib.valueSize, ref index);
			return true;
		}
		
		/// <summary>
		/// Components sit 4 bytes apart, each checked against the bytes left from its own position.
		/// All four reads are attempted even after one fails, so earlier fields are still written.
		/// Example: an 8-byte value sets r and g, leaves b and a unchanged and returns false.
		/// </summary>
		public bool Deserialize(string attribName, ref Color val)
		{
			AttribInfo attrib;
			if(!GetAttribFromName(attribName, out attrib))
				return false;
			bool ok = true;
			ok = (ReadFloat(attrib.valueIndex, attrib.valueSize, ref val.r) && ok);
			ok = (ReadFloat(attrib.valueIndex + sizeof(float), attrib.valueSize - sizeof(float), ref val.g) && ok);
			ok = (ReadFloat(attrib.valueIndex + sizeof(float) * 2, attrib.valueSize - sizeof(float) * 2, ref val.b) && ok);
			ok = (ReadFloat(attrib.valueIndex + sizeof(float) * 3, attrib.valueSize - sizeof(float) * 3, ref val.a) && ok);
			return ok;
		}
		
		public bool Deserialize(string attribName, ref Vector2 val)
		{
			AttribInfo attrib;
			if(!GetAttribFromName(attribName, out attrib))
				return false;
			bool ok = true;
			ok = (ReadFloat(attrib.valueIndex, attrib.valueSize, ref val.x) && ok);
			ok = (ReadFloat(attrib.valueIndex + sizeof(float), attrib.valueSize - sizeof(float), ref val.y) && ok);
			return ok;
		}
		
		public bool Deserialize(string attribName, ref Vector3 val)
		{
			AttribInfo attrib;
			if(!GetAttribFromName(attribName, out attrib))
				return false;
			bool ok = true;
			ok = (ReadFloat(attrib.valueIndex, attrib.valueSize, ref val.x) && ok);
			ok = (ReadFloat(attrib.valueIndex + sizeof(float), attrib.valueSize - sizeof(float), ref val.y) && ok);
			ok = (ReadFloat(attrib.valueIndex + sizeof(float) * 2, attrib.valueSize - sizeof(float) * 2, ref val.z) && ok);
			return ok;
		}

		public bool Deserialize(string attribName, ref Vector4 val)
		{
			AttribInfo attrib;
			if(!GetAttribFromName(attribName, out attrib))
				return false;
			bool ok = true;
			ok = (ReadFloat(attrib.valueIndex, attrib.valueSize, ref val.x) && ok);
			ok = (ReadFloat(attrib.valueIndex + sizeof(float), attrib.valueSize - sizeof(float), ref val.y) && ok);
			ok = (ReadFloat(attrib.valueIndex + sizeof(float) * 2, attrib.valueSize - sizeof(float) * 2, ref val.z) && ok);
			ok = (ReadFloat(attrib.valueIndex + sizeof(float) * 3, attrib.valueSize - sizeof(float) * 3, ref val.w) && ok);
			return ok;
		}

		/// <summary>
		/// Reads x, y, z and w in that order, the same layout and partial-write behaviour as the
		/// Vector4 overload.
		/// </summary>
		public bool Deserialize(string attribName, ref Quaternion val)
		{
			AttribInfo attrib;
			if(!GetAttribFromName(attribName, out attrib))
				return false;
			bool ok = true;
			ok = (ReadFloat(attrib.valueIndex, attrib.valueSize, ref val.x) && ok);
			ok = (ReadFloat(attrib.valueIndex + sizeof(float), attrib.valueSize - sizeof(float), ref val.y) && ok);
			ok = (ReadFloat(attrib.valueIndex + sizeof(float) * 2, attrib.valueSize - sizeof(float) * 2, ref val.z) && ok);
			ok = (ReadFloat(attrib.valueIndex + sizeof(float) * 3, attrib.valueSize - sizeof(float) * 3, ref val.w) && ok);
			return ok;
		}
	}
}
