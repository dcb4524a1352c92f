namespace Scenes.ConnectionScreen
{
	/// <summary>
	/// Why a connection attempt ended before the world loaded.
	/// </summary>
	public enum ConnectionRefusalReason
	{
		/// <summary>
		/// The server's version is one this client can't play with.
		/// </summary>
		VersionMismatchFromClient,
		/// <summary>
		/// The server closed the connection while our password was pending.
		/// </summary>
		InvalidPassword
	}
}
