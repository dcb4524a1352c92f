using Welremex;

/// <summary>
/// Identifies a colony; a struct so "no colony" is a null ColonyID?.
/// </summary>
public struct ColonyID
{
	public int Value;

	public ColonyID(int value)
	{
		Value = value;
	}

	public static bool operator ==(ColonyID a, ColonyID b) => a.Value == b.Value;

	public static bool operator !=(ColonyID a, ColonyID b) => a.Value != b.Value;

	public override bool Equals(object obj) => obj is ColonyID other && other.Value == Value;

	public override int GetHashCode() => Value;
}

/// <summary>
/// The client's view of one colony, as WorldContext.ReceiveColonyData gets it from the server.
/// </summary>
public class Colony
{
	public class Banner
	{
		public Vector3Int Position { get; }

		public Banner(Vector3Int position)
		{
			Position = position;
		}
	}

	public ColonyID ColonyID { get; }
	public string Name { get; private set; }
	public ColonySurvival.Client.UI.Ingame.ColonyGroupID ColonyGroupID { get; private set; }
	public bool IsMainColony { get; private set; }
	public TimeManager.GameTimeSpan CreationDate { get; private set; }
	public int BedCount { get; set; }
	public int NPCCount { get; set; }
	public int UnemployedNPCCount { get; set; }
	public float ThreatLevel { get; set; }
	public bool InSiegeMode { get; set; }

	/// <summary>
	/// Banner markers BannerRenderer draws; null once disposed.
	/// </summary>
	public Banner[] Banners { get; private set; }

	/// <summary>
	/// The colony's group, once that group has been received.
	/// </summary>
	public ColonyGroup ColonyGroup => GameManager.WorldContext.GetColony(ColonyGroupID);

	/// <summary>
	/// Whole game days from the colony's creation to now.
	/// </summary>
	public int CreationDaysSince => TimeManager.GameTimeSpan.FromGameTicks(GameManager.WorldContext.Time.TicksNow).TotalDayCount - CreationDate.TotalDayCount;

	public Colony(ColonyID colonyID, ByteReader data)
	{
		ColonyID = colonyID;
		ReceiveData(data);
	}

	/// <summary>
	/// Wire form: name (string), group id (var int), is main colony (bool), creation date (var long, game ticks),
	/// bed count, NPC count, unemployed NPC count (var ints), threat (f32), in siege (bool), banner count (var int)
	/// and each banner's position (three var ints).
	/// </summary>
	public void ReceiveData(ByteReader data)
	{
		Name = data.ReadString();
		ColonyGroupID = new ColonySurvival.Client.UI.Ingame.ColonyGroupID(data.ReadVariableInt());
		IsMainColony = data.ReadBool();
		CreationDate = TimeManager.GameTimeSpan.FromGameTicks(data.ReadVariableLong());
		BedCount = data.ReadVariableInt();
		NPCCount = data.ReadVariableInt();
		UnemployedNPCCount = data.ReadVariableInt();
		ThreatLevel = data.ReadF32();
		InSiegeMode = data.ReadBool();
		Banner[] banners = new Banner[data.ReadVariableInt()];
		for (int i = 0; i < banners.Length; i++)
		{
			banners[i] = new Banner(data.ReadVariableVector3Int());
		}
		Banners = banners;
	}

	public void DisposeBannerMarkers()
	{
		Banners = null;
	}
}
