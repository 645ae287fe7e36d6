/*
 * A growable array that keeps its elements in slots 0 to Count-1 and exposes the backing array
 * through InternalArray. Add, Insert and Resize grow the storage through ResizeArray, which copies
 * the elements into a larger array. Clear and a shrinking Resize only change the count and leave
 * the old elements in the array.
 */
using System;
using UnityEngine;

namespace Shared
{
	/// <summary>
	/// Growable arrays. Its equivalent to .Net List class, implemented here for didactic purposes and getting the internal array
	/// </summary>
	public class ListArray<T>
	{
		public const int DefaultCapacity = 8;
		
		/// <summary>
		/// Capacity is the backing array's length, not the number of items.
		/// </summary>
		public int Capacity { get { return array.Length; } }
		public int Count { get { return size; } }

		public T this[int i] 
		{
			get
			{
				if(i >= 0 && i < size)
				{
					return array[i];
				}
				else
				{
					throw new IndexOutOfRangeException("Trying to access elem " + i.ToString() + " in a list of " + size.ToString() + " elements");
				}
			}
			set
			{
				if (i >= 0 && i < size)
				{
					array[i] = value;
				}
				else
				{
					throw new IndexOutOfRangeException("Trying to access elem " + i.ToString() + " in a list of " + size.ToString() + " elements");
				}
			}
		}

		/// <summary>
		/// Returns the live backing array, which may be longer than Count. Growth replaces it, so a
		/// held reference goes stale after Add, Insert or Resize grows the list.
		/// </summary>
		public T[] InternalArray { get { return array; } }

		public ListArray() : this(DefaultCapacity) {}

		public ListArray(int capacity)
		{
			this.size = 0;
			array = new T[capacity];
		}

		public void Clear()
		{
			size = 0;
		}
		
		public void Add(T elem)
		{
			// Doubles when full, e.g. capacity 8 becomes 16; capacity 0 becomes 1.
			if (size == Capacity)
			{
				ResizeArray(Mathf.Max(1, 2 * Capacity));
			}
			
			array[size] = elem;
			++size;
		}
		
		public void Insert(int index, T item)
		{
		   // Grows first so that array[size] exists, then shifts elements from index upward,
		   // walking from the end so none is overwritten. For example, inserting x at 1 into
		   // [a,b,c] moves c, then b, giving [a,x,b,c].
		   if (size == Capacity)
		   {
			   ResizeArray(Mathf.Max(1, 2 * Capacity));
		   }
			
		   for (int i = size; i > index; i--)
		   {
			   array[i] = array[i - 1];
		   }
		   ++size;

		   array[index] = item;
		}

		public void RemoveAt(int index)
		{
		   if (index < 0 || index >= size)
		   {
			   throw new IndexOutOfRangeException("Trying to access elem " + index.ToString() + " in a list of " + size.ToString() + " elements");
		   }

		   // Shifts later elements left by one; the old last slot keeps its previous value.
		   for (int i = index; i < size - 1; i++)
		   {
			   array[i] = array[i + 1];
		   }
		   --size;
		}

		public T[] ToArray()
		{
			T[] newArray = new T[size];
			for (int i = 0; i < size; ++i)
			{
				newArray[i] = array[i];
			}
			return newArray;
		}

		public void SetCapacityToSize()
		{
			// Shrinks the backing array to exactly Count; for example, 5 items in capacity 16 give
			// length 5. With 0 items the array becomes empty, and the next Add grows it to 1.
			if(Capacity != size)
			{
				Array.Resize(ref array, size);
			}
		}

		public void Resize(int newSize)
		{
			if(newSize > Capacity)
			{				
				// Grows to at least double: from capacity 8, newSize 10 gives 16 and newSize 40
				// gives 40.
				int newCapacity = Mathf.Max(newSize, 2 * Capacity);
				ResizeArray(newCapacity);
			}
			// Slots exposed by a larger size hold default(T) or whatever value was left there
			// earlier.
			size = newSize;
		}
		
		private void ResizeArray(int newCapacity)
		{
			if(newCapacity < size)
			{
				throw new IndexOutOfRangeException("Trying to resize an ListArray to a size that's not enough. Something weird is happening here!");
			}
			
			T[] newArray = new T[newCapacity];
			for (int i = 0; i < size; i++)
			{
				newArray[i] = array[i];
			}
			array = newArray;
		}

		private int size;	// number of items in the list

		internal T[] array; // array
	}
}
