/*
 * Connection kinds: singleplayer, local host, Steam and Steam listen, with Invalid as zero.
 */
namespace Scenes.ConnectionScreen
{
	public enum EConnectionType
	{
		Invalid,
		Singleplayer,
		LocalHost,
		Steam,
		SteamListen
	}
}
