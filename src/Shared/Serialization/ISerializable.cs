/*
 * Lets an object write itself under a name and read itself back, reporting success.
 */
namespace Shared.Serialization
{
    public interface ISerializable
    {
        void Serialize(IBasicSerializer serializer, string attribName);
        bool Deserialize(IBasicDeserializer deserializer);
    }
}
