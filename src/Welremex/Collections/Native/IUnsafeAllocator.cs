/*
 * Allocator contract: Malloc returns a typed pointer for length elements, and Free releases the
 * memory held by an UnsafeReference passed by ref.
 */
using Welremex;
using UnityEngine;
using Newtonsoft.Json;

namespace Welremex.Collections.Native
{
	public interface IUnsafeAllocator
	{
		unsafe T* Malloc<T>(int length)
			where T : unmanaged;

		void Free<T, TAlloc>(ref UnsafeReference<T, TAlloc> ptr)
			where T : unmanaged
			where TAlloc : struct, IUnsafeAllocator;
	}
}
