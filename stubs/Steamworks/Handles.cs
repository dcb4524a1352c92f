// Stand-in for Steamworks.NET's id and handle structs: each wraps its one value, compares by it and prints it.
using System;

namespace Steamworks
{
	/// <summary>
	/// Steamworks.NET's CSteamID also defines == and != by value; this stub has neither operator,
	/// so comparing two ids must go through Equals.
	/// </summary>
	public struct CSteamID : IEquatable<CSteamID>
	{
		public static readonly CSteamID Nil = new CSteamID();
		public ulong m_SteamID;
		/// <summary>The low 32 bits of the id.</summary>
		public AccountID_t GetAccountID() => new AccountID_t((uint)(m_SteamID & 0xFFFFFFFFul));
		public override string ToString() => m_SteamID.ToString();
		public override bool Equals(object other) => other is CSteamID id && Equals(id);
		public bool Equals(CSteamID other) => m_SteamID == other.m_SteamID;
		public override int GetHashCode() => m_SteamID.GetHashCode();
	}

	/// <summary>
	/// In Steamworks.NET this struct, AppId_t and PublishedFileId_t also have Equals, == and != by
	/// value, and explicit conversions to and from the wrapped number; these stubs only wrap and
	/// print it, so Equals falls back to the default field-by-field comparison.
	/// </summary>
	public struct AccountID_t
	{
		public uint m_AccountID;
		public AccountID_t(uint value) => m_AccountID = value;
		public override string ToString() => m_AccountID.ToString();
	}

	public struct AppId_t
	{
		public uint m_AppId;
		public AppId_t(uint value) => m_AppId = value;
		public override string ToString() => m_AppId.ToString();
	}

	public struct PublishedFileId_t
	{
		public ulong m_PublishedFileId;
		public PublishedFileId_t(ulong value) => m_PublishedFileId = value;
		public override string ToString() => m_PublishedFileId.ToString();
	}

	public struct UGCUpdateHandle_t
	{
		public static readonly UGCUpdateHandle_t Invalid = new UGCUpdateHandle_t(ulong.MaxValue);
		public ulong m_UGCUpdateHandle;
		public UGCUpdateHandle_t(ulong value) => m_UGCUpdateHandle = value;
		public override string ToString() => m_UGCUpdateHandle.ToString();
	}

	public struct UGCQueryHandle_t
	{
		public static readonly UGCQueryHandle_t Invalid = new UGCQueryHandle_t(ulong.MaxValue);
		public ulong m_UGCQueryHandle;
		public UGCQueryHandle_t(ulong value) => m_UGCQueryHandle = value;
		public override string ToString() => m_UGCQueryHandle.ToString();
	}

	public struct SteamAPICall_t
	{
		public static readonly SteamAPICall_t Invalid = new SteamAPICall_t(0);
		public ulong m_SteamAPICall;
		public SteamAPICall_t(ulong value) => m_SteamAPICall = value;
		public override string ToString() => m_SteamAPICall.ToString();
	}

	public struct HAuthTicket
	{
		public static readonly HAuthTicket Invalid = new HAuthTicket(Constants.k_HAuthTicketInvalid);
		public uint m_HAuthTicket;
		public HAuthTicket(uint value) => m_HAuthTicket = value;
		public override string ToString() => m_HAuthTicket.ToString();
	}

	public struct HSteamNetConnection : IEquatable<HSteamNetConnection>
	{
		public static readonly HSteamNetConnection Invalid = new HSteamNetConnection(0);
		public uint m_HSteamNetConnection;
		public HSteamNetConnection(uint value) => m_HSteamNetConnection = value;
		public override string ToString() => m_HSteamNetConnection.ToString();
		public override bool Equals(object other) => other is HSteamNetConnection h && Equals(h);
		public bool Equals(HSteamNetConnection other) => m_HSteamNetConnection == other.m_HSteamNetConnection;
		public override int GetHashCode() => m_HSteamNetConnection.GetHashCode();
		public static bool operator ==(HSteamNetConnection x, HSteamNetConnection y) => x.Equals(y);
		public static bool operator !=(HSteamNetConnection x, HSteamNetConnection y) => !x.Equals(y);
	}

	public struct HServerListRequest : IEquatable<HServerListRequest>
	{
		public static readonly HServerListRequest Invalid = new HServerListRequest(IntPtr.Zero);
		public IntPtr m_HServerListRequest;
		public HServerListRequest(IntPtr value) => m_HServerListRequest = value;
		public override string ToString() => m_HServerListRequest.ToString();
		public override bool Equals(object other) => other is HServerListRequest h && Equals(h);
		public bool Equals(HServerListRequest other) => m_HServerListRequest == other.m_HServerListRequest;
		public override int GetHashCode() => m_HServerListRequest.GetHashCode();
		public static bool operator ==(HServerListRequest x, HServerListRequest y) => x.Equals(y);
		public static bool operator !=(HServerListRequest x, HServerListRequest y) => !x.Equals(y);
	}

	public struct HServerQuery : IEquatable<HServerQuery>
	{
		public static readonly HServerQuery Invalid = new HServerQuery(-1);
		public int m_HServerQuery;
		public HServerQuery(int value) => m_HServerQuery = value;
		public override string ToString() => m_HServerQuery.ToString();
		public override bool Equals(object other) => other is HServerQuery h && Equals(h);
		public bool Equals(HServerQuery other) => m_HServerQuery == other.m_HServerQuery;
		public override int GetHashCode() => m_HServerQuery.GetHashCode();
		public static bool operator ==(HServerQuery x, HServerQuery y) => x.Equals(y);
		public static bool operator !=(HServerQuery x, HServerQuery y) => !x.Equals(y);
	}

	public struct SteamNetworkingMicroseconds
	{
		public long m_SteamNetworkingMicroseconds;
		public override string ToString() => m_SteamNetworkingMicroseconds.ToString();
	}

	public static class Constants
	{
		public const uint k_HAuthTicketInvalid = 0;
	}
}
