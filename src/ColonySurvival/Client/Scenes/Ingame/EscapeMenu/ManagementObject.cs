using Welremex;
using UnityEngine;

namespace ColonySurvival.Client.Scenes.Ingame.EscapeMenu
{
	/// <summary>
	/// Root of the in-game escape menu scene, loaded over the first-person scene. Its settings and
	/// info sub-menus are the main menu's scenes loaded on top; escape steps back one level at a
	/// time and finally closes the menu.
	/// </summary>
	public class ManagementObject : MonoBehaviour
	{
		private static EscapeMenuState currentState = EscapeMenuState.Unloaded;
		private static ManagementObject instance;

		public GameObject MenuButtons;

		public static EscapeMenuState GetState() => currentState;

		private void Start()
		{
			instance = this;
			currentState = EscapeMenuState.Base;
			CursorWrapper.Unlock();
		}

		private void OnDestroy()
		{
			if (instance == this)
			{
				instance = null;
				currentState = EscapeMenuState.Unloaded;
			}
		}

		/// <summary>
		/// Called by the menu's buttons with an EscapeMenuState value; only Settings and Info open
		/// anything, and only from the base menu.
		/// </summary>
		public void LoadSubMenu(int escapeMenuState)
		{
			EscapeMenuState newState = (EscapeMenuState)escapeMenuState;
			if (currentState != EscapeMenuState.Base)
			{
				Log.WriteError("Can't load escape sub menu {0} when in menu: {1}", newState, currentState);
				return;
			}

			GameSceneManager.EScene scene;
			switch (newState)
			{
				case EscapeMenuState.Settings:
					scene = GameSceneManager.EScene.MainMenuSettings;
					break;
				case EscapeMenuState.Info:
					scene = GameSceneManager.EScene.MainMenuInfo;
					break;
				default:
					Log.WriteError("Can't load escape sub menu that isn't a sub menu: {0}", newState);
					return;
			}

			// The state changes once the scene has loaded, as in the main menu.
			if (GameSceneManager.TryLoadSceneHelper(scene, op => { currentState = newState; }) && MenuButtons != null)
				MenuButtons.SetActive(false);
		}

		/// <summary>
		/// Closes the open sub-menu and returns to the base menu; the info menu may consume this
		/// for its own navigation first.
		/// </summary>
		public static void UnloadSubMenu()
		{
			switch (currentState)
			{
				case EscapeMenuState.Settings:
					UnloadSubScene(GameSceneManager.EScene.MainMenuSettings);
					break;
				case EscapeMenuState.Info:
					if (!InfoMenuManager.TryConsumeEscape())
						UnloadSubScene(GameSceneManager.EScene.MainMenuInfo);
					break;
			}
		}

		private static void UnloadSubScene(GameSceneManager.EScene scene)
		{
			GameSceneManager.TryUnloadSceneHelper(scene, op =>
			{
				currentState = EscapeMenuState.Base;
				if (instance != null && instance.MenuButtons != null)
					instance.MenuButtons.SetActive(true);
			});
		}

		/// <summary>
		/// Escape inside the escape menu: a sub-menu goes back to the base menu, the base menu
		/// closes.
		/// </summary>
		public static void OnEscape()
		{
			if (currentState == EscapeMenuState.Settings || currentState == EscapeMenuState.Info)
				UnloadSubMenu();
			else
				Resume();
		}

		/// <summary>
		/// Closes the escape menu; the mouse is captured again unless a popup is still open.
		/// </summary>
		public static void Resume()
		{
			GameSceneManager.TryUnloadSceneHelper(GameSceneManager.EScene.EscapeMenu, op =>
			{
				if (!FirstPerson.ManagementObject.IsMenu)
					CursorWrapper.Lock();
			});
		}

		public void QuitToMainMenu()
		{
			GameManager.QueueReloadToMainMenu();
		}
	}
}
