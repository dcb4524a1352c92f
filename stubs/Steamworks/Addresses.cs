// Stand-in for Steamworks.NET's address structs: SteamNetworkingIPAddr (IPv6 bytes, IPv4 as ::ffff:a.b.c.d, real text form and parsing), SteamNetworkingIdentity, SteamIPAddress_t.
using System;
using System.Net;
using System.Net.Sockets;

namespace Steamworks
{
	public struct SteamNetworkingIPAddr
	{
		public const int k_cchMaxString = 48;

		/// <summary>16 address bytes in network order; an IPv4 address is 10 zero bytes, 0xFF 0xFF, then its 4 bytes.</summary>
		public byte[] m_ipv6;

		public ushort m_port;

		public void Clear()
		{
			m_ipv6 = new byte[16];
			m_port = 0;
		}

		public void SetIPv6(byte[] ipv6, ushort nPort)
		{
			m_ipv6 = new byte[16];
			Array.Copy(ipv6, m_ipv6, Math.Min(ipv6.Length, 16));
			m_port = nPort;
		}

		/// <summary>nIP in host order: 127.0.0.1 is 0x7F000001.</summary>
		public void SetIPv4(uint nIP, ushort nPort)
		{
			m_ipv6 = new byte[16];
			m_ipv6[10] = 0xFF;
			m_ipv6[11] = 0xFF;
			m_ipv6[12] = (byte)(nIP >> 24);
			m_ipv6[13] = (byte)(nIP >> 16);
			m_ipv6[14] = (byte)(nIP >> 8);
			m_ipv6[15] = (byte)nIP;
			m_port = nPort;
		}

		public bool IsIPv4()
		{
			for (int i = 0; i < 10; i++)
			{
				if (Byte(i) != 0)
				{
					return false;
				}
			}
			return Byte(10) == 0xFF && Byte(11) == 0xFF;
		}

		/// <summary>The IPv4 address in host order, 0 if this is not an IPv4 address.</summary>
		public uint GetIPv4()
		{
			return IsIPv4() ? (uint)(Byte(12) << 24 | Byte(13) << 16 | Byte(14) << 8 | Byte(15)) : 0u;
		}

		public void SetIPv6LocalHost(ushort nPort = 0)
		{
			m_ipv6 = new byte[16];
			m_ipv6[15] = 1;
			m_port = nPort;
		}

		/// <summary>True for ::1 and 127.0.0.1.</summary>
		public bool IsLocalHost()
		{
			if (IsIPv4())
			{
				return GetIPv4() == 0x7F000001u;
			}
			for (int i = 0; i < 15; i++)
			{
				if (Byte(i) != 0)
				{
					return false;
				}
			}
			return Byte(15) == 1;
		}

		/// <summary>"a.b.c.d[:port]" for IPv4, "ipv6" or "[ipv6]:port" otherwise.</summary>
		public void ToString(out string buf, bool bWithPort)
		{
			if (IsIPv4())
			{
				buf = $"{Byte(12)}.{Byte(13)}.{Byte(14)}.{Byte(15)}";
				if (bWithPort)
				{
					buf += ":" + m_port;
				}
				return;
			}
			string host = new IPAddress(m_ipv6 ?? new byte[16]).ToString();
			buf = bWithPort ? $"[{host}]:{m_port}" : host;
		}

		/// <summary>Reads "1.2.3.4", "1.2.3.4:27015", "::1" or "[::1]:27015"; on failure the address is left cleared.</summary>
		public bool ParseString(string pszStr)
		{
			Clear();
			if (string.IsNullOrWhiteSpace(pszStr) || !IPEndPoint.TryParse(pszStr.Trim(), out IPEndPoint endPoint))
			{
				return false;
			}
			if (endPoint.AddressFamily == AddressFamily.InterNetwork)
			{
				// IPAddress also accepts short forms such as "10.1"; the text form here needs all four parts.
				string host = pszStr.Trim().Split(':')[0];
				if (host.Split('.').Length != 4)
				{
					return false;
				}
				endPoint.Address = endPoint.Address.MapToIPv6();
			}
			SetIPv6(endPoint.Address.GetAddressBytes(), (ushort)endPoint.Port);
			return true;
		}

		private byte Byte(int i)
		{
			return m_ipv6 == null ? (byte)0 : m_ipv6[i];
		}
	}

	public struct SteamNetworkingIdentity
	{
		public ESteamNetworkingIdentityType m_eType;

		private ulong m_steamID64;

		private SteamNetworkingIPAddr m_ip;

		public void SetSteamID64(ulong steamID)
		{
			m_eType = ESteamNetworkingIdentityType.k_ESteamNetworkingIdentityType_SteamID;
			m_steamID64 = steamID;
		}

		/// <summary>0 unless the identity is a Steam id.</summary>
		public ulong GetSteamID64()
		{
			return m_eType == ESteamNetworkingIdentityType.k_ESteamNetworkingIdentityType_SteamID ? m_steamID64 : 0ul;
		}

		public void SetIPAddr(SteamNetworkingIPAddr addr)
		{
			m_eType = ESteamNetworkingIdentityType.k_ESteamNetworkingIdentityType_IPAddress;
			m_ip = addr;
		}

		/// <summary>"steamid:N", "ip:address:port" or "invalid".</summary>
		public void ToString(out string buf)
		{
			switch (m_eType)
			{
				case ESteamNetworkingIdentityType.k_ESteamNetworkingIdentityType_SteamID:
					buf = "steamid:" + m_steamID64;
					break;
				case ESteamNetworkingIdentityType.k_ESteamNetworkingIdentityType_IPAddress:
					m_ip.ToString(out string ip, true);
					buf = "ip:" + ip;
					break;
				default:
					buf = "invalid";
					break;
			}
		}
	}

	public struct SteamIPAddress_t
	{
		private byte[] m_address;

		public SteamIPAddress_t(IPAddress iPAddress)
		{
			m_address = iPAddress.GetAddressBytes();
		}

		public IPAddress ToIPAddress()
		{
			return m_address == null ? IPAddress.Any : new IPAddress(m_address);
		}

		public override string ToString()
		{
			return ToIPAddress().ToString();
		}
	}
}
