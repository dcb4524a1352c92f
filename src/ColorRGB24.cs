/*
 * Three byte channels stored sequentially in r, g, b order.
 */
using System.Runtime.InteropServices;

public static partial class RalreDex
{
	[StructLayout(LayoutKind.Sequential)]
	public struct ColorRGB24
	{
		public byte r;
		public byte g;
		public byte b;
	}
}
