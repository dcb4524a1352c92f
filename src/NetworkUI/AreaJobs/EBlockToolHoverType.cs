/*
 * Hover check kinds for block tools, each naming when the hover shows green.
 */
namespace NetworkUI.AreaJobs
{
	public enum EBlockToolHoverType
	{
		GreenIfNPCCanStand,
		GreenIfMineable,
		GreenIfConstructionNear,
		GreenIfWaterNear
	}
}
