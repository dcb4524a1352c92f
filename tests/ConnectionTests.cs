using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using ModLoader.Helpers;
using NPC;
using Scenes.ConnectionScreen;
using Shared;
using Shared.Networking;
using Shared.Options;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering.PostProcessing;
using Welremex;
using Xunit;

public class ConnectionTests
{
	/// <summary>Exceptions logged from any thread.</summary>
	static readonly ConcurrentQueue<string> exceptions = new ConcurrentQueue<string>();

	static ConnectionTests()
	{
		UnityEngine.Application.logMessageReceivedThreaded += (text, stack, type) =>
		{
			if (type == LogType.Exception)
			{
				exceptions.Enqueue(text + "\n" + stack);
			}
		};
	}

	static void AssertNoException()
	{
		Assert.True(exceptions.IsEmpty, string.Join("\n", exceptions));
	}

	/// <summary>
	/// What the start and the main menu scene do before a connection: the player's start-up objects, started
	/// by the frame loop with the settings the game ships, and the main menu's
	/// OnMainMenuLoaded, which allocates the world and chunk queues, bakes the NPC mesh, reads the locale
	/// and releases an old connection, logging no exception.
	/// </summary>
	static void StartGameAtMainMenu()
	{
		if (GameManager.Instance == null)
		{
			PlayerStart.Boot();
		}
		Assert.True(FramesUntil(() => GameSceneManager.IsSplashOrMainMenu));
		exceptions.Clear();
		ModLoader.Callbacks.OnMainMenuLoaded.Invoke();
		AssertNoException();
	}

	static bool FramesUntil(Func<bool> done, double seconds = 60)
	{
		for (var clock = Stopwatch.StartNew(); !done(); EngineLoop.Frame())
		{
			if (clock.Elapsed.TotalSeconds > seconds)
			{
				return false;
			}
		}
		return true;
	}

	static bool ServerLockFree()
	{
		try
		{
			File.Open("gamedata/savegames/serverLock", FileMode.OpenOrCreate, FileAccess.Read, FileShare.None).Dispose();
			return true;
		}
		catch (IOException)
		{
			return false;
		}
	}

	/// <summary>
	/// Singleplayer from the main menu to the FirstPerson scene, with the scene's sky and main camera as it holds them.
	/// </summary>
	static GameObject EnterSingleplayerWorld()
	{
		StartGameAtMainMenu();
		GameManager.QueuedNewOptions = new NewWorldOptions { WorldName = "test", Seed = "test" };
		GameManager.QueuedHostOptions = new HostingSettingsData();
		GameManager.StartNetworking(EConnectionType.Singleplayer);
		Assert.True(FramesUntil(() => GameSceneManager.IsFirstPersonSceneLoaded), $"stuck in {ConnectionScreenManager.connectionState}");
		new GameObject("Sky", typeof(TOD_Sky)).AddComponent<Assets.Scripts.SkySettingsManager>();
		var camera = new GameObject("Main Camera", typeof(Camera));
		camera.AddComponent<WaterCamera>().ResolveMaterial = new Material(Shader.Find("Water"));
		return camera;
	}

