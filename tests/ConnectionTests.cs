using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using Assets.Scripts.UI.Elements;
using ColonySurvival.Client.Scenes.MainMenu.Base;
using ColonySurvival.Client.UI.Ingame;
using ModLoader.Helpers;
using NetworkUI;
using NetworkUI.Items;
using NPC;
using Scenes.ConnectionScreen;
using Shared;
using Shared.Networking;
using Shared.Options;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.UI;
using Welremex;
using Welremex.UI.DevMenu;
using Welremex.UI.Localization;
using Xunit;
using Application = UnityEngine.Application;
using Object = UnityEngine.Object;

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

	internal static void AssertNoException()
	{
		Assert.True(exceptions.IsEmpty, string.Join("\n", exceptions));
	}

	/// <summary>
	/// What the start and the main menu scene do before a connection: the player's start-up objects, started
	/// by the frame loop with the settings the game ships, and the main menu's
	/// OnMainMenuLoaded, which allocates the world and chunk queues, bakes the NPC mesh, reads the locale
	/// and releases an old connection, logging no exception.
	/// </summary>
	internal static void StartGameAtMainMenu()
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

	internal static bool FramesUntil(Func<bool> done, double seconds = 60)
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

	/// <summary>
	/// The server stand-in's log of its latest run.
	/// </summary>
	internal static string LastServerLog() => new DirectoryInfo("gamedata/logs/server").GetFiles("*.txt").OrderBy(f => f.LastWriteTimeUtc).Last().FullName;

	internal static bool ServerLockFree()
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
	internal static GameObject EnterSingleplayerWorld()
	{
		StartGameAtMainMenu();
		GameManager.QueuedNewOptions = new NewWorldOptions { WorldName = "test", Seed = "test" };
		GameManager.QueuedHostOptions = new HostingSettingsData();
		GameManager.StartNetworking(EConnectionType.Singleplayer);
		return EnterWorld();
	}

	/// <summary>
	/// Waits for the FirstPerson scene; its sky and main camera are created as it loads, as the scene holds them.
	/// </summary>
	internal static GameObject EnterWorld()
	{
		GameObject camera = null;
		Action<UnityEngine.SceneManagement.Scene, UnityEngine.SceneManagement.LoadSceneMode> onLoaded = (scene, mode) =>
		{
			if (scene.buildIndex == (int)GameSceneManager.EScene.FirstPerson)
			{
				new GameObject("Sky", typeof(TOD_Sky)).AddComponent<Assets.Scripts.SkySettingsManager>();
				camera = new GameObject("Main Camera", typeof(Camera));
				camera.AddComponent<WaterCamera>().ResolveMaterial = new Material(Shader.Find("Water"));
			}
		};
		UnityEngine.SceneManagement.SceneManager.sceneLoaded += onLoaded;
		try
		{
			Assert.True(FramesUntil(() => GameSceneManager.IsFirstPersonSceneLoaded), $"stuck in {ConnectionScreenManager.connectionState}");
		}
		finally
		{
			UnityEngine.SceneManagement.SceneManager.sceneLoaded -= onLoaded;
		}
		return camera;
	}

	/// <summary>
	/// The FirstPerson scene's player: the body with its collider and controller, and on it the main camera with the
	/// mouse look, the Cinemachine brain and camera (off), the controller that moves the body and the post-processing
	/// layer and volume with its effects, fields set before Awake.
	/// </summary>
	internal static GameObject CreatePlayer(GameObject camera)
	{
		var player = new GameObject("Player");
		player.SetActive(false);
		var body = player.AddComponent<PlayerBody>();
		body.CharController = player.AddComponent<OpenCharacterController>();
		body.CharCollider = player.AddComponent<CapsuleCollider>();
		// Shaped as PlayerBody's own box: 0.5 wide, from 1.7 below the transform to 0.1 above it.
		body.CharCollider.height = 1.8f;
		body.CharCollider.radius = 0.25f;
		body.CharCollider.center = new Vector3(0f, -0.8f, 0f);
		camera.transform.SetParent(player.transform, false);
		camera.AddComponent<SmoothMouseLook>();
		camera.AddComponent<Cinemachine.CinemachineBrain>().enabled = false;
		camera.AddComponent<Cinemachine.CinemachineVirtualCamera>().enabled = false;
		camera.AddComponent<PostProcessLayer>();
		PostProcessProfile effects = camera.AddComponent<PostProcessVolume>().profile;
		effects.AddSettings<AmbientOcclusion>();
		effects.AddSettings<AutoExposure>();
		effects.AddSettings<Bloom>();
		effects.AddSettings<DepthOfField>();
		typeof(PlayerController).GetField("body", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(camera.AddComponent<PlayerController>(), body);
		body.CameraObject = camera.transform;
		player.SetActive(true);
		return player;
	}

	/// <summary>
	/// Back to the main menu; nothing may log an exception or an error on the way, and the server exits.
	/// </summary>
	internal static void ReloadToMainMenuCleanly()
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
			var errors = new List<string>();
			Application.LogCallback onError = (text, stack, type) => { if (type == LogType.Error) errors.Add(text); };
			Application.logMessageReceived += onError;
			GameObject camera = EnterSingleplayerWorld();
			// A world enables the Steam stats that the main menu disables.
			Assert.False(GameManager.WorldContext.AreAchievementsDisabled);
			GameObject player = CreatePlayer(camera);
			Vector3 position = ClientWrapper.ReceivedPosition.Value;
			var below = new Welremex.Vector3Int((int)position.x, (int)position.y - 1, (int)position.z);
			ushort type = 0;
			Assert.True(FramesUntil(() => GameManager.WorldContext.World.TryGetTypeAt(below, out type) && type != 0), "no chunk under the player");
			Assert.Equal("grass", ItemTypes.GetType(type).Name);
			Assert.False(ServerLockFree());
			Assert.True(FramesUntil(() => WorldRenderer.RootChunkRendererObject != null && WorldRenderer.RootChunkRendererObject.GetComponentsInChildren<MeshFilter>().Any(f => f.sharedMesh != null && f.sharedMesh.vertexCount > 0)), "no chunk mesh");

			// The body settles on the grass at the spawn and stands there, within a skin of it and grounded on every frame;
			// a jump pressed for one frame lifts it each time, and it lands back on the grass.
			Assert.True(FramesUntil(() => PlayerBody.IsLoaded));
			float grassTop = below.y + 0.5f;
			float Feet() => PlayerBody.PositionReal.y - 1.7f;
			var controller = player.GetComponent<OpenCharacterController>();
			InputAction jump = InputBehaviour.Instance.Actions.Player.Get().FindAction("Jump");
			for (int jumps = 0; jumps < 2; jumps++)
			{
				Assert.True(FramesUntil(() => Mathf.Abs(Feet() - grassTop) < controller.skinWidth, 5), $"the feet are at {Feet()}, the grass top at {grassTop}");
				for (int i = 0; i < 20; i++)
				{
					EngineLoop.Frame();
					Assert.True(controller.isGrounded, $"standing, not grounded on frame {i}");
				}
				Assert.True(jump.Raise(InputActionPhase.Performed, 1f));
				EngineLoop.Frame();
				jump.Raise(InputActionPhase.Canceled, 0f);
				Assert.True(FramesUntil(() => Feet() > grassTop + 0.3f, 5), $"jump {jumps} did not lift the body");
			}
			// Back at the spawn, facing along z, a held move walks along the surface at once, up to a stone placed ahead
			// as the game places one: on the main thread, within a frame, where the world may be written.
			PlayerBody.SetPosition(ClientWrapper.ReceivedPosition.Value, Vector3.zero);
			Vector3 start = player.transform.position;
			InputAction move = InputBehaviour.Instance.Actions.Player.Get().FindAction("MoveKeyboard");
			Assert.True(move.Raise(InputActionPhase.Performed, Vector2.up));
			Assert.True(FramesUntil(() => Vector3.Distance(player.transform.position, start) > 0.5f, 2), "the body did not move");
			Assert.True(Mathf.Abs(Feet() - grassTop) < 0.1f, $"walking, the feet went to {Feet()}");
			int wall = Mathf.RoundToInt(PlayerBody.PositionReal.z) + 2;
			ThreadManager.InvokeOnMainThread(() => GameManager.WorldContext.World.SetTypeAt(new Welremex.Vector3Int(below.x, below.y + 1, wall), ItemTypes.GetType("stone").ItemIndex));
			var walking = Stopwatch.StartNew();
			FramesUntil(() => walking.Elapsed.TotalSeconds > 1);
			move.Raise(InputActionPhase.Canceled, Vector2.zero);
			Assert.InRange(PlayerBody.PositionReal.z, wall - 0.9f, wall - 0.75f);

			// A stream placing one NPC of a type the server sent at loading, through the client's dispatch.
			Process(stream =>
			{
				stream.Write(ClientMessageType.NPCStream);
				// Around the player: NPC 7 of type 1 (a whole-position record with its type), one block off; the end.
				stream.WriteVariable(new Welremex.Vector3Int(position));
				stream.Write((byte)2);
				stream.WriteVariable(1);
				stream.WriteVariable(7);
				stream.WriteVariable(new Welremex.Vector3Int(0, 0, 1));
				stream.Write((byte)(31 << 3));
			});
			Assert.True(NPCManager.Exists(new NPCID(7)));
			for (int i = 0; i < 10; i++)
			{
				EngineLoop.Frame();
			}
			AssertNoException();
			// The water settings the server sent are on the water's material, and the water camera logged no error.
			Application.logMessageReceived -= onError;
			Assert.DoesNotContain(errors, e => e.Contains("serverperclient"));
			Assert.Equal(new[] { new Color(0.9f, 0.9f, 1f, 1f), Color.white, new Color(0.3f, 0.5f, 0.8f, 1f), new Color(0.2f, 0.4f, 0.7f, 1f), new Color(0.5f, 0.5f, 0.5f, 1f), new Color(0.1f, 0.2f, 0.5f, 1f) },
				new[] { "_Foam_Color", "_Ripple_Specular", "_Ripple_Color", "_Water_Color", "_Water_SpecColor", "_Deep_Water_Color" }.Select(camera.GetComponent<WaterCamera>().ResolveMaterial.GetColor));

			ReloadToMainMenuCleanly();
			Assert.True(GameManager.WorldContext.AreAchievementsDisabled);
			string serverLog = File.ReadAllText(LastServerLog());
			Assert.Contains("PlayerUpdate", serverLog);
			Assert.Contains("Client disconnected", serverLog);
		}

		// Leaving right after the FirstPerson scene loaded, before any player body exists.
		EnterSingleplayerWorld();
		ReloadToMainMenuCleanly();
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
		try
		{
			Action("FirePrimary").Raise(InputActionPhase.Performed);
			Assert.True(FramesUntil(() => GameManager.WorldContext.World.TryGetTypeAt(hit, out ushort type) && type == 0, 5), "the block was not broken");
			Action("FirePrimary").Raise(InputActionPhase.Canceled);
			// The server stand-in logs what it receives, and answers the change.
			Assert.True(FramesUntil(() => ServerLog().Contains("BlockAction") && ServerLog().Contains("ChangeBlock") && !GameAction.HasActionQueued, 5));

			ushort stone = ItemTypes.GetType("stone").ItemIndex;
			InGameMenu popups = InGameMenuScene(out _, out Text sizeText);
			try
			{
				// A server area tool, the session's first: two right-clicks make the box between them, which the server is asked for.
				Process(b =>
				{
					b.Write(ClientMessageType.ServerTool);
					b.WriteVariable((int)Welremex.Tools.ECommandToolServerType.MinMaxBlocks);
					b.Write("tool");
					b.Write("test.area");
					b.WriteVariable(1); // 2D block counts
					b.WriteVariable(100);
					b.WriteVariable(1); // 3D block counts
					b.WriteVariable(1000);
					b.WriteVariable(1); // heights
					b.WriteVariable(10);
					b.Write(false); // not one area only
					b.Write(""); // no NPC type
				});
				// The right button's handler, as the input calls it; beside the broken block, the body steps three blocks
				// sideways between the clicks.
				for (int z = 2; z <= 5; z += 3)
				{
					PlayerBody.SetPosition(ClientWrapper.ReceivedPosition.Value + new Vector3(0f, 0f, z), null);
					InputProcessor.OnSecondaryClick();
				}
				Assert.Contains("1 x 1 x 4", sizeText.text);
				// Stone in the first slot, selected in the bar (the server stand-in hands out an empty inventory).
				Inventory.SetAt(0, stone, 5);
				Inventory.Select(0);
			}
			finally
			{
				Object.DestroyImmediate(popups.gameObject);
			}
			// The server hears of the area; the right button is up for a frame before the next click.
			Assert.True(FramesUntil(() => ServerLog().Contains("AreaRequest"), 5));
			EngineLoop.Frame();
			Assert.True(PlayerBody.TryRaycast(VoxelPhysics.RayCastType.BUILD_RAY, out aim));
			var build = aim.voxelHit.PositionBuild;
			Action("FireSecondary").Raise(InputActionPhase.Performed);
			Assert.True(FramesUntil(() => GameManager.WorldContext.World.TryGetTypeAt(build, out ushort type) && type == stone, 5), "the block was not placed");
			Action("FireSecondary").Raise(InputActionPhase.Canceled);

			// A stockpile search finds grass, which has no categories, by its name.
			var search = new ItemFilter();
			ItemFilter.TryParse("gras", search);
			Assert.True(search.PassesFilter(ItemTypes.GetType("grass"), 1));
			// A quote left open at the end is reported, and the words before it still filter.
			Assert.Equal(ItemFilter.EParseResult.EscapedWordNotClosed, ItemFilter.TryParse("gras \"", search).result);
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

	/// <summary>
	/// The server stand-in started as for a hosted world and joined by its address as the multiplayer menu queues it. In
	/// the world, Steam asks to join another server, by rich presence and then by a server change: the main menu joins
	/// it. Back at the main menu with nothing queued, the menu stays with no new connection. An invalid connection type
	/// goes back to the main menu.
	/// </summary>
	[Fact]
	public void AJoinedServerIsLeftForTheMainMenuAndJoinedAgain()
	{
		StartGameAtMainMenu();
		void StartHostedServer()
		{
			Assert.True(GameManager.StartServer(EConnectionType.SteamListen, new NewWorldOptions { WorldName = "test", Seed = "test" }, null, null, new HostingSettingsData()));
			Assert.True(FramesUntil(() => IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(e => e.Port == ClientWrapper.SinglePlayerPort), 10));
		}
		StartHostedServer();
		// As the multiplayer menu's ConnectSelected joins a listed server.
		GameManager.QueuedServerIP = new IPEndPoint(IPAddress.Loopback, ClientWrapper.SinglePlayerPort);
		GameManager.StartNetworking(EConnectionType.Steam);
		string port = ClientWrapper.SinglePlayerPort.ToString();
		var requests = new (string handler, object request)[]
		{
			("OnGameRichPresenceJoinRequested", new Steamworks.GameRichPresenceJoinRequested_t { m_rgchConnect = "_ID_0_IP_127.0.0.1_P_" + port }),
			("OnGameServerChangeRequested", new Steamworks.GameServerChangeRequested_t { m_rgchServer = "127.0.0.1:" + port }),
		};
		foreach (var (handler, request) in requests)
		{
			EnterWorld();
			typeof(SteamManager).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new[] { request });
			Assert.True(FramesUntil(() => GameSceneManager.IsMainMenuLoaded));
			// The main menu's start-up releases the server left, which exits; the other server is the stand-in again, and
			// the main menu scene joins it.
			StartGameAtMainMenu();
			Assert.True(FramesUntil(ServerLockFree, 10), "the server did not exit");
			StartHostedServer();
			Object.DestroyImmediate(MainMenuScene().transform.root.gameObject);
		}
		EnterWorld();
		ReloadToMainMenuCleanly();
		// The main menu scene starts and stays.
		Object.DestroyImmediate(MainMenuScene().transform.root.gameObject);
		Assert.False(FramesUntil(() => GameSceneManager.IsConnectingScreen, 1));
		GameManager.StartNetworking(EConnectionType.Invalid);
		Assert.True(FramesUntil(() => GameSceneManager.IsConnectingScreen));
		Assert.True(FramesUntil(() => GameSceneManager.IsMainMenuLoaded, 10));
	}

	/// <summary>
	/// In the world through the server stand-in: a projectile fired at the ground a few metres below flies and hits it,
	/// other players' bodies show with name tags that turn to the camera and go five seconds after their last update, an
	/// indicator from the server shows, and a server menu holding every item kind opens in PopupServer, whose button the
	/// server hears.
	/// </summary>
	[Fact]
	public void ProjectilesIndicatorsAndServerMenusWorkInTheWorld()
	{
		CreatePlayer(EnterSingleplayerWorld());
		World world = GameManager.WorldContext.World;
		Vector3 start = ClientWrapper.ReceivedPosition.Value + 2f * Vector3.up;
		var ground = new Welremex.Vector3Int(start + 3f * Vector3.down);
		ushort air = 1, grass = 0;
		Assert.True(FramesUntil(() => world.TryGetTypeAt(new Welremex.Vector3Int(start), out air) && air == 0 && world.TryGetTypeAt(ground, out grass) && grass != 0));
		Projectile.New(new Projectile.WeaponData { WeaponItemType = ItemTypes.GetType(grass) }, FloatingOrigin.RealToFake(start), 10f * Vector3.down);
		Assert.True(FramesUntil(() => Object.FindObjectOfType<Projectile>() == null, 5));

		// Two other players, of a type with no mesh of its own and named by the server: the first update makes each body,
		// the next one names it, and its name tag turns to the camera.
		Process(b =>
		{
			b.Write(ClientMessageType.NetworkBodyNames);
			b.WriteVariable(3);
			b.Write("other");
			b.WriteVariable(4);
			b.Write("another");
		});
		for (int i = 0; i < 4; i++)
		{
			Process(b =>
			{
				b.Write(ClientMessageType.NetworkBodyUpdate);
				b.WriteVariable(3 + i % 2);
				b.Write((ushort)1);
				b.Write(start + new Vector3(3f, 0f, 4f * (i % 2)));
				b.WriteVariable(0); b.WriteVariable(0); b.WriteVariable(0); // head angles
				b.Write(false); // no vehicle
				b.Write(false); // no light
			});
		}
		var silent = Stopwatch.StartNew();
		for (int i = 0; i < 3; i++)
		{
			EngineLoop.Frame();
		}
		AssertNoException();
		Assert.Equal(new[] { "other", "another" }, NetworkBody.ActiveBodies.Select(body => body.Body.GetComponentInChildren<Text>().text));
		foreach (Transform tag in NetworkBody.ActiveBodies.Select(body => body.Body.GetComponentInChildren<NetworkBodyName>().transform))
		{
			// Its forward axis points away from the camera, so the text reads the right way round.
			Assert.True(Vector3.Dot(tag.forward, (tag.position - PlayerBody.PositionFakeCamera).normalized) > 0.99f, $"{tag.forward} at {tag.position}");
		}
		// Bodies whose updates stop stay for five seconds.
		Assert.True(FramesUntil(() => silent.Elapsed.TotalSeconds > 3));
		Assert.Equal(2, NetworkBody.ActiveBodies.Count);

		int errors = 0;
		Application.LogCallback count = (text, trace, type) => errors += type == LogType.Exception || type == LogType.Error ? 1 : 0;
		Application.logMessageReceived += count;
		InGameMenu popups = InGameMenuScene(out RectTransform content, out _);
		try
		{
			Process(b =>
			{
				b.Write(ClientMessageType.NPCStateIndicator);
				b.Write((byte)(IndicatorState.EFlags.Internal_PositionAbsolute | IndicatorState.EFlags.IndicatorIcon));
				b.Write(start);
				b.WriteVariable(0); // no icon
				b.WriteVariable(5000); // shown for 5 s
			});
			NPCIndicator shown = Object.FindObjectOfType<NPCIndicator>();
			Assert.Equal(FloatingOrigin.RealToFake(start), shown.transform.position);

			var menu = new NetworkMenu { Identifier = "test" };
			menu.Items.AddRange(new IItem[] { new Label("label"), new NetworkUI.Items.Toggle("toggle", "toggle"), new EmptySpace(10),
				new Line(Color.white, 2, -1, 4, 4), new DropDownNoLabel("dropdown", new List<string> { "a", "b" }), new ToggleNoLabel("box"),
				new ItemIcon(grass, 32), new HorizontalRow(new List<(IItem, int)> { (new Label("cell"), 100) }), new NetworkUI.Items.InputField("input"),
				new SliderInt("slider", 1, 0, 5), new BackgroundColor(new Label("inside")), new Table(300, 100) { Header = new Label("header"), Rows = new List<IItem> { new Label("row") } },
				new ButtonCallback("test.click", new LabelData("click", TextAnchor.MiddleCenter, 16, LabelData.ELocalizationType.None), 100, 30, ButtonCallback.EOnClickActions.None, null) });
			Process(b =>
			{
				b.Write(ClientMessageType.NetworkMenu);
				menu.Serialize(b);
			});
			Assert.True(popups.IsActivePopup("Server"));
			Assert.Equal(menu.Items.Count + 2, content.childCount); // an item each, between the top and bottom margins
			content.GetComponentInChildren<Button>().onClick.Invoke();
			Assert.Equal(0, errors);
		}
		finally
		{
			Application.logMessageReceived -= count;
			Object.DestroyImmediate(popups.gameObject);
		}
		Assert.True(FramesUntil(() => silent.Elapsed.TotalSeconds > 6));
		Assert.Empty(NetworkBody.ActiveBodies);
		ReloadToMainMenuCleanly();
		string serverLog = File.ReadAllText(LastServerLog());
		Assert.Contains("ProjectileHit", serverLog);
		Assert.Contains("NetworkPopupEvents", serverLog);
	}

	/// <summary>
	/// In the world, the dev menu opened as its key opens it, its controls clicked and dragged as the mouse gives them: the
	/// height map keyword goes off and on, the item types, the callbacks and the heap are written to debug/, the ambient
	/// override's slider sets what the lighting uses, and the aim point is tracked by the Cinemachine camera and let go.
	/// </summary>
	[Fact]
	public void DevMenuControlsSwitchKeywordsWriteDumpsOverrideLightAndTrackTheAim()
	{
		GameObject camera = EnterSingleplayerWorld();
		CreatePlayer(camera);
		// Looking down ahead, at the ground.
		camera.transform.localRotation = Quaternion.Euler(30f, 90f, 0f);
		var brain = camera.GetComponent<Cinemachine.CinemachineBrain>();
		InGameMenu popups = InGameMenuScene(out _, out _);
		void Click(string text)
		{
			GUI.Click(text);
			EngineLoop.Frame();
		}
		try
		{
			Assert.True(FramesUntil(() => PlayerBody.IsLoaded));
			ColonySurvival.Client.Scenes.Ingame.FirstPerson.ManagementObject.ToggleDevMenu();
			Click("Heightmapping");
			Assert.False(Shader.IsKeywordEnabled("PIP_HEIGHTMAP"));
			Click("Heightmapping");
			Assert.True(Shader.IsKeywordEnabled("PIP_HEIGHTMAP"));

			if (Directory.Exists("debug"))
			{
				Directory.Delete("debug", true);
			}
			Click("Dump Types to debug/types.json");
			Click("Create callbacks doc");
			Click("Dump memory to file");
			Assert.Contains("\"stone\"", File.ReadAllText("debug/types_client.json"));
			Assert.Contains("OnMainMenuLoaded", File.ReadAllText("debug/callbacks.txt"));
			Assert.Single(Directory.GetFiles("debug", "heapdump_*.txt"));

			// With the override on, its slider is the menu's first.
			Click("Override ambient");
			GUI.Drag(0, 0.3f);
			EngineLoop.Frame();
			Assert.Equal((0.3f, 0.3f), (ShaderFeatures.OverrideSunVisibility, ShaderFeatures.OverrideSkyVisibility));
			Assert.True(FramesUntil(() => GameManager.WorldContext.World.LightingManager.RunningLightVisibilities == (0.3f, 0.3f), 2));
			Click("Override ambient");

			Click("Cam-track aim pos");
			Transform aim = ShaderFeatures.CinemachineTracker.FixedTrack;
			Assert.True(brain.enabled && aim != null);
			Click("Stop cinemachine tracking");
			Assert.False(brain.enabled);
			Assert.True(aim == null);
			AssertNoException();
		}
		finally
		{
			Object.DestroyImmediate(popups.gameObject);
		}
		ReloadToMainMenuCleanly();
	}

	/// <summary>
	/// In the world, the stats overlay steps through its graphs, global and network panels and turns itself off after the
	/// last; the notifications list draws the active group's notifications; the address friends join by carries the port
	/// the server listens on.
	/// </summary>
	[Fact]
	public void StatsOverlayCyclesItsPanelsAndNotificationsShowInTheWorld()
	{
		var logged = new ConcurrentQueue<string>();
		Application.LogCallback onLog = (text, stack, type) => logged.Enqueue(text);
		Application.logMessageReceived += onLog;
		try
		{
			CreatePlayer(EnterSingleplayerWorld());
		}
		finally
		{
			Application.logMessageReceived -= onLog;
		}
		Assert.Contains(logged, text => text.Contains("richpresence") && text.EndsWith("_P_" + ClientWrapper.SinglePlayerPort));
		Assert.True(FramesUntil(() => PlayerBody.IsLoaded));
		var overlay = GameManager.Instance.GetComponent<MelroRia.DebugManager>();
		for (int panel = 1; panel <= 4; panel++)
		{
			MelroRia.DebugManager.Toggle();
			EngineLoop.Frame();
			EngineLoop.Frame();
			Assert.Equal(panel < 4, overlay.enabled);
		}

		// Group 5 with its main colony 7, then two notifications of the group.
		ReceiveHomeColony();
		Process(b =>
		{
			b.Write(ClientMessageType.FullNotification);
			b.WriteVariable(5);
			b.WriteVariable(2);
			for (int id = 1; id <= 2; id++)
			{
				b.WriteVariable(id);
				b.Write("notification " + id);
				b.Write(0f);
			}
		});
		Assert.Equal(2, GameManager.WorldContext.GetActiveGroup().Notifications.Notifications.Count);
		new GameObject("Notifications", typeof(RectTransform)).AddComponent<InventoryNotifications>();
		for (int i = 0; i < 3; i++)
		{
			EngineLoop.Frame();
		}
		AssertNoException();
		ReloadToMainMenuCleanly();
	}

	/// <summary>
	/// Two worlds made through the main menu's new-world panel, each played and left; the load list then shows both, and
	/// deleting the selected one removes its folder and its row.
	/// </summary>
	[Fact]
	public void LoadListShowsTheWorldsMadeInTheNewWorldPanelByDateAndDeletesOne()
	{
		StartGameAtMainMenu();
		string[] names = { "panelworld1", "panelworld2" };
		try
		{
			foreach (string name in names)
			{
				SingleplayerMenu panel = MainMenuScene();
				panel.SetSubMenuIndex(0);
				panel.settingsGenerate.SetColonyName(name);
				panel.CompleteWorldSettings();
				EnterWorld();
				ReloadToMainMenuCleanly();
			}
			// The first saved a minute before the second: the list shows the newest first.
			File.SetLastWriteTime("gamedata/savegames/panelworld1/world.sqlite3", DateTime.Now.AddMinutes(-1));
			LoadingMenu list = MainMenuScene().loadWorldMenu;
			list.MenuParent.SetSubMenuIndex(1);
			string[] Listed() => list.ItemContainer.GetComponentsInChildren<LoadingMenuItem>().Select(item => Path.GetFileName(item.Path)).ToArray();
			Assert.Equal(names.Reverse(), Listed().Intersect(names));
			// The newest row picked, then deleted.
			list.ItemContainer.GetComponentsInChildren<LoadingMenuItem>().First(item => item.Path.EndsWith(names[1])).OnSubmit(null);
			string deleted = list.SelectedWorldPath;
			list.DeleteWorld();
			list.ConfirmDeleteWorld();
			EngineLoop.Frame();
			Assert.False(Directory.Exists(deleted));
			Assert.Equal(names.Take(1), Listed().Intersect(names));
			Object.DestroyImmediate(list.transform.root.gameObject);
		}
		finally
		{
			foreach (string name in names.Where(n => Directory.Exists("gamedata/savegames/" + n)))
			{
				Directory.Delete("gamedata/savegames/" + name, true);
			}
		}
	}

	/// <summary>
	/// The FirstPerson scene's in-game menu, fields set before Awake: the dev menu, off, the hover, the inventory, its bar and the bar's
	/// description, the server popup with its content list, the crosshair, the destruction progress, the quick start guide with its one page and the selection size overlay with its text.
	/// </summary>
	internal static InGameMenu InGameMenuScene(out RectTransform content, out Text sizeText)
	{
		var root = new GameObject("InGameMenu");
		root.SetActive(false);
		var menu = root.AddComponent<InGameMenu>();
		root.AddComponent<ShaderFeatures>().enabled = false;
		Add<InventoryHover>("Hover", root);
		Add<InventoryMenu>("Inventory", root, false);
		var bar = Add<InventoryBar>("InventoryBar", root, false);
		Set(bar, "SelectionSpot", Add<RectTransform>("Selection", bar.gameObject).gameObject);
		var description = Add<InventoryBarDescription>("Description", root, false);
		Set(description, "descriptionText", Add<Text>("Text", description.gameObject));
		Set(description, "descriptionImage", Add<Image>("Image", description.gameObject));
		Set(menu, "inventoryBarDescription", description);
		Set(menu, "crosshair", Add<RectTransform>("Crosshair", root).gameObject);
		Set(menu, "destructionProgress", Add<Slider>("Destruction", root, false));
		var quickStart = Add<PopupQuickStart>("QuickStart", root, false);
		Add<UnityEngine.UI.Toggle>("DoNotShow", quickStart.gameObject);
		foreach (string field in new[] { "lastPage", "previousButton", "nextButton" })
		{
			Set(quickStart, field, Add<RectTransform>(field, quickStart.gameObject).gameObject);
		}
		Set(quickStart, "pages", new List<GameObject> { Add<RectTransform>("Page", quickStart.gameObject).gameObject });
		var size = Add<SelectionSizeOverlay>("Size", root, false);
		Set(size, "textField", sizeText = Add<Text>("Text", size.gameObject));
		Set(menu, "sizeOverlay", size);
		var popup = Add<PopupServer>("Server", root, false);
		Set(popup, "SizeParent", popup.transform);
		Set(popup, "HeaderText", Add<TextMeshProUGUI>("Header", popup.gameObject));
		Set(popup, "ViewPortScrollbar", Add<Scrollbar>("Scrollbar", popup.gameObject));
		content = (RectTransform)Add<VerticalLayoutGroup>("Content", popup.gameObject).transform;
		Set(popup, "ViewPortContent", content.gameObject);
		root.SetActive(true);
		return menu;
	}

	/// <summary>
	/// The main menu scene's objects that the singleplayer menus use, fields set before Awake: the base menu with its
	/// buttons, and the singleplayer menu (closed, as the Singleplayer button opens it) with its new-world panel and load
	/// list; the base menu has started.
	/// </summary>
	static SingleplayerMenu MainMenuScene()
	{
		var root = new GameObject("MainMenu");
		root.SetActive(false);
		root.AddComponent<EventSystem>();
		var main = root.AddComponent<ManagementObject>();
		main.MainMenuButtons = Add<RectTransform>("Buttons", root).gameObject;
		main.ContinueButton = Add<Button>("Continue", main.MainMenuButtons);
		main.SteamOnlyButtons = new Button[0];
		SingleplayerMenu menu = main.SinglePlayerParent = Add<SingleplayerMenu>("Singleplayer", root, false);
		menu.MainMenuSceneManager = main;
		menu.mainButtons = main.MainMenuButtons;
		menu.newWorldMenu = Add<RectTransform>("NewWorld", menu.gameObject, false).gameObject;
		menu.newWorldExistsWarning = Add<TextMeshProUGUI>("Warning", menu.gameObject, false).gameObject;
		menu.newWorldExistsWarning.AddComponent<LocalizedText>();
		menu.hostSettingsParent = Add<RectTransform>("HostSettings", menu.gameObject, false).gameObject;
		menu.confirmDelete = Add<RectTransform>("ConfirmDelete", menu.gameObject, false).gameObject;
		menu.newWorldSingleplayer = Add<Button>("Create", menu.newWorldMenu);
		menu.newWorldCoop = Add<Button>("CreateCoop", menu.newWorldMenu);
		menu.settingsWorkshop = Add<WorkshopSettingsBehaviour>("Workshop", menu.newWorldMenu, false);
		GenerateWorldSettingsBehaviour generate = menu.settingsGenerate = Add<GenerateWorldSettingsBehaviour>("Generate", menu.newWorldMenu);
		generate._ParentMenu = menu;
		generate.BaseManagementObject = main;
		generate._ModMenuParent = Add<RectTransform>("Mods", generate.gameObject);
		generate._SeedField = Add<PipInputField>("Seed", generate.gameObject);
		generate._WorldNameField = Add<PipInputField>("Name", generate.gameObject);
		generate._DifficultyDropdown = Add<PipDropdown>("Difficulty", generate.gameObject);
		generate.DifficultyLockedToggle = Add<PipToggle>("Locked", generate.gameObject);
		generate.CloudSyncToggle = Add<PipToggle>("Cloud", generate.gameObject);
		LoadingMenu list = menu.loadWorldMenu = Add<LoadingMenu>("LoadWorld", menu.gameObject, false);
		list.MenuParent = menu;
		var scroll = Add<ScrollRect>("Scroll", list.gameObject);
		scroll.verticalScrollbar = Add<Scrollbar>("Scrollbar", scroll.gameObject);
		list.ItemContainer = Add<RectTransform>("Items", scroll.gameObject);
		list.ItemPrototype = Add<LoadingMenuItem>("Item", list.gameObject, false);
		Add<TextMeshProUGUI>("Name", list.ItemPrototype.gameObject);
		Add<TextMeshProUGUI>("Date", list.ItemPrototype.gameObject);
		list.NameSortIndicator = Add<Image>("ByName", list.gameObject);
		list.DateSortIndicator = Add<Image>("ByDate", list.gameObject);
		list.WorldDeleteSubject = Add<Text>("Subject", menu.confirmDelete);
		list.ButtonWorldDelete = Add<Button>("Delete", list.gameObject);
		list.ButtonLoadSingleplayer = Add<Button>("Load", list.gameObject);
		list.ButtonLoadMultiplayer = Add<Button>("Host", list.gameObject);
		list.WorldDetailsContentParent = (RectTransform)Add<VerticalLayoutGroup>("Details", list.gameObject).transform;
		root.SetActive(true);
		EngineLoop.Frame();
		// A first start opens the info page over the menu; its scene has loaded before the player can go on.
		Assert.True(FramesUntil(() => ManagementObject.GetState() != SceneStateMainMenu.Info || GameSceneManager.IsMainMenuInfoLoaded));
		menu.gameObject.SetActive(true);
		return menu;
	}

	/// <summary>
	/// A UI object under parent, with one component.
	/// </summary>
	internal static T Add<T>(string name, GameObject parent, bool active = true) where T : Component
	{
		var go = new GameObject(name, typeof(RectTransform));
		go.transform.SetParent(parent.transform, false);
		go.SetActive(active);
		return go.GetComponent<T>() ?? go.AddComponent<T>();
	}

	static void Set(object target, string field, object value) => target.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(target, value);

	/// <summary>
	/// Colony group 5, for 20 colonists, with the given stockpile and its main colony 7, "Home", of 4 beds and 9 colonists,
	/// through the client's dispatch.
	/// </summary>
	internal static void ReceiveHomeColony(params (ushort type, uint amount)[] stockpile)
	{
		Process(b =>
		{
			b.Write(ClientMessageType.ColonyData); b.WriteVariable(1); b.WriteVariable(5); b.WriteVariable(1); b.WriteVariable(7); b.WriteVariable(0L); b.WriteVariable(0L);
			foreach (int value in new[] { 0, 0, 20, 0, 0, 0, stockpile.Length }) b.WriteVariable(value);
			foreach ((ushort type, uint amount) in stockpile) { b.WriteVariable(type); b.WriteVariable(amount); }
			b.WriteVariable(0); b.WriteVariable(0);
		});
		Process(b => { b.Write(ClientMessageType.ColonyData); b.WriteVariable(7); b.WriteVariable(7); b.Write("Home"); b.WriteVariable(5); b.Write(true); b.WriteVariable(0L); foreach (int value in new[] { 4, 9, 0 }) b.WriteVariable(value); b.Write(0f); b.Write(false); b.WriteVariable(0); });
	}

	/// <summary>
	/// The server stand-in's log so far, read while it writes.
	/// </summary>
	internal static string ServerLog()
	{
		using var reader = new StreamReader(new FileStream(LastServerLog(), FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
		return reader.ReadToEnd();
	}

	internal static void Process(Action<ByteBuilder> write)
	{
		using ByteBuilder b = ByteBuilder.Get();
		write(b);
		using ByteReader reader = ByteReader.Get(b.Array, 0, b.Length);
		ClientWrapper.ProcessMessage(reader);
	}
}
