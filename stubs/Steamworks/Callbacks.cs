// Stand-in for Steamworks.NET's callback machinery and callback structs: registrations are kept, but without a Steam client nothing is ever raised.
using System;

namespace Steamworks
{
	/// <summary>A registration for callbacks of type T; RunCallbacks has nothing to deliver here.</summary>
	public sealed class Callback<T>
	{
		public delegate void DispatchDelegate(T param);

		private readonly DispatchDelegate m_Func;

		public Callback(DispatchDelegate func)
		{
			m_Func = func;
		}

		public static Callback<T> Create(DispatchDelegate func)
		{
			return new Callback<T>(func);
		}
	}

	/// <summary>Waits for the result of one API call; an invalid call handle leaves it inactive.</summary>
	public sealed class CallResult<T> : IDisposable
	{
		public delegate void APIDispatchDelegate(T param, bool bIOFailure);

		private APIDispatchDelegate m_Func;

		private SteamAPICall_t m_hAPICall = SteamAPICall_t.Invalid;

		public CallResult(APIDispatchDelegate func = null)
		{
			m_Func = func;
		}

		public static CallResult<T> Create(APIDispatchDelegate func = null)
		{
			return new CallResult<T>(func);
		}

		/// <summary>
		/// Only stores the handle; Steamworks.NET also registers the call with its dispatcher and
		/// throws when no delegate was ever given.
		/// </summary>
		public void Set(SteamAPICall_t hAPICall, APIDispatchDelegate func = null)
		{
			if (func != null)
			{
				m_Func = func;
			}
			m_hAPICall = hAPICall;
		}

		public bool IsActive()
		{
			return m_hAPICall.m_SteamAPICall != SteamAPICall_t.Invalid.m_SteamAPICall;
		}

		public void Cancel()
		{
			m_hAPICall = SteamAPICall_t.Invalid;
		}

		public void Dispose()
		{
			Cancel();
			m_Func = null;
		}
	}

	public struct SteamServersConnected_t
	{
	}

	public struct SteamServerConnectFailure_t
	{
		public EResult m_eResult;
	}

	public struct SteamServersDisconnected_t
	{
		public EResult m_eResult;
	}

	public struct GSPolicyResponse_t
	{
		public byte m_bSecure;
	}

	/// <summary>
	/// Empty here; Steamworks.NET's struct carries the Steam ID, the auth session response and the
	/// owner's Steam ID.
	/// </summary>
	public struct ValidateAuthTicketResponse_t
	{
	}

	public struct P2PSessionRequest_t
	{
		public CSteamID m_steamIDRemote;
	}

	public struct P2PSessionConnectFail_t
	{
		public CSteamID m_steamIDRemote;
		public byte m_eP2PSessionError;
	}

	public struct GameRichPresenceJoinRequested_t
	{
		public string m_rgchConnect;
	}

	public struct GameServerChangeRequested_t
	{
		public string m_rgchServer;
	}

	public struct UserStatsReceived_t
	{
	}

	public struct UserStatsStored_t
	{
	}

	public struct ItemInstalled_t
	{
	}

	public struct GamepadTextInputDismissed_t
	{
		public bool m_bSubmitted;
		public uint m_unSubmittedText;
	}

	public struct SteamRelayNetworkStatus_t
	{
		public ESteamNetworkingAvailability m_eAvail;
	}

	public struct SteamUGCQueryCompleted_t
	{
		public UGCQueryHandle_t m_handle;
		public EResult m_eResult;
		public uint m_unNumResultsReturned;
	}

	public struct CreateItemResult_t
	{
		public EResult m_eResult;
		public PublishedFileId_t m_nPublishedFileId;
	}

	public struct SubmitItemUpdateResult_t
	{
		public EResult m_eResult;
	}

	public struct SteamNetConnectionInfo_t
	{
		public SteamNetworkingIdentity m_identityRemote;
		public ESteamNetworkingConnectionState m_eState;
	}

	public struct SteamNetConnectionStatusChangedCallback_t
	{
		public HSteamNetConnection m_hConn;
		public SteamNetConnectionInfo_t m_info;
	}
}
