/*
 * Placement check result: cannot stand there, no job nearby, or success.
 */
namespace Welremex.Tools
{
	internal enum ECanPlaceConstructionJobResult
	{
		CantStandAt,
		NoJobNearby,
		Success
	}
}
