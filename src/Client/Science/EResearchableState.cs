/*
 * Byte research state, with Invalid at zero before unavailable, available, complete and hidden.
 */
namespace Client.Science
{
	public enum EResearchableState : byte
	{
		Invalid,
		Unavailable,
		Available,
		Complete,
		Hidden
	}
}
