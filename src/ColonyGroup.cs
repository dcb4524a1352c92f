using System.Collections.Generic;
using ColonySurvival.Client.UI.Ingame;
using UnityEngine;
using Welremex;
using Welremex.Collections;

/// <summary>
/// The client's view of a colony group: colonies sharing one stockpile, points, science and notifications.
/// </summary>
public class ColonyGroup
{
	/// <summary>
	/// Researchables the group may see (by ScienceKey.Index) and those it completed; DataVersion rises on each change.
	/// </summary>
	public struct ScienceState
	{
		public bool[] ScienceMask;
		public HashSet<Client.Science.ScienceKey> Completed;
		public int DataVersion;
	}

	/// <summary>
	/// One notification; ExpiresAt is infinite for one that stays until the server clears it.
	/// </summary>
	public class Notification
	{
		public Shared.Notifications.NotificationID ID;
		public string Text;
		public double ExpiresAt;

		public void OnGUI()
		{
			GUILayout.Label(Text);
		}
	}

	public struct NotificationState
	{
		public StructList<Notification> Notifications;

		public void DeleteFromServer(Shared.Notifications.NotificationID id)
		{
			for (int i = Notifications.Count - 1; i >= 0; i--)
			{
				if (Notifications[i].ID.ID == id.ID)
				{
					Notifications.RemoveAt(i);
				}
			}
		}
	}

	public ColonyGroupID ColonyGroupID { get; }
	public Stockpile Stockpile { get; } = new Stockpile();
	public StructList<ColonyID> Colonies;
	public ScienceState ScienceData;
	public NotificationState Notifications;
	public long ColonyPoints { get; set; }
	public long ColonyPointsCap { get; set; }
	public int SanctityPoints { get; set; }
	public int SanctityPointsCap { get; set; }
	public int ColonistCap { get; set; }
	public int BuilderVoxelLimit { get; set; }
	public int DiggerVoxelLimit { get; set; }
	public int BannerSafeRadius { get; set; }

	/// <summary>
	/// The group's main colony, if received; null otherwise.
	/// </summary>
	public Colony MainColony
	{
		get
		{
			for (int i = 0; i < Colonies.Count; i++)
			{
				Colony colony = GameManager.WorldContext.GetColony(Colonies[i]);
				if (colony != null && colony.IsMainColony)
				{
					return colony;
				}
			}
			return null;
		}
	}

	public int CreationDaysSince => MainColony?.CreationDaysSince ?? 0;

	public ColonyGroup(ColonyGroupID colonyGroupID, ByteReader data)
	{
		ColonyGroupID = colonyGroupID;
		Colonies = new StructList<ColonyID>(4);
		Notifications.Notifications = new StructList<Notification>(4);
		RefreshData(data);
	}

	/// <summary>
	/// Wire form: colony count and ids (var ints); colony points, points cap (var longs); sanctity points, sanctity
	/// cap, colonist cap, builder and digger voxel limits, banner safe radius (var ints); stockpile entry count (var
	/// int) and its (type var ushort, amount var uint) pairs; science mask length (var int) and its bools; completed
	/// count (var int) and its keys (var uint).
	/// </summary>
	public void RefreshData(ByteReader data)
	{
		Colonies.Clear();
		for (int count = data.ReadVariableInt(); count > 0; count--)
		{
			Colonies.Add(new ColonyID(data.ReadVariableInt()));
		}
		ColonyPoints = data.ReadVariableLong();
		ColonyPointsCap = data.ReadVariableLong();
		SanctityPoints = data.ReadVariableInt();
		SanctityPointsCap = data.ReadVariableInt();
		ColonistCap = data.ReadVariableInt();
		BuilderVoxelLimit = data.ReadVariableInt();
		DiggerVoxelLimit = data.ReadVariableInt();
		BannerSafeRadius = data.ReadVariableInt();
		Stockpile.LoadFromBytes(data, data.ReadVariableInt());
		bool[] mask = new bool[data.ReadVariableInt()];
		for (int i = 0; i < mask.Length; i++)
		{
			mask[i] = data.ReadBool();
		}
		var completed = new HashSet<Client.Science.ScienceKey>();
		for (int count = data.ReadVariableInt(); count > 0; count--)
		{
			completed.Add(new Client.Science.ScienceKey(data.ReadVariableUInt()));
		}
		ScienceData.ScienceMask = mask;
		ScienceData.Completed = completed;
		ScienceData.DataVersion++;
		Crafting.UnlockResearched(this);
		// The crafting grid and the crafting limits show what the stockpile and the research allow.
		InventoryCraftingMenu.SetDirty();
		PopupCraftingLimit.SetDirty();
	}

	/// <summary>
	/// Replaces the notifications. Wire form: count (var int), then per notification its id (var int), text
	/// (string) and lifetime in seconds (f32, 0 for "until cleared").
	/// </summary>
	public void ReceiveFullNotifications(ByteReader data)
	{
		Notifications.Notifications.Clear();
		for (int count = data.ReadVariableInt(); count > 0; count--)
		{
			var notification = new Notification
			{
				ID = new Shared.Notifications.NotificationID(data.ReadVariableInt()),
				Text = data.ReadString()
			};
			float lifetime = data.ReadF32();
			notification.ExpiresAt = lifetime > 0f ? Welremex.Time.SecondsSinceStartDouble + lifetime : double.PositiveInfinity;
			Notifications.Notifications.Add(notification);
		}
	}

	/// <summary>
	/// Per frame for the active group: drops notifications whose lifetime ran out.
	/// </summary>
	public void Update()
	{
		double now = Welremex.Time.SecondsSinceStartDouble;
		for (int i = Notifications.Notifications.Count - 1; i >= 0; i--)
		{
			if (Notifications.Notifications[i].ExpiresAt <= now)
			{
				Notifications.Notifications.RemoveAt(i);
			}
		}
	}
}
