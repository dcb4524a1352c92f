/*
 * Runs a paged quick-start popup. Enabling it shows the first page and sends the server a pause
 * request, and disabling it sends the matching unpause and resets to page one. Previous and Next
 * move an index, and SetIndex shows only the page at that index before UpdateToggleables sets the
 * navigation buttons and the objects tied to the current mode. In the first-person game the popup
 * also offers a do-not-show checkbox that depends on whether a marker file exists, and closing the
 * popup closes the active popup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ColonySurvival.Client.Scenes;
using ColonySurvival.Client.Scenes.Ingame;
using ColonySurvival.Client.Scenes.Ingame.FirstPerson;
using Welremex;
using Welremex.Helpers;
using Shared.Networking;
using UnityEngine;
using UnityEngine.UI;

namespace ColonySurvival.Client.UI.Ingame
{
  public class PopupQuickStart : Popup
  {
    [SerializeField]
    private GameObject lastPage;
    [SerializeField]
    private GameObject previousButton;
    [SerializeField]
    private GameObject nextButton;
    [SerializeField]
    private GameObject mainMenuItems;
    [SerializeField]
    private List<GameObject> pages;
    /// <summary>
    /// Position in pages; the visible page and the button states are derived from it.
    /// </summary>
    private int index;

    private void OnEnable()
    {
      this.UpdateToggleables();
      if (this.IsInGame)
        this.GetComponentInChildren<Toggle>(true).isOn = File.Exists("gamedata/savegames/donotshowquickstart");
      this.SetIndex(0);
      PopupQuickStart.SendPauseRequest(true);
    }

    private void OnDisable()
    {
      PopupQuickStart.SendPauseRequest(false);
      this.index = 0;
      if (!this.IsInGame)
        return;
      // The popup manager is told to close only in game, so disabling the popup in the main menu
      // leaves the manager alone.
      ManagementObject.ClosePopup(true);
    }

    public static void SendPauseRequest(bool state)
    {
      using (ByteBuilder byteBuilder = ByteBuilder.Get())
      {
        byteBuilder.Write(ServerMessageType.QuickstartPause);
        byteBuilder.Write(state);
        ClientWrapper.Send(byteBuilder);
      }
    }

    public override string GetPopupIdentifier() => "QuickStart";

    public override bool TrySetPopupState(bool state)
    {
      // Always reports success; the object is toggled only when its active state differs from the
      // requested one.
      if (this.gameObject.activeSelf != state)
        this.gameObject.SetActive(state);
      return true;
    }

    private bool IsInGame => GameSceneManager.IsFirstPersonSceneLoaded && ManagementObject.GetState() == SceneStateIngame.FirstPerson;

    public void Previous()
    {
      if (this.index <= 0)
        return;
      this.SetIndex(this.index - 1);
    }

    /// <summary>
    /// Unlike Previous, no bound is checked here; UpdateToggleables hides the next button on the
    /// last page.
    /// </summary>
    public void Next() => this.SetIndex(this.index + 1);

    public void DoNotShow(bool val)
    {
      // The marker is an empty file: writing it turns the prompt off, and deleting it turns the
      // prompt back on.
      IOHelper.CreateDirectoryFromFile("gamedata/savegames/donotshowquickstart");
      if (val)
        File.WriteAllText("gamedata/savegames/donotshowquickstart", "");
      else
        File.Delete("gamedata/savegames/donotshowquickstart");
    }

    private void SetIndex(int index)
    {
      this.index = index;
      this.UpdateToggleables();
      for (int index1 = 0; index1 < this.pages.Count; ++index1)
        this.pages[index1].SetActive(index == index1);
    }

    private void UpdateToggleables()
    {
      // lastPage is shown only in game and only on the final page, e.g. at index 3 when there are
      // 4 pages.
      if (this.IsInGame)
        this.lastPage.SetActive(this.index == this.pages.Count - 1);
      if ((UnityEngine.Object) this.mainMenuItems != (UnityEngine.Object) null)
        this.mainMenuItems.SetActive(!this.IsInGame);
      // With 3 pages, index 0 hides previous, index 2 hides next, and index 1 shows both.
      this.previousButton.SetActive(this.index > 0);
      this.nextButton.SetActive(this.index < this.pages.Count - 1);
    }
  }
}
