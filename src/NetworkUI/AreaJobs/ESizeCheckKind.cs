/*
 * Area size check kinds: standard, block farm and forest.
 */
namespace NetworkUI.AreaJobs
{
	public enum ESizeCheckKind
	{
		Standard,
		BlockFarm,
		Forest
	}
}
