/*
 * Placement check result: cannot stand there, no water nearby, or success.
 */
namespace Welremex.Tools
{
	internal enum ECanPlaceWaterGathererJobResult
	{
		CantStandAt,
		NoWaterNearby,
		Success
	}
}
