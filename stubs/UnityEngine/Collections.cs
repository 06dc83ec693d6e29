// Stand-in for Unity.Collections: the Allocator labels and NativeArray<T>, here a managed array
// with a Dispose that frees it (and tells its owner, such as an input event, that it is gone).
using System;
using System.Collections;
using System.Collections.Generic;

namespace Unity.Collections
{
    public enum Allocator { Invalid = 0, None = 1, Temp = 2, TempJob = 3, Persistent = 4 }

    public struct NativeArray<T> : IDisposable, IEnumerable<T> where T : struct
    {
        T[] buffer;
        readonly Action onDispose;

        public NativeArray(int length, Allocator allocator) : this(new T[length], allocator, null) { }

        public NativeArray(T[] array, Allocator allocator) : this((T[])array.Clone(), allocator, null) { }

        internal NativeArray(T[] array, Allocator allocator, Action onDispose)
        {
            if (allocator == Allocator.Invalid || allocator == Allocator.None)
                throw new ArgumentException("Allocator must be Temp, TempJob or Persistent.", nameof(allocator));
            buffer = array;
            this.onDispose = onDispose;
        }

        public bool IsCreated => buffer != null;
        public int Length => Live.Length;

        public T this[int index]
        {
            get => Live[index];
            set => Live[index] = value;
        }

        T[] Live => buffer ?? throw new ObjectDisposedException("The NativeArray has been deallocated.");

        public T[] ToArray() => (T[])Live.Clone();

        public void Dispose()
        {
            if (buffer == null) throw new InvalidOperationException("The NativeArray has already been deallocated.");
            // Only this copy of the struct loses its buffer, so other copies of it can still read
            // and write the array. In Unity, every copy shares one allocation, and Dispose frees
            // that allocation for all of them.
            buffer = null;
            onDispose?.Invoke();
        }

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Live).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
