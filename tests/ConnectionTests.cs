using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using InputIcons;
using ModLoader.Helpers;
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
	/// <summary>
	/// What the start and the main menu scene do before a connection: the player's start-up objects, started
	/// by the frame loop with the settings the game ships, and the main menu's
	/// OnMainMenuLoaded, which allocates the world and chunk queues and releases an old connection.
	/// </summary>
	static void StartGameAtMainMenu()
	{
		if (GameManager.Instance == null)
		{
			PlayerStart.Boot();
		}
		Assert.True(FramesUntil(() => GameSceneManager.IsSplashOrMainMenu));
		ModLoader.Callbacks.OnMainMenuLoaded.Invoke();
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

	[Fact]
	public void SingleplayerStartsTheServerLoadsTheWorldAndReceivesChunks()
	{
		StartGameAtMainMenu();
		GameManager.QueuedNewOptions = new NewWorldOptions { WorldName = "test", Seed = "test" };
		GameManager.QueuedHostOptions = new HostingSettingsData();
		GameManager.StartNetworking(EConnectionType.Singleplayer);

		Assert.True(FramesUntil(() => GameSceneManager.IsFirstPersonSceneLoaded), $"stuck in {ConnectionScreenManager.connectionState}");
		string skyErrors = "";
		UnityEngine.Application.LogCallback onLog = (text, stack, type) => skyErrors += type == LogType.Exception && (text + stack).Contains("SkySettingsManager") ? text : "";
		UnityEngine.Application.logMessageReceived += onLog;
		// The FirstPerson scene's sky with its lighting settings, main camera and player body, which the in-game code uses.
		new GameObject("Sky", typeof(TOD_Sky)).AddComponent<Assets.Scripts.SkySettingsManager>();
		var camera = new GameObject("Main Camera", typeof(Camera));
		camera.AddComponent<WaterCamera>().ResolveMaterial = new Material(Shader.Find("Water"));
		new GameObject("Player").AddComponent<PlayerBody>().CameraObject = camera.transform;
		Vector3 position = ClientWrapper.ReceivedPosition.Value;
		var below = new Welremex.Vector3Int((int)position.x, (int)position.y - 1, (int)position.z);
		ushort type = 0;
		Assert.True(FramesUntil(() => GameManager.WorldContext.World.TryGetTypeAt(below, out type) && type != 0), "no chunk under the player");
		Assert.Equal("grass", ItemTypes.GetType(type).Name);
		UnityEngine.Application.logMessageReceived -= onLog;
		Assert.Equal("", skyErrors);
		Assert.False(ServerLockFree());

		GameManager.QueueReloadToMainMenu();
		Assert.True(FramesUntil(() => GameSceneManager.IsMainMenuLoaded));
		StartGameAtMainMenu();
		Assert.False(ClientWrapper.IsAlive);
		Assert.True(FramesUntil(ServerLockFree, 10), "the server did not exit");
		FileInfo serverLog = new DirectoryInfo("gamedata/logs/server").GetFiles("*.txt").OrderBy(f => f.LastWriteTimeUtc).Last();
		Assert.Contains("PlayerUpdate", File.ReadAllText(serverLog.FullName));
		Assert.Contains("Client disconnected", File.ReadAllText(serverLog.FullName));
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
		StartGameAtMainMenu();
		// GameManager's light assets, which the start does not set yet: the body's torch light needs them to move.
		GameManager.Instance.LightMaterialFar = GameManager.Instance.LightMaterialClose = new Material(Shader.Find("Light"));
		GameManager.Instance.WaterLightMaterialFar = GameManager.Instance.WaterLightMaterialClose = new Material(Shader.Find("Light"));
		GameManager.Instance.LightMesh = new Mesh();
		GameManager.QueuedNewOptions = new NewWorldOptions { WorldName = "tools", Seed = "test" };
		GameManager.QueuedHostOptions = new HostingSettingsData();
		GameManager.StartNetworking(EConnectionType.Singleplayer);
		Assert.True(FramesUntil(() => GameSceneManager.IsFirstPersonSceneLoaded), $"stuck in {ConnectionScreenManager.connectionState}");

		// The first scene's input, which the start does not create yet.
		var input = new GameObject("Input");
		input.SetActive(false);
		var actions = input.AddComponent<PlayerInput>();
		input.AddComponent<InputBehaviour>().InputIconsSO = new InputIconsManagerSO();
		input.SetActive(true);
		InputAction Action(string name) => actions.actions.FindAction(name);
		// The FirstPerson scene's sky, and its player: the body, its camera (looking down ahead) with the mouse look
		// and the controller that moves the body, and the post-processing volume beside it.
		new GameObject("Sky", typeof(TOD_Sky)).AddComponent<Assets.Scripts.SkySettingsManager>();
		var player = new GameObject("Player");
		player.SetActive(false);
		var body = player.AddComponent<PlayerBody>();
		body.CharCollider = player.AddComponent<CapsuleCollider>();
		body.CharController = player.AddComponent<OpenCharacterController>();
		var camera = new GameObject("Main Camera", typeof(Camera));
		camera.transform.SetParent(player.transform, false);
		camera.transform.localRotation = Quaternion.Euler(30f, 90f, 0f);
		camera.AddComponent<WaterCamera>().ResolveMaterial = new Material(Shader.Find("Water"));
		camera.AddComponent<SmoothMouseLook>();
		typeof(PlayerController).GetField("body", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(camera.AddComponent<PlayerController>(), body);
		body.CameraObject = camera.transform;
		var volume = new GameObject("PostProcessing");
		volume.transform.SetParent(player.transform, false);
		volume.AddComponent<PostProcessVolume>().profile.AddSettings<DepthOfField>();
		player.SetActive(true);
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
			UnityEngine.Object.DestroyImmediate(input);
			GameManager.QueueReloadToMainMenu();
			Assert.True(FramesUntil(() => GameSceneManager.IsMainMenuLoaded));
			StartGameAtMainMenu();
			Assert.True(FramesUntil(ServerLockFree, 10), "the server did not exit");
		}
	}
}
