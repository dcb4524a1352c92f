using System.Collections.Generic;
using Welremex;

namespace Shared.Stats
{
	/// <summary>
	/// One series: a start value and per-sample deltas; the plotted value is the running sum.
	/// </summary>
	public class GraphItem
	{
		/// <summary>
		/// Most samples a series has; the graph gives each an equal column.
		/// </summary>
		public const int GraphItemCapacity = 100;

		public int StartSituation;
		public List<int> Samples = new List<int>();

		public int SampleCount => Samples.Count;

		/// <summary>
		/// True when any sample moves the value.
		/// </summary>
		public bool HasChanged => Samples.Exists(delta => delta != 0);

		/// <summary>
		/// Lowest and highest running value (the start included), the last one, and the sum of the deltas.
		/// </summary>
		public void GetData(out int minimum, out int maximum, out int lastSample, out int sum)
		{
			int value = StartSituation;
			minimum = maximum = value;
			sum = 0;
			foreach (int delta in Samples)
			{
				value += delta;
				sum += delta;
				if (value < minimum)
				{
					minimum = value;
				}
				if (value > maximum)
				{
					maximum = value;
				}
			}
			lastSample = value;
		}

		public int GetLastDataEntry()
		{
			int value = StartSituation;
			foreach (int delta in Samples)
			{
				value += delta;
			}
			return value;
		}

		/// <summary>
		/// Start, count, then the deltas, all variable-length ints.
		/// </summary>
		public void Deserialize(ByteReader reader)
		{
			StartSituation = reader.ReadVariableInt();
			int count = reader.ReadVariableInt();
			Samples.Clear();
			for (int i = 0; i < count; i++)
			{
				Samples.Add(reader.ReadVariableInt());
			}
		}
	}

	/// <summary>
	/// A statistics board's answer to RequestStats: the kinds of statistics, and for the requested kind and time
	/// period the sample times and one series per entry.
	/// </summary>
	public class SharedStatisticsData
	{
		readonly List<DataDefinition> statisticTypes = new List<DataDefinition>();
		public IReadOnlyList<DataDefinition> StatisticTypes => statisticTypes;
		public List<DataEntry> Entries = new List<DataEntry>();
		public TimePeriod ActiveTimePeriod = new TimePeriod();
		public int RequestUpdateIntervalMS = 10000;

		/// <summary>
		/// Interval, the kinds (count, then each), the period's times, the entries (count, then each).
		/// </summary>
		public void Deserialize(ByteReader reader)
		{
			RequestUpdateIntervalMS = reader.ReadVariableInt();
			int typeCount = reader.ReadVariableInt();
			statisticTypes.Clear();
			for (int i = 0; i < typeCount; i++)
			{
				statisticTypes.Add(new DataDefinition
				{
					UniqueKey = new DataDefinition.StatisticKey { Key = reader.ReadString() },
					LocalizationKey = reader.ReadString(),
					ScaleType = (DataDefinition.EScaleType)reader.ReadU8(),
					ShownIntegerType = (DataDefinition.EShownIntegerType)reader.ReadU8(),
					SortType = (DataDefinition.EGraphSortType)reader.ReadU8(),
					OnlyShowChanged = reader.ReadBool(),
				});
			}
			ActiveTimePeriod.Times.Deserialize(reader);
			int entryCount = reader.ReadVariableInt();
			Entries.Clear();
			for (int i = 0; i < entryCount; i++)
			{
				var entry = new DataEntry
				{
					LocalizationKey = reader.ReadOptionalString(),
					FilterItemType = reader.ReadVariableUShort(),
					IconType = reader.ReadVariableUShort(),
					UniqueHighlightData = reader.ReadVariableUShort(),
				};
				entry.GraphItem.Deserialize(reader);
				Entries.Add(entry);
			}
		}

		/// <summary>
		/// The sample times of the period, in game minutes (1440 a day), as a series.
		/// </summary>
		public class TimePeriod
		{
			public GraphItem Times = new GraphItem();
		}

		public class DataDefinition
		{
			public enum EScaleType : byte
			{
				Linear,
				Log,
			}

			/// <summary>
			/// The number shown beside a series.
			/// </summary>
			public enum EShownIntegerType : byte
			{
				NormalLastSample,
				DeltasSum,
			}

			public enum EGraphSortType : byte
			{
				NormalMaximum,
				DeltasSum,
			}

			public struct StatisticKey
			{
				public string Key;
			}

			public StatisticKey UniqueKey;
			public string LocalizationKey;
			public EScaleType ScaleType;
			public EShownIntegerType ShownIntegerType;
			public EGraphSortType SortType;
			public bool OnlyShowChanged;
		}

		public class DataEntry
		{
			/// <summary>
			/// Label key for entries that aren't an item; null for items.
			/// </summary>
			public string LocalizationKey;
			/// <summary>
			/// The item the entry is about, 0 for none.
			/// </summary>
			public ushort FilterItemType;
			public ushort IconType;
			public ushort UniqueHighlightData;
			public GraphItem GraphItem = new GraphItem();
		}
	}
}
