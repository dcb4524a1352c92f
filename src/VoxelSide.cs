/*
 * Bit flags for cube faces; Horizontal combines the four x and z faces.
 */
using System;

[Flags]
public enum VoxelSide : byte
{
	None = 0,
	xPlus = 1,
	xMin = 2,
	yPlus = 4,
	yMin = 8,
	zPlus = 0x10,
	zMin = 0x20,
	All = 0x3F,
	Horizontal = 3 | 0x10 | 0x20
}
