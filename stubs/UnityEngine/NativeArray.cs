// Stand-in for Unity's native collections (no Unity here): an array the project only reads.
namespace Unity.Collections
{
    public struct NativeArray<T> where T : struct
    {
        private T[] items;

        public NativeArray(T[] array) { items = array; }

        public T this[int index] { get { return items[index]; } set { items[index] = value; } }

        public int Length { get { return items == null ? 0 : items.Length; } }
    }
}
