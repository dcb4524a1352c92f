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
  /// <summary>
  /// Tool-shop screen: requests per-item minimum tool stock for the active colony group and builds
  /// one slider row per item type.
  /// </summary>
  public class PopupToolShop : Popup
  {
    public RectTransform OnGUIBounds;
    /// <summary>
    /// Holds the group last asked for; replies for other groups, or when nothing was requested, are
    /// ignored.
    /// </summary>
    private static int? RequestedColonyGroupID = new int?();
    private static PopupToolShop.Packet? ReceivedData;
    private static bool ReceivedDataProcessed;

    public override string GetPopupIdentifier() => "ToolshopUI";

    public override bool TrySetPopupState(bool state)
    {
      // Same-state calls return early so the open request is not sent twice.
      if (this.gameObject.activeSelf == state)
        return true;
      if (!this.gameObject.activeSelf)
      {
        // The request is sent before the object becomes active, so Update only sees the reply to
        // this opening.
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
      // Clear stale data from an earlier opening before the new request goes out.
      PopupToolShop.ReceivedDataProcessed = false;
      PopupToolShop.ReceivedData = new PopupToolShop.Packet?();
      ColonyGroup activeGroup = GameManager.WorldContext.GetActiveGroup();
      // With no active group nothing is requested and the screen stays empty.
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
      // Builds the menu once per received packet; waits while no colony is active.
      if (!PopupToolShop.ReceivedData.HasValue || PopupToolShop.ReceivedDataProcessed)
        return;
      Colony activeColony = GameManager.WorldContext.ActiveColony;
      if (activeColony == null)
        return;
      this.ClearChildren();
      PopupToolShop.ReceivedDataProcessed = true;
      PopupToolShop.Packet packet = PopupToolShop.ReceivedData.Value;
      NetworkUI.NetworkMenu networkMenu = new NetworkUI.NetworkMenu();
      networkMenu.Items.Add((IItem) new EmptySpace(12));
      int index;
      // Types is null when the packet listed no types; this loop then throws.
      for (index = 0; index < packet.Types.Count; ++index)
      {
        ushort type = packet.Types[index];
        ushort num;
        // Types without an explicit minimum use the packet's default.
        if (packet.Minimums == null || !packet.Minimums.TryGetValue(type, out num))
          num = (ushort) packet.DefaultMinimum;
        JObject jobject = new JObject()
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
        networkMenu.Items.Add((IItem) new HorizontalRow(new List<(IItem, int)>(3)
        {
          ((IItem) new ItemIcon(type, 45, 0.0f, -10f)
          {
            ShowTooltip = true
          }, 45),
          ((IItem) new Label(new LabelData(Locale.GetTypeTranslation(type)), -1, 3f, 0.0f), 150),
          ((IItem) new SliderInt("toolshop.edit", (int) num, 0, 100, 390, 30)
          {
            NumberSide = SliderInt.ENumberSide.Right,
            NumberWidth = 35,
            SliderPayload = jobject
          }, 400),
          ((IItem) new ButtonCallback("toolshop.reset", new LabelData(Locale.GetTranslation("general.reset")), -1, 30, ButtonCallback.EOnClickActions.SendBackSlider, (JToken) jobject), 100)
        }, -1, 0.0f, 0.0f, 4f));
      }
      networkMenu.Spawn((RectTransform) this.OnGUIBounds, out float _);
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
      // Children are destroyed from last to first.
      for (int childCount = ((Transform) this.OnGUIBounds).childCount - 1; childCount >= 0; --childCount)
        UnityEngine.Object.Destroy((UnityEngine.Object) ((Component) ((Transform) this.OnGUIBounds).GetChild(childCount)).gameObject);
    }

    public void ClosePopup() => ManagementObject.ClosePopup(true);

    /// <summary>
    /// Called from the network layer; only stores the packet, and Update builds the UI on the main
    /// loop.
    /// </summary>
    public static void SetData(ByteReader data)
    {
      if (!PopupToolShop.RequestedColonyGroupID.HasValue)
        return;
      // Read order must match the server: group ID, default minimum, minimum count and pairs, type
      // count and types.
      int num1 = (int) data.ReadVariableInt();
      int valueOrDefault = PopupToolShop.RequestedColonyGroupID.GetValueOrDefault();
      if (num1 != valueOrDefault)
        return;
      PopupToolShop.Packet packet = new PopupToolShop.Packet()
      {
        ColonyGroupID = num1,
        DefaultMinimum = (int) data.ReadVariableInt()
      };
      int num2 = (int) data.ReadVariableInt();
      // A count of zero leaves Minimums null.
      if (num2 > 0)
      {
        packet.Minimums = new Dictionary<ushort, ushort>(num2);
        for (int index = 0; index < num2; ++index)
          packet.Minimums[data.ReadVariableUShort()] = data.ReadVariableUShort();
      }
      int num3 = (int) data.ReadVariableInt();
      if (num3 > 0)
      {
        packet.Types = new StructList<ushort>(num3);
        for (int index = 0; index < num3; ++index)
          packet.Types.AddNoResize(data.ReadVariableUShort());
      }
      PopupToolShop.ReceivedData = new PopupToolShop.Packet?(packet);
      PopupToolShop.ReceivedDataProcessed = false;
    }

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
