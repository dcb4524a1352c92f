namespace Shared
{
	/// <summary>
	/// One unlock of a researchable as the client gets it: its kind and a number whose meaning the kind gives
	/// (a percentage for ThreatIncrease).
	/// </summary>
	public class ScienceUnlockClient
	{
		public enum EType : byte
		{
			Recipe,
			NPCType,
			ThreatIncrease,
		}

		public EType UnlockType { get; set; }
		public uint Payload { get; set; }
	}
}
