/*
 * Holds a raw pointer to one or more unmanaged T from the TAlloc allocator, and passes itself to
 * that allocator's Free on Dispose.
 */
using Unity.Collections.LowLevel.Unsafe;
using Unity.Collections;
using System;
using System.Runtime.CompilerServices;

namespace Welremex.Collections.Native
{
    public struct UnsafeReference<T, TAlloc> : IDisposable 
        where T: unmanaged
        where TAlloc : struct, IUnsafeAllocator
    {
        [NativeDisableUnsafePtrRestriction]
        unsafe T *pointer;

        /// <summary>
        /// Allocates length elements. With ClearMemory it zeroes length times SizeOf&lt;T&gt;
        /// bytes, so 4 ints clear 16 bytes.
        /// </summary>
        public unsafe UnsafeReference(int length, NativeArrayOptions clearOptions)
        {
            pointer = new TAlloc().Malloc<T>(length);

            if (clearOptions == NativeArrayOptions.ClearMemory)
            {
                UnsafeUtility.MemClear( pointer, length * UnsafeUtility.SizeOf<T>() );
            }
        }

        public UnsafeReference(NativeArrayOptions clearOptions) : this(1, clearOptions)
        {
        }

        /// <summary>
        /// Wraps a pointer it is given, without allocating.
        /// </summary>
        public unsafe UnsafeReference(T* existingPointer)
        {
            pointer = existingPointer;
        }

        public unsafe UnsafeReference(T existingItem)
        {
            pointer = new TAlloc().Malloc<T>(1);
            *pointer = existingItem;
        }
        
        /// <summary>
        /// True when the pointer is non-null; a default instance reads as not allocated.
        /// </summary>
        public unsafe bool IsAllocated
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => (IntPtr)pointer != default;
        }
        
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe T* GetPointer() => pointer;

        /// <summary>
        /// Dereferences the pointer, so the reference must already be allocated.
        /// </summary>
        public unsafe T GetValue() => *pointer;

        public void Dispose()
        {
            new TAlloc().Free(ref this);
        }
    }
}
