/*
 * Construction tool kinds: digger, special digger, builder and replacing builder.
 */
namespace NetworkUI.AreaJobs
{
	public enum EConstructionKind
	{
		Digger,
		DiggerSpecial,
		Builder,
		BuilderReplace
	}
}
