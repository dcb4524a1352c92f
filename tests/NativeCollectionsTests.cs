/*
 * Checks the native max-heap, sorted set and sorted list with an ascending int comparer and the
 * persistent allocator. Each starts with a small capacity, so adding forces growth. The last test
 * also counts live allocations before and after Dispose.
 */
using System.Linq;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Welremex.Collections.Native;
using Xunit;

public class NativeCollectionsTests
{
	struct IntComparer : IUnsafeComparer<int>
	{
		public int Compare(ref int a, ref int b) => a.CompareTo(b);
	}

	[Fact]
	public void MaxHeapGrowsAndExtractsInDescendingOrder()
	{
		var heap = new UnsafeNativeMaxHeap<int, int, IntComparer, UnsafePersistentAllocator>(4);
		// 37 and 100 share no factor, so i * 37 % 100 gives every key from 0 to 99 once, in the
		// order 0, 37, 74, 11, 48 and so on.
		int[] keys = Enumerable.Range(0, 100).Select(i => i * 37 % 100).ToArray();
		foreach (int key in keys)
		{
			// The value is the negated key, so each extracted pair shows that the value stayed
			// with its key.
			heap.Add(key, -key);
		}
		Assert.Equal(100, heap.Count);
		for (int expected = 99; expected >= 0; expected--)
		{
			Assert.True(heap.TryExtractMax(out var pair));
			Assert.Equal(expected, pair.key);
			Assert.Equal(-expected, pair.value);
		}
		Assert.True(heap.IsEmpty);
		Assert.False(heap.TryExtractMax(out _));
		heap.Dispose();
	}

	[Fact]
	public void SortedSetKeepsOrderAndRejectsDuplicates()
	{
		var set = new UnsafeNativeSortedSet<int, IntComparer, UnsafePersistentAllocator>(2);
		// The repeated 5 and 1 are rejected, leaving four values.
		foreach (int value in new[] { 5, 1, 9, 5, 3, 1 })
		{
			set.TryAdd(value);
		}
		Assert.Equal(new[] { 1, 3, 5, 9 }, Enumerable.Range(0, set.Count).Select(i => set.GetAtIndex(i)).ToArray());
		Assert.False(set.TryAdd(3));
		Assert.True(set.Contains(9));
		// Index 0 holds the smallest value, 1.
		set.RemoveAt(0);
		Assert.False(set.Contains(1));
		// PopLast removes the largest value, leaving 3 and 5.
		Assert.Equal(9, set.PopLast());
		Assert.Equal(2, set.Count);
		set.Dispose();
	}

	[Fact]
	public void SortedListKeepsValuesWithTheirKeysAndDisposeFreesAll()
	{
		UnsafeUtility.SetLeakDetectionMode(NativeLeakDetectionMode.Enabled);
		int before = UnsafeUtility.CheckForLeaks();
		var list = new UnsafeNativeSortedList<int, int, IntComparer, UnsafePersistentAllocator>(1);
		foreach (int key in new[] { 30, 10, 20, 40 })
		{
			list.Add(key, key * 2);
		}
		// GetValue takes its key by ref, so the key needs a variable.
		int key20 = 20;
		Assert.Equal(40, list.GetValue(ref key20));
		list.RemoveAt(0);
		Assert.Equal(new[] { 20, 30, 40 }, Enumerable.Range(0, list.Count).Select(i => list.GetKeyAtIndex(i)).ToArray());
		Assert.Equal(new[] { 40, 60, 80 }, Enumerable.Range(0, list.Count).Select(i => list.GetValueAtIndex(i)).ToArray());
		// The live list holds allocations that the leak counter sees.
		Assert.True(UnsafeUtility.CheckForLeaks() > before);
		list.Dispose();
		Assert.Equal(before, UnsafeUtility.CheckForLeaks());
	}
}
