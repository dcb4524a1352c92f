/*
 * Fixed native layout for a networking identity: sequential fields, 1-byte packing and an exact
 * 40-byte size. Only the identity type and a private size field are declared, and the constants
 * give string and byte-length limits.
 */
using Steamworks;
using System;
using System.Runtime.InteropServices;

namespace Assets.colonyshared.SteamWrapped
{
	[Serializable]
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.None, Pack = 1, Size = 40)]
	public struct NativeSteamNetworkingIdentity
	{
		public ESteamNetworkingIdentityType m_eType;
		private int m_cbSize;
		public const int k_cchMaxString = 128;
		public const int k_cchMaxGenericString = 32;
		public const int k_cchMaxXboxPairwiseID = 33;
		public const int k_cbMaxGenericBytes = 32;
	}
}
