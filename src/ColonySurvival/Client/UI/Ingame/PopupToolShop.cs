/*
 * Shows a toolshop settings popup for the active colony group. Opening it resets the shared static
 * state, remembers the group ID and asks the server for data. SetData parses the reply into a
 * Packet only if it matches the pending group. Update then turns each new Packet into a
 * NetworkMenu, once per packet, with one row per item type holding an icon, a name, a 0 to 100
 * slider and a reset button. Closing clears the spawned rows and the static state, so a reply that
 * arrives after close is ignored.
 */
using System;
using System.Collections.Generic;
using ColonySurvival.Client.Scenes.Ingame.FirstPerson;
using NetworkUI;
using NetworkUI.Items;
using Newtonsoft.Json.Linq;
using Welremex;
using Welremex.Collections;
using Welremex.UI.Localization;
using Shared.Networking;
using UnityEngine;

namespace ColonySurvival.Client.UI.Ingame
{
  public class PopupToolShop : Popup
  {
    public RectTransform OnGUIBounds;
    /// <summary>
    /// Group whose data was requested; null when no request is pending, which makes SetData ignore
    /// replies.
    /// </summary>
    private static int? RequestedColonyGroupID = new int?();
    private static PopupToolShop.Packet? ReceivedData;
    /// <summary>
    /// Keeps Update from rebuilding the menu every frame for the same packet.
    /// </summary>
    private static bool ReceivedDataProcessed;

    public override string GetPopupIdentifier() => "ToolshopUI";

    public override bool TrySetPopupState(bool state)
    {
      if (this.gameObject.activeSelf == state)
        return true;
      if (!this.gameObject.activeSelf)
      {
        // State is reset and the request sent before the object becomes active, so Update never
        // sees data from an earlier opening.
        this.OnActivated();
        this.gameObject.SetActive(state);
      }
      else
      {
        this.OnDeactivated();
        this.gameObject.SetActive(state);
      }
      return true;
    }

    private void OnActivated()
    {
      PopupToolShop.ReceivedDataProcessed = false;
      PopupToolShop.ReceivedData = new PopupToolShop.Packet?();
      ColonyGroup activeGroup = GameManager.WorldContext.GetActiveGroup();
      // Without an active group no request is sent, so the popup stays empty.
      if (activeGroup == null)
        return;
      PopupToolShop.RequestedColonyGroupID = new int?(activeGroup.ColonyGroupID.Value);
      using (ByteBuilder byteBuilder = ByteBuilder.Get())
      {
        byteBuilder.Write(ServerMessageType.ToolShopOpen);
        byteBuilder.WriteVariable(activeGroup.ColonyGroupID.Value);
        ClientWrapper.Send(byteBuilder);
      }
    }

    private void Update()
    {
      if (!PopupToolShop.ReceivedData.HasValue || PopupToolShop.ReceivedDataProcessed)
        return;
      Colony activeColony = GameManager.WorldContext.ActiveColony;
      // Without an active colony the packet stays unprocessed and is tried again on the next
      // frame.
      if (activeColony == null)
        return;
      this.ClearChildren();
      PopupToolShop.ReceivedDataProcessed = true;
      PopupToolShop.Packet packet = PopupToolShop.ReceivedData.Value;
      NetworkUI.NetworkMenu networkMenu = new NetworkUI.NetworkMenu();
      networkMenu.Items.Add(new EmptySpace(12));
      int index;
      for (index = 0; index < packet.Types.Count; ++index)
      {
        ushort type = packet.Types[index];
        ushort minimum;
        // A per-type override takes precedence over the packet default: with default 10 and
        // overrides {5: 20}, type 5 starts at 20 and type 7 at 10.
        if (packet.Minimums == null || !packet.Minimums.TryGetValue(type, out minimum))
          minimum = (ushort) packet.DefaultMinimum;
        // Attached to the slider and the reset action so each setting is tied to its item type and
        // colony.
        JObject payload = new JObject()
        {
          {
            "type",
            (JToken) type
          },
          {
            "colony",
            (JToken) activeColony.ColonyID.Value
          }
        };
        // Column widths are 45, 150, 400 and 100 for the icon, the translated name, the slider and
        // the reset button.
        networkMenu.Items.Add(new HorizontalRow(new List<(IItem, int)>(3)
        {
          (new ItemIcon(type, 45, 0.0f, -10f)
          {
            ShowTooltip = true
          }, 45),
          (new Label(new LabelData(Locale.GetTypeTranslation(type)), -1, 3f, 0.0f), 150),
          (new SliderInt("toolshop.edit", minimum, 0, 100, 390, 30)
          {
            NumberSide = SliderInt.ENumberSide.Right,
            NumberWidth = 35,
            SliderPayload = payload
          }, 400),
          (new ButtonCallback("toolshop.reset", new LabelData(Locale.GetTranslation("general.reset")), -1, 30, ButtonCallback.EOnClickActions.SendBackSlider, (JToken) payload), 100)
        }, -1, 0.0f, 0.0f, 4f));
      }
      networkMenu.Spawn(this.OnGUIBounds, out float _);
    }

    private void OnDeactivated()
    {
      this.ClearChildren();
      PopupToolShop.ReceivedData = new PopupToolShop.Packet?();
      PopupToolShop.ReceivedDataProcessed = false;
      PopupToolShop.RequestedColonyGroupID = new int?();
    }

    private void ClearChildren()
    {
      for (int childCount = this.OnGUIBounds.childCount - 1; childCount >= 0; --childCount)
        UnityEngine.Object.Destroy(this.OnGUIBounds.GetChild(childCount).gameObject);
    }

    public void ClosePopup() => ManagementObject.ClosePopup(true);

    public static void SetData(ByteReader data)
    {
      if (!PopupToolShop.RequestedColonyGroupID.HasValue)
        return;
      // Reply layout: group ID, default minimum, pair count followed by type/minimum pairs, then
      // type count followed by the types.
      int groupID = data.ReadVariableInt();
      int requestedGroupID = PopupToolShop.RequestedColonyGroupID.GetValueOrDefault();
      // Replies for any group other than the requested one are dropped.
      if (groupID != requestedGroupID)
        return;
      PopupToolShop.Packet packet = new PopupToolShop.Packet()
      {
        ColonyGroupID = groupID,
        DefaultMinimum = data.ReadVariableInt()
      };
      int minimumCount = data.ReadVariableInt();
      if (minimumCount > 0)
      {
        packet.Minimums = new Dictionary<ushort, ushort>(minimumCount);
        for (int index = 0; index < minimumCount; ++index)
          packet.Minimums[data.ReadVariableUShort()] = data.ReadVariableUShort();
      }
      int typeCount = data.ReadVariableInt();
      // When a count is zero the matching field stays unset; Update treats a null Minimums as
      // having no overrides.
      if (typeCount > 0)
      {
        packet.Types = new StructList<ushort>(typeCount);
        for (int index = 0; index < typeCount; ++index)
          packet.Types.AddNoResize(data.ReadVariableUShort());
      }
      PopupToolShop.ReceivedData = new PopupToolShop.Packet?(packet);
      // Marks the packet as new so the next Update builds the menu from it.
      PopupToolShop.ReceivedDataProcessed = false;
    }

    /// <summary>
    /// Parsed server reply; Minimums maps an item type to its slider starting value.
    /// </summary>
    private struct Packet
    {
      public int ColonyGroupID;
      public int DefaultMinimum;
      public Dictionary<ushort, ushort> Minimums;
      public StructList<ushort> Types;
    }

    private struct ToolSetting
    {
      public ushort Setting;
      public ushort Type;
    }
  }
}
