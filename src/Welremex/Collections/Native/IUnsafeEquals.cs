/*
 * Equality test that takes both values by ref, so large structs are not copied.
 */
namespace Welremex.Collections.Native
{
	public interface IUnsafeEquals<T>
	{
		bool Equals(ref T a, ref T b);
	}
}
