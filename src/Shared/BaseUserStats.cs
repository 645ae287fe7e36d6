using Shared.Serialization;

namespace Shared
{
	/// <summary>
	/// Base of the game's user statistics, saved with the profile as the object "userStats" and
	/// handed to the achievements. The game's subclass adds its stats.
	/// </summary>
	public class BaseUserStats : Shared.Serialization.ISerializable
	{
		public virtual void Serialize(IBasicSerializer serializer, string attribName)
		{
			serializer.StartObject(attribName);
			serializer.EndObject(attribName);
		}

		public virtual bool Deserialize(IBasicDeserializer deserializer)
		{
			return true;
		}
	}
}
