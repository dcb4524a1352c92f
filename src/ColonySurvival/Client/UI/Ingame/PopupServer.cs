/*
 * Hosts a popup whose contents are a NetworkMenu defined by the server. SetNetworkMenu
 * deserializes an incoming menu into a static queue slot and opens the popup when it is allowed
 * to. The live instance takes the queued menu on enable or on the next Update, rebuilds the view,
 * and tracks edits through the menu's local-storage change event. When the popup is disabled, any
 * edited storage is serialized and sent back. A static Instance lets CloseNetworkMenu close the
 * popup from outside.
 */
using System;
using ColonySurvival.Client.Scenes.Ingame.FirstPerson;
using ModLoader;
using NetworkUI;
using Welremex;
using Welremex.UI.Localization;
using Shared.Networking;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace ColonySurvival.Client.UI.Ingame
{
  [ModManager]
  public class PopupServer : Popup
  {
    [SerializeField]
    private GameObject ViewPortContent;
    [SerializeField]
    private Scrollbar ViewPortScrollbar;
    [SerializeField]
    private RectTransform SizeParent;
    [SerializeField]
    private TMPro.TextMeshProUGUI HeaderText;
    /// <summary>
    /// Set by the menu's storage-changed listener and cleared after each send, so a menu nobody
    /// edited is not sent back.
    /// </summary>
    private bool activeSettingsChanged;
    private NetworkMenu activeSettingsMenu;
    /// <summary>
    /// Hand-off slot between SetNetworkMenu and TestUpdate; a non-null value means a newer menu is
    /// waiting to be shown.
    /// </summary>
    private static NetworkMenu queuedSettingsMenu;
    private static PopupServer Instance;

    private void Start() => PopupServer.Instance = this;

    private void OnEnable() => this.TestUpdate(true);

    private void Update() => this.TestUpdate(false);

    /// <summary>
    /// Runs every frame but does work only while a menu is queued. resetScroll is true only when
    /// called from OnEnable, so a menu replaced while the popup is open keeps its scroll position.
    /// </summary>
    private void TestUpdate(bool resetScroll)
    {
      if (PopupServer.queuedSettingsMenu == null)
        return;
      // Children are destroyed from last to first before the new menu spawns into the same content
      // object.
      for (int childCount = this.ViewPortContent.transform.childCount; childCount > 0; --childCount)
        UnityEngine.Object.Destroy((UnityEngine.Object) this.ViewPortContent.transform.GetChild(childCount - 1).gameObject);
      // Detaches the old menu's listener so its later changes cannot mark the new menu as changed.
      if (this.activeSettingsMenu != null)
        this.activeSettingsMenu.OnLocalStorageChanged.RemoveAllListeners();
      this.activeSettingsMenu = PopupServer.queuedSettingsMenu;
      PopupServer.queuedSettingsMenu = (NetworkMenu) null;
      // A width or height below 1 means unset: width 0 gives 445 and width 600 stays 600, while a
      // missing height falls back to 252.
      this.SizeParent.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, (float) ((int) this.activeSettingsMenu.Width < 1 ? 445 : (int) this.activeSettingsMenu.Width));
      this.SizeParent.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, (float) ((int) this.activeSettingsMenu.Height < 1 ? 252 : (int) this.activeSettingsMenu.Height));
      // The header is a translation key taken from the menu's local storage, with "Server Popup"
      // used when the key is absent.
      this.HeaderText.text = Locale.GetTranslation(this.activeSettingsMenu.LocalStorage.GetAsOrDefault<string>("header", "Server Popup"));
      this.HeaderText.enableKerning = Locale.UseKerning;
      this.activeSettingsMenu.TextColor = Color.white;
      this.activeSettingsMenu.Spawn(this.ViewPortContent.GetComponent<RectTransform>(), out float _);
      // Cleared after Spawn and before the listener is added, so only edits made after the menu is
      // shown count.
      this.activeSettingsChanged = false;
      this.activeSettingsMenu.OnLocalStorageChanged.AddListener((UnityAction) (() => this.activeSettingsChanged = true));
      if (!resetScroll)
        return;
      this.ViewPortScrollbar.value = 1f;
    }

    private void OnDisable() => this.SendIfChanged();

    public override string GetPopupIdentifier() => "Server";

    public void SendIfChanged()
    {
      if (this.activeSettingsMenu == null || !this.activeSettingsChanged)
        return;
      using (ByteBuilder byteBuilder = ByteBuilder.Get())
      {
        this.activeSettingsMenu.SerializeStorage(byteBuilder);
        ClientWrapper.Send(byteBuilder);
      }
      this.activeSettingsChanged = false;
    }

    public void ClosePopup() => ManagementObject.ClosePopup(true);

    public static void SetNetworkMenu(string identifier, ByteReader reader)
    {
      // Menus that arrive outside the first-person state are dropped.
      if (ManagementObject.GetState() != SceneStateIngame.FirstPerson)
        return;
      NetworkMenu networkMenu = NetworkMenu.Deserialize(identifier, reader);
      if (InGameMenu.Instance.IsPopup)
      {
        // The server popup is already showing: the menu is only queued, and Update swaps the
        // contents in place.
        if (InGameMenu.Instance.IsActivePopup("Server"))
        {
          PopupServer.queuedSettingsMenu = networkMenu;
        }
        else
        {
          // Another popup is open: it is replaced only if the menu asks to force-close popups and
          // closing succeeds; otherwise the menu is discarded.
          if (!networkMenu.ForceClosePopups || !ManagementObject.ClosePopup(false))
            return;
          PopupServer.queuedSettingsMenu = networkMenu;
          ManagementObject.ActivatePopup("Server");
        }
      }
      else
      {
        PopupServer.queuedSettingsMenu = networkMenu;
        ManagementObject.ActivatePopup("Server");
      }
    }

    public static void CloseNetworkMenu()
    {
      // Does nothing before Start has set Instance, or while the popup is inactive.
      if (!((UnityEngine.Object) PopupServer.Instance != (UnityEngine.Object) null) || !PopupServer.Instance.isActiveAndEnabled)
        return;
      ManagementObject.ClosePopup(true);
    }
  }
}