	/// <summary>
	/// The FirstPerson scene's player: the body with its collider and controller, and on it the main camera with the
	/// mouse look, the controller that moves the body and the post-processing volume, fields set before Awake.
	/// </summary>
	static GameObject CreatePlayer(GameObject camera)
	{
		var player = new GameObject("Player");
		player.SetActive(false);
		var body = player.AddComponent<PlayerBody>();
		body.CharController = player.AddComponent<OpenCharacterController>();
		body.CharCollider = player.AddComponent<CapsuleCollider>();
		camera.transform.SetParent(player.transform, false);
		camera.AddComponent<SmoothMouseLook>();
		camera.AddComponent<PostProcessVolume>().profile.AddSettings<DepthOfField>();
		typeof(PlayerController).GetField("body", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(camera.AddComponent<PlayerController>(), body);
		body.CameraObject = camera.transform;
		player.SetActive(true);
		return player;
	}

	/// <summary>
	/// Back to the main menu; nothing may log an exception or an error on the way, and the server exits.
	/// </summary>
	static void ReloadToMainMenuCleanly()
	{
		var logged = new List<string>();
		UnityEngine.Application.LogCallback onLog = (text, stack, type) =>
		{
			if (type == LogType.Exception || type == LogType.Error)
			{
				logged.Add(text + "\n" + stack);
			}
		};
		UnityEngine.Application.logMessageReceived += onLog;
		bool loaded;
		try
		{
			GameManager.QueueReloadToMainMenu();
			loaded = FramesUntil(() => logged.Count > 0 || GameSceneManager.IsMainMenuLoaded);
		}
		finally
		{
			UnityEngine.Application.logMessageReceived -= onLog;
		}
		Assert.True(logged.Count == 0, string.Join("\n", logged));
		Assert.True(loaded);
		StartGameAtMainMenu();
		Assert.False(ClientWrapper.IsAlive);
		Assert.True(FramesUntil(ServerLockFree, 10), "the server did not exit");
	}

	[Fact]
	public void SingleplayerStartsTheServerLoadsTheWorldAndReceivesChunks()
	{
		// Twice in one process: the world with its chunks drawn, the body walked and an NPC placed, then back to the main menu.
		for (int round = 0; round < 2; round++)
		{
			GameObject camera = EnterSingleplayerWorld();
			GameObject player = CreatePlayer(camera);
			Vector3 position = ClientWrapper.ReceivedPosition.Value;
			var below = new Welremex.Vector3Int((int)position.x, (int)position.y - 1, (int)position.z);
			ushort type = 0;
			Assert.True(FramesUntil(() => GameManager.WorldContext.World.TryGetTypeAt(below, out type) && type != 0), "no chunk under the player");
			Assert.Equal("grass", ItemTypes.GetType(type).Name);
			Assert.False(ServerLockFree());
			Assert.True(FramesUntil(() => WorldRenderer.RootChunkRendererObject != null && WorldRenderer.RootChunkRendererObject.GetComponentsInChildren<MeshFilter>().Any(f => f.sharedMesh != null && f.sharedMesh.vertexCount > 0)), "no chunk mesh");

			// The Move action walks the body forward.
			Assert.True(FramesUntil(() => PlayerBody.IsLoaded));
			Vector3 start = player.transform.position;
			InputAction move = InputBehaviour.Instance.Actions.Player.Get().FindAction("MoveKeyboard");
			Assert.True(move.Raise(InputActionPhase.Performed, Vector2.up));
			Assert.True(FramesUntil(() => Vector3.Distance(player.transform.position, start) > 0.5f, 10), "the body did not move");
			move.Raise(InputActionPhase.Canceled, Vector2.zero);

			// An NPC type, then a stream placing one NPC of it, through the client's dispatch.
			using (ByteBuilder types = ByteBuilder.Get())
			{
				types.Write(ClientMessageType.NPCTypes);
				using (ByteBuilder settings = ByteBuilder.Get())
				{
					// No albedo, normal or special texture, and no mesh of its own: the baked base NPC mesh.
					for (int i = 0; i < 3; i++)
					{
						settings.WriteVariable(-1);
					}
					// One normal type, 1.
					settings.Write(1);
					settings.Write((ushort)1);
					settings.Write("colonist");
					settings.Write((byte)0);
					settings.Write(1f);
					settings.Write(new Color32(255, 0, 0, 255));
					settings.Write(new Color32(0, 0, 255, 255));
					settings.WriteVariable(-1);
					settings.Write(0f);
					types.WriteCompressed(settings);
				}
				using ByteReader reader = ByteReader.Get(types.Array, 0, types.Length);
				ClientWrapper.ProcessMessage(reader);
			}
			using (ByteBuilder stream = ByteBuilder.Get())
			{
				stream.Write(ClientMessageType.NPCStream);
				// Around the player: NPC 7 of type 1 (a whole-position record with its type), one block off; the end.
				stream.WriteVariable(new Welremex.Vector3Int(position));
				stream.Write((byte)2);
				stream.WriteVariable(1);
				stream.WriteVariable(7);
				stream.WriteVariable(new Welremex.Vector3Int(0, 0, 1));
				stream.Write((byte)(31 << 3));
				using ByteReader reader = ByteReader.Get(stream.Array, 0, stream.Length);
				ClientWrapper.ProcessMessage(reader);
			}
			Assert.True(NPCManager.Exists(new NPCID(7)));
			for (int i = 0; i < 10; i++)
			{
				EngineLoop.Frame();
			}
			AssertNoException();

			ReloadToMainMenuCleanly();
			FileInfo serverLog = new DirectoryInfo("gamedata/logs/server").GetFiles("*.txt").OrderBy(f => f.LastWriteTimeUtc).Last();
			Assert.Contains("PlayerUpdate", File.ReadAllText(serverLog.FullName));
			Assert.Contains("Client disconnected", File.ReadAllText(serverLog.FullName));
		}

		// Leaving right after the FirstPerson scene loaded, before any player body exists.
		EnterSingleplayerWorld();
		ReloadToMainMenuCleanly();
	}

	[Fact]
	public void LoginAnsweredWithAnOlderVersionIsRefused()
	{
		StartGameAtMainMenu();
		var listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		GameManager.QueuedServerIP = (IPEndPoint)listener.LocalEndpoint;
		try
		{
			GameManager.StartNetworking(EConnectionType.LocalHost);
			Assert.True(listener.Pending(), "the client did not connect");
			using Socket server = listener.AcceptSocket();
			TCPWrapper tcp = TCPWrapper.FromAccepted(server);
			Assert.True(FramesUntil(() => tcp.TryReadPacket(out ByteBuilder login) == TCPWrapper.ESocketReadResult.Success && login.Array[0] == (byte)ServerMessageType.Login, 10));
			using ByteBuilder handshake = ByteBuilder.Get();
			handshake.Write(ClientMessageType.ConnectionHandshake);
			handshake.Write(0);
			handshake.Write(1);
			handshake.Write(0);
			handshake.Write(false);
			tcp.TrySendPacket(handshake.Array, handshake.Length);
			Assert.True(FramesUntil(() => ConnectionScreenManager.connectionState == EConnectionState.WaitingOnReloadToMenu, 10));
			Assert.True(FramesUntil(() => GameSceneManager.IsMainMenuLoaded, 20));
		}
		finally
		{
			GameManager.QueuedServerIP = null;
			listener.Stop();
		}
	}

	[Fact]
	public void InTheWorldHittingAndBuildingReachTheServer()
	{
		GameObject player = CreatePlayer(EnterSingleplayerWorld());
		Transform camera = player.GetComponent<PlayerBody>().CameraObject;
		// Looking down ahead.
		camera.localRotation = Quaternion.Euler(30f, 90f, 0f);
		InputAction Action(string name) => InputBehaviour.Instance.GetComponent<PlayerInput>().actions.FindAction(name);
		// The server allows flight with its next heartbeat; flying, the body stays where the server puts it.
		Assert.True(FramesUntil(() => PlayerController.AllowsFlight, 5));
		Action("ToggleFly").Raise(InputActionPhase.Performed);
		Action("ToggleFly").Raise(InputActionPhase.Canceled);
		PlayerBody.SetPosition(ClientWrapper.ReceivedPosition.Value, null);
		VoxelPhysics.RayHit aim = default;
		Assert.True(FramesUntil(() => PlayerBody.TryRaycast(VoxelPhysics.RayCastType.BUILD_RAY, out aim) && aim.hitType == PlayerClickedData.EHitType.Block, 5));
		var hit = aim.voxelHit.BlockHit;
		string serverLog = new DirectoryInfo("gamedata/logs/server").GetFiles("*.txt").OrderBy(f => f.LastWriteTimeUtc).Last().FullName;
		string ServerLog()
		{
			using var reader = new StreamReader(new FileStream(serverLog, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
			return reader.ReadToEnd();
		}
		try
		{
			Action("FirePrimary").Raise(InputActionPhase.Performed);
			Assert.True(FramesUntil(() => GameManager.WorldContext.World.TryGetTypeAt(hit, out ushort type) && type == 0, 5), "the block was not broken");
			Action("FirePrimary").Raise(InputActionPhase.Canceled);
			// The server stand-in logs what it receives, and answers the change.
			Assert.True(FramesUntil(() => ServerLog().Contains("BlockAction") && ServerLog().Contains("ChangeBlock") && !GameAction.HasActionQueued, 5));

			// Stone in the selected slot (the server stand-in hands out an empty inventory).
			ushort stone = ItemTypes.GetType("stone").ItemIndex;
			Inventory.SetAt(0, stone, 5);
			Assert.True(PlayerBody.TryRaycast(VoxelPhysics.RayCastType.BUILD_RAY, out aim));
			var build = aim.voxelHit.PositionBuild;
			Action("FireSecondary").Raise(InputActionPhase.Performed);
			Assert.True(FramesUntil(() => GameManager.WorldContext.World.TryGetTypeAt(build, out ushort type) && type == stone, 5), "the block was not placed");
			Action("FireSecondary").Raise(InputActionPhase.Canceled);

			// A stockpile search finds grass, which has no categories, by its name.
			var search = new ItemFilter();
			ItemFilter.TryParse("gras", search);
			Assert.True(search.PassesFilter(ItemTypes.GetType("grass"), 1));

			// The console cycles closed, client log, server log: the server's new log file was picked up.
			SavedVariables.Get.EnableAdvancedFunctionKeys = true;
			Action("ToggleDevConsole").Raise(InputActionPhase.Performed);
			Action("ToggleDevConsole").Raise(InputActionPhase.Performed);
			Assert.True(GameManager.Instance.Console.ConsoleCanvas.gameObject.activeSelf);
			Action("ToggleDevConsole").Raise(InputActionPhase.Performed);
		}
		finally
		{
			SavedVariables.Get.EnableAdvancedFunctionKeys = false;
			ReloadToMainMenuCleanly();
		}
	}
}
