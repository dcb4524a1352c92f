/*
 * Byte kinds of area overlap: none, job, construction or any.
 */
namespace Shared
{
	public enum EAreaOverlapType : byte
	{
		None,
		Job,
		Construction,
		Any
	}
}
