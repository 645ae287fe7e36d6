// Stand-in for Unity's native collections (no Unity here): an array the project only reads, and
// that nothing here fills, so it reads as an empty one.
namespace Unity.Collections
{
    public struct NativeArray<T> where T : struct
    {
        public T this[int index] { get { return System.Array.Empty<T>()[index]; } }
    }
}
