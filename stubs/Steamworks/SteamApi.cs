// Stand-in for Steamworks.NET's API classes on a machine without a running Steam client: Init fails and every call answers "not available" without throwing; SteamUGC.CompleteQuery answers a workshop query as Steam would.
using System;
using System.Collections.Generic;

namespace Steamworks
{
	public static class SteamAPI
	{
		/// <summary>No Steam client runs here, so the API never starts.</summary>
		public static bool Init() => false;
		public static void RunCallbacks() { }
		public static void Shutdown() { }
	}

	/// <summary>
	/// Steamworks.NET throws InvalidOperationException from the calls in these classes while the
	/// API is not initialized; these stubs return the empty or failure values below instead.
	/// </summary>
	public static class SteamUser
	{
		public static bool BLoggedOn() => false;
		public static CSteamID GetSteamID() => CSteamID.Nil;

		public static HAuthTicket GetAuthSessionTicket(byte[] pTicket, int cbMaxTicket, out uint pcbTicket, ref SteamNetworkingIdentity pSteamNetworkingIdentity)
		{
			pcbTicket = 0;
			return HAuthTicket.Invalid;
		}

		public static void CancelAuthTicket(HAuthTicket hAuthTicket) { }
	}

	public static class SteamFriends
	{
		public static string GetPersonaName() => "";
		public static int GetFriendCount(EFriendFlags iFriendFlags) => 0;
		public static CSteamID GetFriendByIndex(int iFriend, EFriendFlags iFriendFlags) => CSteamID.Nil;
		public static string GetFriendPersonaName(CSteamID steamIDFriend) => "";
		/// <summary>Null: no nickname is set.</summary>
		public static string GetPlayerNickname(CSteamID steamIDPlayer) => null;
		public static string GetFriendRichPresence(CSteamID steamIDFriend, string pchKey) => "";
		public static bool SetRichPresence(string pchKey, string pchValue) => false;
		public static void ClearRichPresence() { }
	}

	public static class SteamUtils
	{
		public static bool IsOverlayEnabled() => false;

		public static bool ShowGamepadTextInput(EGamepadTextInputMode eInputMode, EGamepadTextInputLineMode eLineInputMode, string pchDescription, uint unCharMax, string pchExistingText) => false;

		public static bool GetEnteredGamepadTextInput(out string pchText, uint cchText)
		{
			// On failure Steamworks.NET sets the text to null; this stub sets it to an empty
			// string.
			pchText = "";
			return false;
		}
	}

	public static class SteamRemoteStorage
	{
		public static bool IsCloudEnabledForAccount() => false;
		public static bool IsCloudEnabledForApp() => false;

		public static bool GetQuota(out ulong pnTotalBytes, out ulong puAvailableBytes)
		{
			pnTotalBytes = 0;
			puAvailableBytes = 0;
			return false;
		}
	}

	public static class SteamUserStats
	{
		public static bool RequestCurrentStats() => false;

		public static bool GetStat(string pchName, out int pData)
		{
			pData = 0;
			return false;
		}

		public static bool SetStat(string pchName, int nData) => false;
		public static bool StoreStats() => false;
		public static bool ResetAllStats(bool bAchievementsToo) => false;
	}

	public static class SteamUGC
	{
		public static uint GetNumSubscribedItems() => 0;
		public static uint GetSubscribedItems(PublishedFileId_t[] pvecPublishedFileID, uint cMaxEntries) => 0;
		/// <summary>A combination of EItemState flags; none apply to an unknown item.</summary>
		public static uint GetItemState(PublishedFileId_t nPublishedFileID) => 0;
		public static bool DownloadItem(PublishedFileId_t nPublishedFileID, bool bHighPriority) => false;

		public static bool GetItemInstallInfo(PublishedFileId_t nPublishedFileID, out ulong punSizeOnDisk, out string pchFolder, uint cchFolderSize, out uint punTimeStamp)
		{
			punSizeOnDisk = 0;
			pchFolder = null;
			punTimeStamp = 0;
			return false;
		}

		/// <summary>Results of the queries Steam answered, by query handle, kept until released.</summary>
		private static readonly Dictionary<ulong, SteamUGCDetails_t[]> queryResults = new Dictionary<ulong, SteamUGCDetails_t[]>();
		private static ulong nextQueryHandle = 1;

		public static UGCQueryHandle_t CreateQueryUserUGCRequest(AccountID_t unAccountID, EUserUGCList eListType, EUGCMatchingUGCType eMatchingUGCType, EUserUGCListSortOrder eSortOrder, AppId_t nCreatorAppID, AppId_t nConsumerAppID, uint unPage) => UGCQueryHandle_t.Invalid;
		public static SteamAPICall_t SendQueryUGCRequest(UGCQueryHandle_t handle) => SteamAPICall_t.Invalid;

		/// <summary>No Steam answers a query here; this does, as Steam would: it keeps the items under a new query handle until ReleaseQueryUGCRequest and gives the result that Steam hands to the call result.</summary>
		public static SteamUGCQueryCompleted_t CompleteQuery(SteamUGCDetails_t[] items)
		{
			var handle = new UGCQueryHandle_t(nextQueryHandle++);
			queryResults[handle.m_UGCQueryHandle] = items;
			return new SteamUGCQueryCompleted_t { m_handle = handle, m_eResult = EResult.k_EResultOK, m_unNumResultsReturned = (uint)items.Length };
		}

