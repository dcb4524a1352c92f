/*
 * Byte area mesh kinds, each given in a plain form and an active form.
 */
namespace Shared
{
	public enum EAreaMeshType : byte
	{
		ThreeD,
		ThreeDActive,
		AutoSelect,
		AutoSelectActive,
		TwoD,
		TwoDActive
	}
}
