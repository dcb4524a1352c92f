/*
 * Fixes the client's builtin block types to known indices. Names lists them in registration order,
 * Indices repeats each position as a compile-time constant, and Types holds the few that the code
 * handles as objects. After the server has registered its types, ReadTypes compares every name
 * with the index the registry reports and logs a warning for each mismatch, then fills Types from
 * the registry. Names and Indices must change together: a name added to one and not the other is
 * not caught at compile time, and only the warning in ReadTypes shows it.
 */
namespace BlockTypes
{
	/// <summary>
	/// The types the client's code names. The server registers them first, each at the index Indices gives it, in
	/// the order of Names (0 air, 1 bedrock: what World.TryGetTypeAt reports below y = 0); further types follow.
	/// </summary>
	public static class BuiltinBlocks
	{
		/// <summary>
		/// Type names by index; Names[i] is registered at index i.
		/// </summary>
		public static readonly string[] Names =
		{
			"air", "bedrock", "water", "missingerror", "erroridle", "commandtool", "bannertool", "banner", "merchanthub",
			"trader", "points", "torch", "torchxp", "torchxn", "torchyp", "torchzp", "torchzn", "bed", "bedxp", "bedxn",
			"bedzp", "bedzn", "candle", "firewood", "copperingot", "leadingot", "copperarrow", "crossbowbolt", "slingbullet",
			"chestmakerxp", "chestmakerxn", "chestmakerzp", "chestmakerzn", "gliderxp", "gliderxn", "gliderzp", "gliderzn",
			"guardhandcannonnightjobxp", "guardhandcannonnightjobxn", "guardhandcannonnightjobzp", "guardhandcannonnightjobzn",
			"printingpressxp", "printingpressxn", "printingpresszp", "printingpresszn", "statisticsboardxp", "statisticsboardxn",
			"statisticsboardzp", "statisticsboardzn", "tabulatorxp", "tabulatorxn", "tabulatorzp", "tabulatorzn", "tinkerertablexp",
			"tinkerertablexn", "tinkerertablezp", "tinkerertablezn", "trapfixerxp", "trapfixerxn", "trapfixerzp", "trapfixerzn"
		};

		/// <summary>
		/// These are constants, so they can serve as switch labels and need no lookup. Each value
		/// must equal the position of the same name in Names; for example torchxp is 12 because
		/// Names[12] is "torchxp". The last one, trapfixerzn = 60, matches the 61 entries of Names.
		/// </summary>
		public static class Indices
		{
			public const ushort air = 0;
			public const ushort bedrock = 1;
			public const ushort water = 2;
			public const ushort missingerror = 3;
			public const ushort erroridle = 4;
			public const ushort commandtool = 5;
			public const ushort bannertool = 6;
			public const ushort banner = 7;
			public const ushort merchanthub = 8;
			public const ushort trader = 9;
			public const ushort points = 10;
			public const ushort torch = 11;
			public const ushort torchxp = 12;
			public const ushort torchxn = 13;
			public const ushort torchyp = 14;
			public const ushort torchzp = 15;
			public const ushort torchzn = 16;
			public const ushort bed = 17;
			public const ushort bedxp = 18;
			public const ushort bedxn = 19;
			public const ushort bedzp = 20;
			public const ushort bedzn = 21;
			public const ushort candle = 22;
			public const ushort firewood = 23;
			public const ushort copperingot = 24;
			public const ushort leadingot = 25;
			public const ushort copperarrow = 26;
			public const ushort crossbowbolt = 27;
			public const ushort slingbullet = 28;
			public const ushort chestmakerxp = 29;
			public const ushort chestmakerxn = 30;
			public const ushort chestmakerzp = 31;
			public const ushort chestmakerzn = 32;
			public const ushort gliderxp = 33;
			public const ushort gliderxn = 34;
			public const ushort gliderzp = 35;
			public const ushort gliderzn = 36;
			public const ushort guardhandcannonnightjobxp = 37;
			public const ushort guardhandcannonnightjobxn = 38;
			public const ushort guardhandcannonnightjobzp = 39;
			public const ushort guardhandcannonnightjobzn = 40;
			public const ushort printingpressxp = 41;
			public const ushort printingpressxn = 42;
			public const ushort printingpresszp = 43;
			public const ushort printingpresszn = 44;
			public const ushort statisticsboardxp = 45;
			public const ushort statisticsboardxn = 46;
			public const ushort statisticsboardzp = 47;
			public const ushort statisticsboardzn = 48;
			public const ushort tabulatorxp = 49;
			public const ushort tabulatorxn = 50;
			public const ushort tabulatorzp = 51;
			public const ushort tabulatorzn = 52;
			public const ushort tinkerertablexp = 53;
			public const ushort tinkerertablexn = 54;
			public const ushort tinkerertablezp = 55;
			public const ushort tinkerertablezn = 56;
			public const ushort trapfixerxp = 57;
			public const ushort trapfixerxn = 58;
			public const ushort trapfixerzp = 59;
			public const ushort trapfixerzn = 60;
		}

		/// <summary>
		/// Registered types the code uses as objects; set by ReadTypes.
		/// </summary>
		public static class Types
		{
			/// <summary>
			/// Static fields start out null and stay so until ReadTypes runs, so code that reads
			/// them earlier gets null.
			/// </summary>
			public static ItemTypes.ItemType missingerror;
			public static ItemTypes.ItemType commandtool;
			public static ItemTypes.ItemType banner;
			public static ItemTypes.ItemType merchanthub;
		}

		/// <summary>
		/// Runs once all types are registered: checks that each builtin name sits at its index and fills Types.
		/// </summary>
		public static void ReadTypes()
		{
			// The counter is a ushort to match the registry's index type, and the 61 names fit
			// well within its range.
			for (ushort i = 0; i < Names.Length; i++)
			{
				// A missing name and a name registered at another index give the same warning, and
				// neither stops the loop or the lookups below.
				if (!ItemTypes.IndexLookup.TryGetIndex(Names[i], out ushort index) || index != i)
				{
					Welremex.Log.WriteWarning($"Builtin type '{Names[i]}' is not registered at index {i}");
				}
			}
			// These fetch by the constant index, not by name, so if the check above warned, a
			// field holds whatever TryGetType gives for that index.
			ItemTypes.TryGetType(Indices.missingerror, out Types.missingerror);
			ItemTypes.TryGetType(Indices.commandtool, out Types.commandtool);
			ItemTypes.TryGetType(Indices.banner, out Types.banner);
			ItemTypes.TryGetType(Indices.merchanthub, out Types.merchanthub);
		}
	}
}
