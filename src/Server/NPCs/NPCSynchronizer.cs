namespace Server.NPCs
{
	/// <summary>
	/// Shared with the server's NPC synchronisation: the kinds of NPC type the NPC type table sends.
	/// </summary>
	public static class NPCSynchronizer
	{
		public enum ENPCType : byte
		{
			Normal,
			Monster
		}
	}
}
