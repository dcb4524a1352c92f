/*
 * Comparer over two refs returning a signed int, used by binary searches.
 */
namespace Welremex.Collections.Native
{
	public interface IUnsafeComparer<T>
	{
		int Compare(ref T a, ref T b);
	}
}
