/*
 * Pairs a rotated bounds value with an integer collider ID.
 */
namespace Client.ControlledMeshes
{
	public struct ObjectCollider
	{
		public Welremex.RotatedBounds Bounds;
		public int ColliderID;
	}
}
