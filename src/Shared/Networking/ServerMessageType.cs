namespace Shared.Networking
{
	/// <summary>
	/// Messages the client sends to the server, written first in each packet as a byte. The numbers are the
	/// protocol.
	/// </summary>
	public enum ServerMessageType : byte
	{
		/// <summary>
		/// The client's account name, after login.
		/// </summary>
		AuthenticateSteamUser = 1,
		PlayerUpdate = 2,
		RequestChunks = 3,
		ChangeBlock = 4,
		BlockAction = 5,
		SelectedItemChange = 6,
		ChatMessage = 7,
		/// <summary>
		/// The client leaves (NetworkSteam's close).
		/// </summary>
		Disconnect = 8,
		PlayerTakeDamage = 9,
		PlayerDied = 10,
		RespawnPlayer = 11,
		FileTableRequestIDs = 12,
		ReceiveLocaleFromClient = 13,
		RequestNPCName = 14,
		ProjectileHit = 15,
		AreaRequest = 16,
		ItemManagement = 17,
		ScienceRequest = 18,
		RequestStats = 19,
		/// <summary>
		/// Login: version major, minor, build, Steam id, password.
		/// </summary>
		Login = 20,
		/// <summary>
		/// Auth ticket: its length (-1 for none) and bytes.
		/// </summary>
		AuthTicket = 21,
		PlayerControlInput = 22,
		OpenPopup = 23,
		ToolShopOpen = 24,
		QuickstartPause = 25,
		ColonyUIGet = 26,
		RequestRender = 27,
		GUIConstructTooltipUI = 28,
		NetworkMenuResponse = 29,
		NetworkMenu_RequestState = 30,
		NetworkPopupEvents = 31,
		UpdateMenuStorage = 32,
		ReloadAreaEditPopup = 33,
		TriggerAreaEffectItemSelection = 34,
		ColonyBlockEntitySettingRequest = 35,
		MerchantUIDo = 36,
	}
}
