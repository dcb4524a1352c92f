namespace Client
{
	/// <summary>
	/// Tag of one condition record in a researchable's entry of the science packet, read as a byte;
	/// Done ends the list.
	/// </summary>
	public enum EConditionMessageType : byte
	{
		Done,
		Skip,
		ItemRequirement,
		ColonistThreshold,
		ColonyPointRequirement
	}
}
