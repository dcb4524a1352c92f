// Stand-in for Steamworks.NET's address structs: SteamNetworkingIPAddr (IPv6 bytes, IPv4 as ::ffff:a.b.c.d, real text form), SteamNetworkingIdentity, SteamIPAddress_t.
using System;
using System.Net;

namespace Steamworks
{
	public struct SteamNetworkingIPAddr
	{
		/// <summary>16 address bytes in network order; an IPv4 address is 10 zero bytes, 0xFF 0xFF, then its 4 bytes.</summary>
		public byte[] m_ipv6;

		public ushort m_port;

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
