namespace Shared.Networking
{
	/// <summary>
	/// Messages the server sends to the client, written first in each packet as a byte. 29 is fixed: SteamManager
	/// injects it when a peer-to-peer session fails.
	/// </summary>
	public enum ClientMessageType : byte
	{
		/// <summary>
		/// Reply to Login: server version major, minor, build and whether a ticket is required.
		/// </summary>
		ConnectionHandshake = 1,
		ServerSettings = 2,
		ItemTypes = 3,
		NPCTypes = 4,
		AudioMapping = 5,
		TerrainMaterials = 6,
		MeshTypeSettings = 7,
		BlocksToLimitMapping = 8,
		LocaleFromServer = 9,
		FileTable = 10,
		FileTablePart = 11,
		ReceiveChunkCompressed = 12,
		ReceiveChunkAir = 13,
		ReceiveChunkUniform = 14,
		ChunkMeta = 15,
		Heartbeat = 16,
		/// <summary>
		/// Position (3 floats), whether a rotation follows (bool), the euler rotation (3 floats).
		/// </summary>
		PlayerPosition = 17,
		Inventory = 18,
		MakeBlockResult = 19,
		NPCStream = 20,
		NPCNames = 21,
		NPCStateIndicator = 22,
		NetworkBodyNames = 23,
		NetworkBodyUpdate = 24,
		ControlledMeshTable = 25,
		ControlledMeshUpdate = 26,
		PlaySound = 27,
		TriggerParticles = 28,
		/// <summary>
		/// The peer-to-peer session to the server failed; never sent by a server.
		/// </summary>
		P2PSessionFailed = 29,
		AreaUpdate = 30,
		ServerTool = 31,
		ChatMessage = 32,
		Stats = 33,
		ColonyData = 34,
		FullNotification = 35,
		NotificationAction = 36,
		ThreatLevel = 37,
		NetworkMenu = 38,
		TooltipAugment = 39,
		ItemSelectorPopup = 40,
		ToolShopData = 41,
		CraftingLimitGroupID = 42,
		PlaceHologram = 43,
		ClearHologram = 44,
		/// <summary>
		/// Reply to the auth ticket: server Steam id (u64), IPv4 address (u32, a.b.c.d as a &lt;&lt; 24 | ...), game port (u16).
		/// </summary>
		ConnectionAccepted = 45,
		/// <summary>
		/// The researchables, as one compressed block.
		/// </summary>
		ScienceData = 46,
		/// <summary>
		/// Health and maximum health, two floats.
		/// </summary>
		PlayerHealth = 47,
		/// <summary>
		/// The recipes and the lists they are crafted from, as one compressed block (Crafting.ReadRecipes).
		/// </summary>
		Recipes = 48,
		/// <summary>
		/// One block the server changed: its position (variable Vector3Int), then its new type (variable ushort).
		/// </summary>
		BlockChange = 49,
		/// <summary>
		/// Closes the server's open popup; no payload.
		/// </summary>
		CloseNetworkMenu = 50,
		/// <summary>
		/// The server applied an ItemManagement action: its action id (variable uint).
		/// </summary>
		ItemManagementAcknowledged = 51,
	}
}
