/*
 * Area selection kinds stored as a ushort, with Invalid as the zero default.
 */
namespace Areas
{
	public enum SelectionType : ushort
	{
		Invalid,
		AreaDeletion,
		MakeArea,
		MakeAreaWithSubArgument
	}
}
