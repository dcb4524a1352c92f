/*
 * Light seed at an integer offset, with a start value and two spread switches.
 */
namespace Lighting
{
	public struct InjectionPoint
	{
		public int OffsetX;

		public int OffsetY;

		public int OffsetZ;

		public float StartValue;

		public bool InjectEvenIfOpaque;

		public bool PreventSpread;
	}
}
