/*
 * Each nonzero value adds a vertical bit (256, 512 or 1024) to a horizontal bit (1, 2 or 4).
 */
namespace NetworkUI
{
	public enum ELabelAlignment
	{
		Default,
		LowerCenter = 1026,
		LowerLeft = 1025,
		LowerRight = 1028,
		MiddleCenter = 514,
		MiddleLeft = 513,
		MiddleRight = 516,
		UpperCenter = 258,
		UpperLeft = 257,
		UpperRight = 260
	}
}
