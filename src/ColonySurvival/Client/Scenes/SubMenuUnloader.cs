/*
 * Closes the open sub-menu through the main menu's handler when that scene is loaded, otherwise
 * through the in-game escape menu's handler.
 */
using ColonySurvival.Client.Scenes.MainMenu.Base;
using UnityEngine;

namespace ColonySurvival.Client.Scenes
{
  public class SubMenuUnloader : MonoBehaviour
  {
    public void UnloadSubMenu()
    {
      if (GameSceneManager.IsMainMenuLoaded)
        ManagementObject.TryClearMainMenuSub();
      else
        Ingame.EscapeMenu.ManagementObject.UnloadSubMenu();
    }
  }
}
