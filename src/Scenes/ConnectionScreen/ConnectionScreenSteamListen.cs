namespace Scenes.ConnectionScreen
{
	/// <summary>
	/// Hosting for others over Steam: the server this client starts still takes its own player over loopback TCP.
	/// </summary>
	public static class ConnectionScreenSteamListen
	{
		public static int SinglePlayerPort => ClientWrapper.SinglePlayerPort;
	}
}
