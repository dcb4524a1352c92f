/*
 * Adds a by-ref hash code to by-ref equality for keyed lookups.
 */
namespace Welremex.Collections.Native
{
	public interface IUnsafeHashing<T> : IUnsafeEquals<T>
	{
		int GetHashCode(ref T key);
	}
}
