// Stand-in for Steamworks.NET's data structs (server list entries, workshop details, connection status, messages): plain holders of what the game reads.
using System;
using System.Text;

namespace Steamworks
{
	public delegate void FSteamNetworkingSocketsDebugOutput(ESteamNetworkingSocketsDebugOutputType nType, StringBuilder pszMsg);

	public struct servernetadr_t
	{
		private ushort m_usConnectionPort;
		private uint m_unIP;

		/// <summary>The IPv4 address in host order.</summary>
		public uint GetIP() => m_unIP;
		public ushort GetConnectionPort() => m_usConnectionPort;
	}

	public class gameserveritem_t
	{
		public servernetadr_t m_NetAdr;
		public int m_nPing;
		public bool m_bHadSuccessfulResponse;
		public int m_nPlayers;
		public int m_nMaxPlayers;
		public bool m_bPassword;
		public int m_nServerVersion;
		public CSteamID m_steamID;
		private string m_szServerName = "";
		private string m_szGameTags = "";

		public string GetServerName() => m_szServerName;
		public string GetGameTags() => m_szGameTags;
	}

	public struct MatchMakingKeyValuePair_t
	{
		public string m_szKey;
		public string m_szValue;
	}

	public struct SteamUGCDetails_t
	{
		public PublishedFileId_t m_nPublishedFileId;
		public string m_rgchTitle;
		public string m_rgchTags;
	}

	public struct SteamNetConnectionRealTimeStatus_t
	{
		public int m_nPing;
		public float m_flConnectionQualityLocal;
		public float m_flConnectionQualityRemote;
		public float m_flOutBytesPerSec;
		public float m_flInBytesPerSec;
		public int m_nSendRateBytesPerSecond;
		public int m_cbPendingReliable;
		public int m_cbSentUnackedReliable;
		public SteamNetworkingMicroseconds m_usecQueueTime;
	}

	public struct SteamNetConnectionRealTimeLaneStatus_t
	{
	}

	public struct SteamNetworkingConfigValue_t
	{
	}

	/// <summary>The head of a received message as it lies in memory: the payload pointer and its size.</summary>
	public unsafe struct NativeSteamNetworkingMessage_t
	{
		public void* m_pData;
		public int m_cbSize;
	}

	public struct SteamNetworkingMessage_t
	{
		/// <summary>Frees a message that ReceiveMessages handed out; none is handed out here, so there is nothing to free.</summary>
		public static void Release(IntPtr pointer)
		{
		}
	}
}
