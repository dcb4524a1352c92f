// Stand-in for Steamworks.NET's enums: the members the game names, with the library's values.
using System;

namespace Steamworks
{
	public enum EResult
	{
		k_EResultNone = 0,
		k_EResultOK = 1,
		k_EResultNoConnection = 3,
		k_EResultInvalidParam = 8,
		k_EResultInvalidState = 11,
		k_EResultLimitExceeded = 25,
		k_EResultIgnored = 41
	}

	/// <summary>
	/// Unlike Steamworks.NET, this stub has no member for bit 2 (k_EItemStateLegacyItem in the
	/// library). A state holding that bit cannot be fully named, so ToString gives the bare number,
	/// such as "3" for Subscribed plus that bit.
	/// </summary>
	[Flags]
	public enum EItemState
	{
		k_EItemStateNone = 0,
		k_EItemStateSubscribed = 1,
		k_EItemStateInstalled = 4,
		k_EItemStateNeedsUpdate = 8,
		k_EItemStateDownloading = 16,
		k_EItemStateDownloadPending = 32
	}

	public enum EUserUGCList
	{
		k_EUserUGCList_Published = 0
	}

	public enum EUGCMatchingUGCType
	{
		k_EUGCMatchingUGCType_Items = 0
	}

	public enum EUserUGCListSortOrder
	{
		k_EUserUGCListSortOrder_CreationOrderDesc = 0
	}

	public enum EWorkshopFileType
	{
		k_EWorkshopFileTypeCommunity = 0
	}

	public enum EItemUpdateStatus
	{
		k_EItemUpdateStatusInvalid,
		k_EItemUpdateStatusPreparingConfig,
		k_EItemUpdateStatusPreparingContent,
		k_EItemUpdateStatusUploadingContent,
		k_EItemUpdateStatusUploadingPreviewFile,
		k_EItemUpdateStatusCommittingChanges
	}

	[Flags]
	public enum EFriendFlags
	{
		k_EFriendFlagNone = 0,
		k_EFriendFlagImmediate = 4
	}

	public enum EGamepadTextInputMode
	{
		k_EGamepadTextInputModeNormal,
		k_EGamepadTextInputModePassword
	}

	public enum EGamepadTextInputLineMode
	{
		k_EGamepadTextInputLineModeSingleLine
	}

	public enum EMatchMakingServerResponse
	{
		eServerResponded
	}

	public enum EP2PSessionError
	{
		k_EP2PSessionErrorNone,
		k_EP2PSessionErrorNoRightsToApp = 2,
		k_EP2PSessionErrorTimeout = 4
	}

	public enum ESteamNetworkingAvailability
	{
		k_ESteamNetworkingAvailability_Unknown = 0
	}

	public enum ESteamNetworkingConnectionState
	{
		k_ESteamNetworkingConnectionState_None = 0,
		k_ESteamNetworkingConnectionState_Connecting = 1,
		k_ESteamNetworkingConnectionState_FindingRoute = 2,
		k_ESteamNetworkingConnectionState_Connected = 3,
		k_ESteamNetworkingConnectionState_ClosedByPeer = 4,
		k_ESteamNetworkingConnectionState_ProblemDetectedLocally = 5,
		k_ESteamNetworkingConnectionState_FinWait = -1,
		k_ESteamNetworkingConnectionState_Linger = -2,
		k_ESteamNetworkingConnectionState_Dead = -3
	}

	public enum ESteamNetworkingIdentityType
	{
		k_ESteamNetworkingIdentityType_Invalid = 0,
		k_ESteamNetworkingIdentityType_IPAddress = 1,
		k_ESteamNetworkingIdentityType_SteamID = 16
	}

	public enum ESteamNetworkingSocketsDebugOutputType
	{
		k_ESteamNetworkingSocketsDebugOutputType_None
	}
}
