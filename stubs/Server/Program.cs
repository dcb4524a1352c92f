// Game-server stand-in: a loopback TCP server in the client's wire format, enough for the client's own code to connect, load and play.
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Newtonsoft.Json;
using Shared;
using Shared.Networking;
using Shared.Options;
using Welremex;

namespace ServerStandIn
{
	/// <summary>
	/// Started as `colonyserver.x86_64 -batchmode -nographics +server.config &lt;path&gt;`: reads that
	/// ServerLaunchArguments JSON, listens on 127.0.0.1 at its SinglePlayerPort for one client (holding the server lock), and exits when the
	/// client leaves or disconnects, or the parent process is gone. Logs to gamedata/logs/server/.
	/// </summary>
	public static class Program
	{
		static StreamWriter log;
		static TCPWrapper client;
		static Content world;
		static string folder, seed;
		static int port;
		static readonly Stopwatch clock = Stopwatch.StartNew();

		public static int Main(string[] args)
		{
			int at = Array.IndexOf(args, "+server.config");
			if (at < 0 || at + 1 >= args.Length)
			{
				Console.Error.WriteLine("usage: colonyserver.x86_64 [-batchmode -nographics] +server.config <path>");
				return 2;
			}
			string logPath = $"gamedata/logs/server/{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.txt";
			Directory.CreateDirectory(Path.GetDirectoryName(logPath));
			log = new StreamWriter(logPath, true) { AutoFlush = true };
			// Held while the server runs: GameManager.StartServer refuses to start a second one.
			Directory.CreateDirectory("gamedata/savegames");
			using FileStream serverLock = File.Open("gamedata/savegames/serverLock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
			var options = JsonConvert.DeserializeObject<ServerLaunchArguments>(File.ReadAllText(args[at + 1]));
			port = options.AutoLaunchArguments.SinglePlayerPort;
			int parent = options.AutoLaunchArguments.ParentProcessID;
			// A new world saves its seed; a loaded one is made again from its saved seed.
			string name = options.GetWorldName();
			folder = name == null ? null : "gamedata/savegames/" + name;
			seed = options.NewOptions?.Seed ?? (folder == null ? null : WorldSave.LoadSeed(folder)) ?? name;
			world = new Content(seed);
			SaveWorld();
			Log($"World '{name}', surface at y = {world.Surface}; parent process {parent}");

			var listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			Log($"Listening on 127.0.0.1:{port}");
			while (!listener.Pending())
			{
				if (!ParentAlive(parent))
				{
					return 0;
				}
				Thread.Sleep(20);
			}
			Socket socket = listener.AcceptSocket();
			listener.Stop();
			socket.NoDelay = true;
			client = FromAccepted(socket);
			Log($"Client connected from {socket.RemoteEndPoint}");

			double nextSecond = 0;
			bool playing = false;
			while (true)
			{
				TCPWrapper.ESocketReadResult result = client.TryReadPacket(out ByteBuilder data);
				if (result == TCPWrapper.ESocketReadResult.Disconnected)
				{
					Log("Connection closed");
					SaveWorld();
					return 0;
				}
				if (result == TCPWrapper.ESocketReadResult.Success)
				{
					using (data)
					using (ByteReader reader = ByteReader.Get(data.Array, 0, data.Length))
					{
						if (!Handle(reader, ref playing))
						{
							SaveWorld();
							client.Close();
							return 0;
						}
					}
					continue;
				}
				if (clock.Elapsed.TotalSeconds >= nextSecond)
				{
					nextSecond = clock.Elapsed.TotalSeconds + 1;
					if (!ParentAlive(parent))
					{
						return 0;
					}
					if (playing)
					{
						SendHeartbeat();
					}
				}
				Thread.Sleep(5);
			}
		}

		/// <summary>
		/// Answers one client message; false when the client leaves.
		/// </summary>
		static bool Handle(ByteReader reader, ref bool playing)
		{
			var type = (ServerMessageType)reader.ReadU8();
			switch (type)
			{
				case ServerMessageType.Login:
					Log($"Login: version {reader.ReadU8()}.{reader.ReadU8()}.{reader.ReadU8()}, id {reader.ReadU64()}, password of {reader.ReadString().Length} characters");
					VersionTracker.Version version = VersionTrackerClient.CurrentVersion;
					Send(ClientMessageType.ConnectionHandshake, b =>
					{
						b.Write((int)version.Major);
						b.Write((int)version.Minor);
						b.Write((int)version.Build);
						b.Write(false); // no ticket required
					});
					break;
				case ServerMessageType.AuthTicket:
					Log($"Auth ticket of {reader.ReadS32()} bytes; accepted");
					Send(ClientMessageType.ConnectionAccepted, b =>
					{
						b.Write(0UL);
						b.Write(0x7F000001u);
						b.Write((ushort)port);
					});
					SendLoadingData();
					break;
				case ServerMessageType.FileTableRequestIDs:
					Log($"Client asks for {reader.ReadVariableInt()} files; the table is empty");
					SendPlayer();
					playing = true;
					break;
				case ServerMessageType.RequestChunks:
					SendChunks(reader);
					break;
				case ServerMessageType.ChangeBlock:
					// Every change is granted, with no items handed back; the terrain stays as generated.
					Log($"ChangeBlock: {reader.Length - 1} bytes");
					Send(ClientMessageType.MakeBlockResult, b =>
					{
						b.Write(true);
						b.Write(0);
					});
					break;
				case ServerMessageType.Disconnect:
					Log("Client disconnected");
					return false;
				case ServerMessageType.ItemManagement:
					AcknowledgeItemManagement(reader);
					break;
				case ServerMessageType.ColonyBlockEntitySettingRequest:
					AnswerBlockEntitySetting(reader);
					break;
				default:
					Log($"{type}: {reader.Length - 1} bytes");
					break;
			}
			return true;
		}

		/// <summary>
		/// What the client reads before its file table completes: settings, terrain materials, item types, NPC types,
		/// recipes, audio and the (empty) file table. The materials come before the types: registering a type looks up
		/// its materials.
		/// </summary>
		static void SendLoadingData()
		{
			SendCompressed(ClientMessageType.ServerSettings, b => b.Write("{\"BuildDistance\":10,\"Gravity\":9.81,\"JumpPower\":5,\"JumpCooldown\":0.3,\"MovePower\":5,"
				+ "\"MovePowerCrouch\":2,\"MovePowerSprint\":8,\"FlySpeedBase\":10,\"FlySpeedBoost\":30,\"FlySpeedSlower\":3,\"FootStepCooldown\":0.4,"
				+ "\"FallDamageSafeSpeed\":15,\"FallDamageBaseDamage\":5,\"FallDamagePerUnit\":2,"
				+ "\"Water\":{\"FoamAmount\":0.8,\"DeepWater\":6,\"FoamSpeed\":0.5,\"FoamScale\":7,\"FoamCutoff\":0.2,\"FoamColor\":[0.9,0.9,1,1],"
				+ "\"RippleSpeed\":1,\"RippleScale\":7,\"RippleDissolve\":7,\"RippleSpecular\":[1,1,1,1],\"RippleColor\":[0.3,0.5,0.8,1],"
				+ "\"WaterColor\":[0.2,0.4,0.7,1],\"WaterAlphaStart\":0.02,\"WaterSpecularColor\":[0.5,0.5,0.5,1],"
				+ "\"WaterOneMinusReflectivity\":0.3,\"WaterSmoothness\":0.3,\"DeepWaterColor\":[0.1,0.2,0.5,1]}}"));
			Send(ClientMessageType.TerrainMaterials, Content.WriteTerrainMaterials);
			SendCompressed(ClientMessageType.ItemTypes, Content.WriteItemTypes);
			SendCompressed(ClientMessageType.NPCTypes, Content.WriteNPCTypes);
			SendCompressed(ClientMessageType.Recipes, Content.WriteRecipes);
			SendCompressed(ClientMessageType.AudioMapping, b => b.Write("{\"Entries\":{},\"AudioNameMapping\":{},\"AmbientEntries\":[]}"));
			SendCompressed(ClientMessageType.FileTable, b => b.WriteVariable(0));
			Log("Sent the loading data and the file table");
		}

		/// <summary>
		/// The player stands on the surface at the origin, with an empty inventory and no colony.
		/// </summary>
		static void SendPlayer()
		{
			Send(ClientMessageType.PlayerPosition, b =>
			{
				b.Write(new UnityEngine.Vector3(0.5f, world.Surface + 1, 0.5f));
				b.Write(false);
			});
			Send(ClientMessageType.Inventory, b =>
			{
				for (int i = 0; i <= Inventory.SIZE; i++)
				{
					b.WriteVariable(0);
					b.WriteVariable(0);
				}
			});
			Send(ClientMessageType.ColonyData, b => b.WriteVariable(0));
			SendHeartbeat();
			Log("Sent the player's position, inventory and colony");
		}

		/// <summary>
		/// The world's save: its seed in world.sqlite3 in its folder (none for a launch without a world name).
		/// </summary>
		static void SaveWorld()
		{
			if (folder != null)
			{
				WorldSave.Save(folder, seed);
				Log($"Saved the world in {folder}");
			}
		}

		/// <summary>
		/// An inventory or stockpile change the client made; the stand-in keeps no inventory, it logs the change and
		/// acknowledges its action id.
		/// </summary>
		static void AcknowledgeItemManagement(ByteReader reader)
		{
			uint recipe = reader.ReadVariableUInt();
			int count = reader.ReadVariableInt(); // the source index, a craft count for MadeRecipe
			for (int field = 0; field < 5; field++) // source item, goal index and item
			{
				reader.ReadVariableUInt();
			}
			uint action = reader.ReadVariableUInt();
			reader.ReadVariableUInt(); // the action item
			reader.ReadVariableUInt();
			Log($"ItemManagement {(ItemManagementAction.EAction)reader.ReadVariableInt()}: recipe {recipe}, source index {count}, action {action}");
			Send(ClientMessageType.ItemManagementAcknowledged, b => b.WriteVariable(action));
		}

		/// <summary>
		/// Answers a request for a job's crafting settings with as many settings groups as asked for, each of the recipes'
		/// defaults, and no tool; other setting changes are logged.
		/// </summary>
		static void AnswerBlockEntitySetting(ByteReader reader)
		{
			var setting = (ClientBlockEntitySetting)reader.ReadU8();
			Log($"ColonyBlockEntitySettingRequest {setting}");
			if (setting != ClientBlockEntitySetting.RequestTypes)
			{
				return;
			}
			int group = reader.ReadVariableInt();
			ushort npcType = reader.ReadVariableUShort();
			byte job = reader.ReadU8(); // the job's position follows (0) or its area's index (1)
			Vector3Int position = job == 0 ? reader.ReadVector3Int() : default;
			int area = job == 0 ? 0 : reader.ReadVariableInt();
			int groups = reader.ReadVariableInt();
			Send(ClientMessageType.CraftingLimitGroupID, b =>
			{
				b.Write(true);
				b.WriteVariable(groups); // each group: no limits, no priorities set
				for (int i = 0; i < groups; i++)
				{
					b.WriteVariable(0);
					b.WriteVariable(0);
				}
				b.WriteVariable(0); // the first selected
				b.WriteVariable(group);
				b.WriteVariable(npcType);
				b.Write(job);
				if (job == 0)
				{
					b.Write(position);
				}
				else
				{
					b.WriteVariable(area);
				}
				b.Write(false); // no tool
			});
		}

		/// <summary>
		/// Server time, game time (ticks from 08:00 of the first day, one game second a second), time scale, flight allowed.
		/// </summary>
		static void SendHeartbeat() => Send(ClientMessageType.Heartbeat, b =>
		{
			b.Write((DateTime.UtcNow - DateTime.UnixEpoch).TotalSeconds);
			b.WriteVariable(TimeSpan.FromHours(8).Ticks + clock.Elapsed.Ticks);
			b.WriteVariable(1);
			b.Write(true);
		});

		/// <summary>
		/// A request is the area's origin and the chunks' indices in the 8x8x8 area (64 x + 8 y + z) as
		/// differences, ended by -1; all come back in one chunk batch.
		/// </summary>
		static void SendChunks(ByteReader message)
		{
			int count = 0;
			using (ByteReader reader = message.ReadCompressed())
			using (ByteBuilder batch = ByteBuilder.Get())
			using (ByteBuilder chunk = ByteBuilder.Get())
			{
				Vector3Int area = reader.ReadChunkPosition();
				for (int index = 0, delta; (delta = reader.ReadVariableInt()) != -1; count++)
				{
					index += delta;
					chunk.SetLength(0);
					world.WriteChunk(chunk, new Vector3Int(area.x + index / 64 * 16, area.y + index / 8 % 8 * 16, area.z + index % 8 * 16));
					batch.WriteVariable(chunk.Length);
					batch.Write(chunk.Array, 0, chunk.Length);
				}
				batch.WriteVariable(0);
				Send(ClientMessageType.ChunkMeta, b => b.WriteCompressed(batch));
				Log($"Sent {count} chunks of area {area}");
			}
		}

		static void Send(ClientMessageType type, Action<ByteBuilder> write)
		{
			using ByteBuilder b = ByteBuilder.Get();
			b.Write(type);
			write(b);
			client.TrySendPacket(b.Array, b.Length);
		}

		static void SendCompressed(ClientMessageType type, Action<ByteBuilder> write) => Send(type, b =>
		{
			using ByteBuilder inner = ByteBuilder.Get();
			write(inner);
			b.WriteCompressed(inner);
		});

		static bool ParentAlive(int id)
		{
			if (id == 0)
			{
				return true;
			}
			try
			{
				using Process parent = Process.GetProcessById(id);
				if (!parent.HasExited)
				{
					return true;
				}
			}
			catch (ArgumentException)
			{
			}
			Log($"Parent process {id} is gone");
			return false;
		}

		/// <summary>
		/// Wraps the connection the listener accepted in the client's own framing.
		/// </summary>
		static TCPWrapper FromAccepted(Socket accepted)
		{
			var tcp = new TCPWrapper();
			typeof(TCPWrapper).GetField("socket", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(tcp, accepted);
			return tcp;
		}

		static void Log(string text) => log.WriteLine($"[{DateTime.Now:HH:mm:ss}] {text}");
	}
}
