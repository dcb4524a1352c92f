/*
 * Escape menu screens, with Unloaded as the zero default.
 */
namespace ColonySurvival.Client.Scenes.Ingame.EscapeMenu
{
	public enum EscapeMenuState
	{
		Unloaded,
		Base,
		Settings,
		Info
	}
}
