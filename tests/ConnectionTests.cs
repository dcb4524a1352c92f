using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Scenes.ConnectionScreen;
using Shared.Networking;
using Shared.Options;
using UnityEngine;
using Welremex;
using Xunit;

public class ConnectionTests
{
	/// <summary>
	/// What the start and the main menu scene do before a connection: the player's start-up objects, started
	/// by the frame loop with the settings the game ships, and the main menu's
	/// OnMainMenuLoaded, which allocates the world and chunk queues and releases an old connection.
	/// </summary>
	internal static void StartGameAtMainMenu()
	{
		if (GameManager.Instance == null)
		{
			PlayerStart.Boot();
		}
		Assert.True(FramesUntil(() => GameSceneManager.IsSplashOrMainMenu));
		ModLoader.Callbacks.OnMainMenuLoaded.Invoke();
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
	/// Waits for the FirstPerson scene and creates its sky, main camera and (with player) player body, which the
	/// in-game code uses.
	/// </summary>
	internal static void EnterFirstPerson(bool player = true)
	{
		Assert.True(FramesUntil(() => GameSceneManager.IsFirstPersonSceneLoaded), $"stuck in {ConnectionScreenManager.connectionState}");
		new GameObject("Sky").AddComponent<TOD_Sky>();
		var camera = new GameObject("Main Camera", typeof(Camera));
		camera.AddComponent<WaterCamera>().ResolveMaterial = new Material(Shader.Find("Water"));
		if (player)
		{
			new GameObject("Player").AddComponent<PlayerBody>().CameraObject = camera.transform;
		}
	}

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

	[Fact]
	public void SingleplayerStartsTheServerLoadsTheWorldAndReceivesChunks()
	{
		StartGameAtMainMenu();
		GameManager.QueuedNewOptions = new NewWorldOptions { WorldName = "test", Seed = "test" };
		GameManager.QueuedHostOptions = new HostingSettingsData();
		GameManager.StartNetworking(EConnectionType.Singleplayer);

		EnterFirstPerson();
		Vector3 position = ClientWrapper.ReceivedPosition.Value;
		var below = new Welremex.Vector3Int((int)position.x, (int)position.y - 1, (int)position.z);
		ushort type = 0;
		Assert.True(FramesUntil(() => GameManager.WorldContext.World.TryGetTypeAt(below, out type) && type != 0), "no chunk under the player");
		Assert.Equal("grass", ItemTypes.GetType(type).Name);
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
}
