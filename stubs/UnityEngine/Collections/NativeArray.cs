// Stand-in for Unity's NativeArray<T> (Unity.Collections): a fixed-length array; copies of the
// struct share its storage, and one disposed can no longer be used.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Unity.Collections
{
    public struct NativeArray<T> : IDisposable, IEnumerable<T> where T : struct
    {
        T[] data;

        public NativeArray(int length, Allocator allocator)
        {
            if (length < 0) throw new ArgumentOutOfRangeException(nameof(length), "Length must be >= 0");
            data = new T[length];
        }

        public NativeArray(T[] array, Allocator allocator) => data = (T[])(array ?? throw new ArgumentNullException(nameof(array))).Clone();

        T[] Data => data ?? throw new ObjectDisposedException("The NativeArray has been deallocated; it is not allowed to access it.");

        public bool IsCreated => data != null;
        public int Length => Data.Length;

        public T this[int index]
        {
            get => Data[index];
            set => Data[index] = value;
        }

        /// <summary>
        /// Only this copy drops its storage and other copies keep working, whereas Unity, with its
        /// safety checks on, makes every copy throw once any one is disposed.
        /// </summary>
        public void Dispose() { _ = Data; data = null; }

        public void CopyFrom(T[] array)
        {
            if (array.Length != Length) throw new ArgumentException("source and destination length must be the same");
            Array.Copy(array, Data, array.Length);
        }

        public void CopyTo(T[] array)
        {
            if (array.Length != Length) throw new ArgumentException("source and destination length must be the same");
            Array.Copy(Data, array, array.Length);
        }

        public T[] ToArray() => (T[])Data.Clone();

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Data).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
