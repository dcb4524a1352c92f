/*
 * Main menu screens whose values skip numbers after Base, so they are not contiguous.
 */
namespace ColonySurvival.Client.Scenes.MainMenu.Base
{
	public enum SceneStateMainMenu
	{
		Unloaded,
		Base,
		Multiplayer = 5,
		Settings = 7,
		Info = 9,
		ContentManager = 11
	}
}
