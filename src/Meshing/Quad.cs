/*
 * Mesh quad made of a ushort type and four integer corner values.
 */
using UnityEngine;

namespace Meshing
{
	public struct Quad
	{
		public ushort Type;

		public int CornerA;

		public int CornerB;

		public int CornerC;

		public int CornerD;
	}
}