		public static bool GetQueryUGCResult(UGCQueryHandle_t handle, uint index, out SteamUGCDetails_t pDetails)
		{
			pDetails = default;
			if (!queryResults.TryGetValue(handle.m_UGCQueryHandle, out SteamUGCDetails_t[] items) || index >= items.Length)
				return false;
			pDetails = items[index];
			return true;
		}

		public static bool ReleaseQueryUGCRequest(UGCQueryHandle_t handle) => queryResults.Remove(handle.m_UGCQueryHandle);
		public static SteamAPICall_t CreateItem(AppId_t nConsumerAppId, EWorkshopFileType eFileType) => SteamAPICall_t.Invalid;
		public static UGCUpdateHandle_t StartItemUpdate(AppId_t nConsumerAppId, PublishedFileId_t nPublishedFileID) => UGCUpdateHandle_t.Invalid;
		public static bool SetItemContent(UGCUpdateHandle_t handle, string pszContentFolder) => false;
		public static bool SetItemPreview(UGCUpdateHandle_t handle, string pszPreviewFile) => false;
		public static bool SetItemTags(UGCUpdateHandle_t updateHandle, IList<string> pTags) => false;
		public static SteamAPICall_t SubmitItemUpdate(UGCUpdateHandle_t handle, string pchChangeNote) => SteamAPICall_t.Invalid;

		public static EItemUpdateStatus GetItemUpdateProgress(UGCUpdateHandle_t handle, out ulong punBytesProcessed, out ulong punBytesTotal)
		{
			punBytesProcessed = 0;
			punBytesTotal = 0;
			return EItemUpdateStatus.k_EItemUpdateStatusInvalid;
		}
	}

	public static class SteamMatchmakingServers
	{
		/// <summary>
		/// The response object is ignored, so its delegates are never called, as is also true of
		/// PingServer, PlayerDetails and ServerRules below; in Steamworks.NET, Steam reports
		/// servers and completion through it.
		/// </summary>
		public static HServerListRequest RequestInternetServerList(AppId_t iApp, MatchMakingKeyValuePair_t[] ppchFilters, uint nFilters, ISteamMatchmakingServerListResponse pRequestServersResponse) => HServerListRequest.Invalid;
		public static HServerListRequest RequestFriendsServerList(AppId_t iApp, MatchMakingKeyValuePair_t[] ppchFilters, uint nFilters, ISteamMatchmakingServerListResponse pRequestServersResponse) => HServerListRequest.Invalid;
		public static HServerListRequest RequestHistoryServerList(AppId_t iApp, MatchMakingKeyValuePair_t[] ppchFilters, uint nFilters, ISteamMatchmakingServerListResponse pRequestServersResponse) => HServerListRequest.Invalid;
		public static void RefreshQuery(HServerListRequest hRequest) { }
		public static void ReleaseRequest(HServerListRequest hServerListRequest) { }
		/// <summary>No list holds servers, so every index gives an entry that never answered.</summary>
		public static gameserveritem_t GetServerDetails(HServerListRequest hRequest, int iServer) => new gameserveritem_t();
		public static HServerQuery PingServer(uint unIP, ushort usPort, ISteamMatchmakingPingResponse pRequestServersResponse) => HServerQuery.Invalid;
		public static HServerQuery PlayerDetails(uint unIP, ushort usPort, ISteamMatchmakingPlayersResponse pRequestServersResponse) => HServerQuery.Invalid;
		public static HServerQuery ServerRules(uint unIP, ushort usPort, ISteamMatchmakingRulesResponse pRequestServersResponse) => HServerQuery.Invalid;
		public static void CancelServerQuery(HServerQuery hServerQuery) { }
	}

	public static class SteamNetworkingUtils
	{
		public static void InitRelayNetworkAccess() { }
		/// <summary>
		/// The function is dropped, so no debug output ever reaches it.
		/// </summary>
		public static void SetDebugOutputFunction(ESteamNetworkingSocketsDebugOutputType eDetailLevel, FSteamNetworkingSocketsDebugOutput pfnFunc) { }
	}

	public static class SteamNetworkingSockets
	{
		public static HSteamNetConnection ConnectByIPAddress(ref SteamNetworkingIPAddr address, int nOptions, SteamNetworkingConfigValue_t[] pOptions) => HSteamNetConnection.Invalid;
		public static HSteamNetConnection ConnectP2P(ref SteamNetworkingIdentity identityRemote, int nRemoteVirtualPort, int nOptions, SteamNetworkingConfigValue_t[] pOptions) => HSteamNetConnection.Invalid;
		public static bool CloseConnection(HSteamNetConnection hPeer, int nReason, string pszDebug, bool bEnableLinger) => false;
		/// <summary>-1: the handle names no connection.</summary>
		public static int ReceiveMessagesOnConnection(HSteamNetConnection hConn, IntPtr[] ppOutMessages, int nMaxMessages) => -1;

		public static EResult SendMessageToConnection(HSteamNetConnection hConn, IntPtr pData, uint cbData, int nSendFlags, out long pOutMessageNumber)
		{
			pOutMessageNumber = 0;
			return EResult.k_EResultInvalidParam;
		}

		public static EResult GetConnectionRealTimeStatus(HSteamNetConnection hConn, ref SteamNetConnectionRealTimeStatus_t pStatus, int nLanes, ref SteamNetConnectionRealTimeLaneStatus_t pLanes) => EResult.k_EResultNoConnection;
	}
}
