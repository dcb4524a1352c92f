/*
 * Send flags. Unreliable is zero, meaning the Reliable bit is absent. UnreliableNoDelay combines
 * NoNagle and NoDelay, and ReliableNoNagle combines Reliable and NoNagle.
 */
using System;
using Welremex;
using Newtonsoft.Json;

namespace Welremex.Networking
{
	[Flags]
	public enum EMessageFlags
	{
		Unreliable = 0x0,
		NoNagle = 0x1,
		UnreliableNoNagle = 0x1,
		NoDelay = 0x4,
		UnreliableNoDelay = 0x5,
		Reliable = 0x8,
		ReliableNoNagle = 0x9
	}
}
