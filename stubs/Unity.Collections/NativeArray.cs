// Stand-in for Unity's NativeArray<T> and NativeArrayUnsafeUtility: a fixed-length array in unmanaged memory from UnsafeUtility.
using System;
using System.Runtime.CompilerServices;
using Unity.Collections.LowLevel.Unsafe;

namespace Unity.Collections
{
    /// <summary>Copies share the memory; dispose only one of them.</summary>
    public unsafe struct NativeArray<T> : IDisposable where T : struct
    {
        void* buffer;
        int length;
        Allocator allocator;

        /// <summary>
        /// Unity rejects Allocator.Invalid and Allocator.None here with an ArgumentException; this
        /// stub passes any allocator on to Malloc.
        /// </summary>
        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
        {
            if (length < 0)
                throw new ArgumentOutOfRangeException(nameof(length));
            long size = (long)UnsafeUtility.SizeOf<T>() * length;
            buffer = UnsafeUtility.Malloc(size, UnsafeUtility.AlignOf<T>(), allocator);
            this.length = length;
            this.allocator = allocator;
            if (options == NativeArrayOptions.ClearMemory)
                UnsafeUtility.MemClear(buffer, size);
        }

        /// <summary>
        /// A null array throws NullReferenceException here, where Unity throws
        /// ArgumentNullException.
        /// </summary>
        public NativeArray(T[] array, Allocator allocator) : this(array.Length, allocator, NativeArrayOptions.UninitializedMemory)
        {
            for (int i = 0; i < array.Length; i++)
                this[i] = array[i];
        }

        internal NativeArray(void* buffer, int length, Allocator allocator)
        {
            this.buffer = buffer;
            this.length = length;
            this.allocator = allocator;
        }

        public bool IsCreated => buffer != null;

        public int Length => length;

        public T this[int index]
        {
            get => Unsafe.Add(ref Unsafe.AsRef<T>(buffer), Check(index));
            set => Unsafe.Add(ref Unsafe.AsRef<T>(buffer), Check(index)) = value;
        }

        int Check(int index)
        {
            if ((uint)index >= (uint)length)
                throw new IndexOutOfRangeException($"Index {index} is out of range of '{length}' Length.");
            return index;
        }

        public void Dispose()
        {
            UnsafeUtility.Free(buffer, allocator);
            buffer = null;
            length = 0;
        }
    }
}

namespace Unity.Collections.LowLevel.Unsafe
{
    public static unsafe class NativeArrayUnsafeUtility
    {
        /// <summary>A view of memory owned elsewhere; with Allocator.None, Dispose leaves it alone.</summary>
        public static NativeArray<T> ConvertExistingDataToNativeArray<T>(void* dataPointer, int length, Allocator allocator) where T : struct
            => new NativeArray<T>(dataPointer, length, allocator);
    }
}
