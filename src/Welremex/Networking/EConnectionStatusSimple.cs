/*
 * Three-way connection status: connected, disconnected or connecting.
 */
namespace Welremex.Networking
{
	public enum EConnectionStatusSimple
	{
		Connected,
		Disconnected,
		Connecting
	}
}
