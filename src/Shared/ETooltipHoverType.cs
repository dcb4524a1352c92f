namespace Shared
{
	/// <summary>
	/// What a tooltip request is about; a variable-length int on the wire.
	/// </summary>
	public enum ETooltipHoverType
	{
		Item,
		PlayerRecipe,
		NPCRecipe,
		Science,
		ScienceUnlock,
		ScienceCondition,
		ScienceConditionItem,
		NetworkUiButton,
	}
}
