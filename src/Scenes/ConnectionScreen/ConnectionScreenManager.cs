using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using ModLoaderInterfaces;
using Shared.Networking;
using Steamworks;
using UnityEngine;
using Welremex;

namespace Scenes.ConnectionScreen
{
	/// <summary>
	/// Walks a connection from the start to the FirstPerson scene: reaching the server, the handshake, the file
	/// table and the work queued for after it, then the world and the scene swap. Runs on the main thread in
	/// OnUpdate, after ClientWrapper has handed out the frame's messages.
	/// </summary>
	public static class ConnectionScreenManager
	{
		private class Callbacks : IOnUpdate, IOnMainMenuLoaded, IOnPlayerActivated, IModCallbackConsumer
		{
			[ModLoader.ModCallbackDependsOn("clientwrapper.receive")]
			public void OnUpdate()
			{
				Update();
			}

			/// <summary>
			/// Back at the main menu a connection has ended, so its password is dropped; its server was taken when it
			/// started, and a server queued since then is joined from here.
			/// </summary>
			public void OnMainMenuLoaded()
			{
				if (connectionType != EConnectionType.Invalid)
				{
					GameManager.QueuedPassword = null;
				}
				Reset(EConnectionType.Invalid);
			}

			/// <summary>
			/// The FirstPerson scene's player body starts after the swap is done; it takes the received position then.
			/// </summary>
			public void OnPlayerActivated()
			{
				if (IsDone && ClientWrapper.ReceivedPosition.HasValue)
				{
					PlayerBody.SetPosition(ClientWrapper.ReceivedPosition.Value, ClientWrapper.ReceivedRotation);
				}
			}
		}

		/// <summary>
		/// Seconds without any progress after which the attempt is given up.
		/// </summary>
		private const double TimeoutSeconds = 120.0;

		private const double LocalConnectRetrySeconds = 0.5;

		private const double ReloadDelaySeconds = 5.0;

		/// <summary>
		/// Time per frame for queued loading actions; at least one runs each frame.
		/// </summary>
		private const long ActionBudgetMilliseconds = 20;

		private static EConnectionType connectionType;
		private static double lastProgressTime;
		private static int localServerPort;
		private static double nextLocalConnectTime;
		private static bool fileTableDone;
		private static bool sceneSwapStarted;
		private static int jobsToDo;
		private static int jobsCompleted;

		private static readonly Queue<Action> fileTableActions = new Queue<Action>();
		private static readonly Queue<Action> postFileTableActions = new Queue<Action>();
		private static readonly List<(AsyncOperation operation, Action onDone)> asyncOps = new List<(AsyncOperation, Action)>();

		public static EConnectionState connectionState { get; private set; }

		public static bool IsDone => connectionState == EConnectionState.Done;

		/// <summary>
		/// File parts the server announced and received so far, for the progress display.
		/// </summary>
		public static int TotalPackets { get; set; }

		public static int ReceivedPackets { get; set; }

		private static double Now => Welremex.Time.SecondsSinceStartDouble;

		/// <summary>
		/// Starts connecting. Singleplayer and SteamListen launch the local server and connect to it once it
		/// listens; LocalHost and Steam take the queued address or Steam id, which is then no longer queued, and connect to it.
		/// </summary>
		public static void SetConnection(EConnectionType type)
		{
			Reset(type);
			Log.Write("Connecting: {0}", type);
			switch (type)
			{
				case EConnectionType.Singleplayer:
				case EConnectionType.SteamListen:
				{
					bool started;
					try
					{
						started = GameManager.StartServer(type, GameManager.QueuedNewOptions, GameManager.QueuedLoadOptions, GameManager.QueuedWorkshopOptions, GameManager.QueuedHostOptions);
					}
					catch (Exception exception)
					{
						Log.WriteException("Could not start the server", exception);
						started = false;
					}
					if (!started)
					{
						connectionState = EConnectionState.TriggerReload;
						return;
					}
					localServerPort = type == EConnectionType.Singleplayer ? ClientWrapper.SinglePlayerPort : ConnectionScreenSteamListen.SinglePlayerPort;
					break;
				}
				case EConnectionType.LocalHost:
				{
					IPEndPoint target = GameManager.QueuedServerIP ?? new IPEndPoint(IPAddress.Loopback, new Shared.Options.HostingSettingsData().ServerGamePort);
					GameManager.QueuedServerIP = null;
					ClientWrapper.Connect(new NetworkSteam(ToSteamAddress(target), null));
					break;
				}
				case EConnectionType.Steam:
				{
					ulong? id = GameManager.QueuedServerID != 0 ? GameManager.QueuedServerID : (ulong?)null;
					SteamNetworkingIPAddr? address = GameManager.QueuedServerIP != null ? ToSteamAddress(GameManager.QueuedServerIP) : (SteamNetworkingIPAddr?)null;
					GameManager.QueuedServerIP = null;
					GameManager.QueuedServerID = 0;
					ClientWrapper.Connect(new NetworkSteam(address, id));
					break;
				}
				default:
					Log.WriteError("Invalid connection type {0}", type);
					connectionState = EConnectionState.TriggerReload;
					return;
			}
			if (!string.IsNullOrEmpty(GameManager.QueuedPassword))
			{
				connectionState = EConnectionState.SentPassword;
			}
		}

		/// <summary>
		/// The server refused us; the screen goes back to the main menu.
		/// </summary>
		public static void OnRefused(ConnectionRefusalReason reason)
		{
			Log.WriteWarning("Connection refused: {0}", reason);
			connectionState = EConnectionState.TriggerReload;
		}

		/// <summary>
		/// The server answered the login with a version we can play with; the ticket went out.
		/// </summary>
		public static void OnHandshake()
		{
			if (connectionState < EConnectionState.ConnectionAccepted || connectionState == EConnectionState.SentPassword)
			{
				connectionState = EConnectionState.ConnectionAccepted;
			}
			RestartTimeout();
		}

		/// <summary>
		/// The server took the ticket; from here it sends the loading data.
		/// </summary>
		public static void OnAuthorized()
		{
			SteamManager.SendName();
			if (connectionState < EConnectionState.RequestedLoadingData || connectionState == EConnectionState.SentPassword)
			{
				connectionState = EConnectionState.RequestedLoadingData;
			}
			RestartTimeout();
		}

		/// <summary>
		/// Reads the file table; cached files queue their loading, the rest are requested from the server.
		/// </summary>
		public static void ReceiveFileTable(ByteReader reader)
		{
			if (GameManager.WorldContext.Files == null)
			{
				GameManager.WorldContext.Files = new FileTable();
			}
			GameManager.WorldContext.Files.Initialize(reader);
			if (!IsDone)
			{
				connectionState = EConnectionState.FillingFileTable;
			}
			RestartTimeout();
		}

		public static void RestartTimeout()
		{
			lastProgressTime = Now;
		}

		public static void AddJobsToDo(int count)
		{
			jobsToDo += count;
		}

		public static void AddJobsCompleted(int count)
		{
			jobsCompleted += count;
			RestartTimeout();
		}

		public static void AddFileTableAction(Action action)
		{
			fileTableActions.Enqueue(action);
		}

		/// <summary>
		/// Work that needs the loaded files; once they are loaded it runs at once.
		/// </summary>
		public static void AddPostFileTableAction(Action action)
		{
			if (fileTableDone && postFileTableActions.Count == 0)
			{
				Run(action);
			}
			else
			{
				postFileTableActions.Enqueue(action);
			}
		}

		/// <summary>
		/// onDone runs on the main thread in the first update after operation is done.
		/// </summary>
		public static void AddAsyncOp(AsyncOperation operation, Action onDone)
		{
			asyncOps.Add((operation, onDone));
		}

		private static void Reset(EConnectionType type)
		{
			connectionType = type;
			connectionState = EConnectionState.None;
			localServerPort = 0;
			nextLocalConnectTime = 0;
			fileTableDone = false;
			sceneSwapStarted = false;
			jobsToDo = 0;
			jobsCompleted = 0;
			TotalPackets = 0;
			ReceivedPackets = 0;
			fileTableActions.Clear();
			postFileTableActions.Clear();
			asyncOps.Clear();
			RestartTimeout();
		}

		private static void Update()
		{
			if (connectionType == EConnectionType.Invalid && connectionState != EConnectionState.TriggerReload)
			{
				return;
			}
			UpdateAsyncOps();
			var stopwatch = Stopwatch.StartNew();
			RunQueued(fileTableActions, stopwatch);
			switch (connectionState)
			{
				case EConnectionState.Done:
				case EConnectionState.WaitingOnReloadToMenu:
					return;
				case EConnectionState.TriggerTimeOut:
				case EConnectionState.TriggerReload:
					Log.Write("Returning to the main menu from {0}", connectionState);
					connectionState = EConnectionState.WaitingOnReloadToMenu;
					GameManager.QueueReloadToMainMenu(ReloadDelaySeconds);
					return;
			}
			if (Now - lastProgressTime > TimeoutSeconds)
			{
				Log.WriteWarning("Connection timed out in state {0}", connectionState);
				connectionState = EConnectionState.TriggerTimeOut;
				return;
			}
			if (localServerPort != 0)
			{
				TryConnectLocalServer();
			}
			if (connectionState == EConnectionState.FillingFileTable && !fileTableDone && fileTableActions.Count == 0 && asyncOps.Count == 0 && jobsCompleted >= jobsToDo)
			{
				Log.Write("File table done: {0} files", jobsCompleted);
				fileTableDone = true;
				RestartTimeout();
			}
			if (fileTableDone)
			{
				RunQueued(postFileTableActions, stopwatch);
				if (postFileTableActions.Count == 0 && connectionState == EConnectionState.FillingFileTable)
				{
					connectionState = EConnectionState.FinalFrame;
					RestartTimeout();
				}
			}
			if (connectionState == EConnectionState.FinalFrame && !sceneSwapStarted && ClientWrapper.ReceivedPosition.HasValue)
			{
				EnterWorld(ClientWrapper.ReceivedPosition.Value);
			}
		}

		/// <summary>
		/// The local server needs a moment to start listening, so connecting is retried until it answers.
		/// </summary>
		private static void TryConnectLocalServer()
		{
			if (Now < nextLocalConnectTime)
			{
				return;
			}
			nextLocalConnectTime = Now + LocalConnectRetrySeconds;
			var tcp = new TCPWrapper();
			if (tcp.Connect("127.0.0.1", localServerPort))
			{
				Log.Write("Connected to the local server on port {0}", localServerPort);
				localServerPort = 0;
				ClientWrapper.Connect(new NetworkSteam(tcp));
				RestartTimeout();
			}
		}

		/// <summary>
		/// Builds the world around the player's position and swaps to the FirstPerson scene; a refused swap is
		/// tried again next frame.
		/// </summary>
		private static void EnterWorld(Vector3 position)
		{
			if (GameManager.WorldContext.World == null)
			{
				GameManager.WorldContext.World = new World(position, SavedVariables.Get.DrawDistance);
				ChunkManager.OnReceivedWorldData();
			}
			sceneSwapStarted = GameSceneManager.SwapScenes(GameSceneManager.SCENES_TO_CLEAR_TO_FIRSTPERSON, GameSceneManager.SCENES_TO_LOAD_TO_FIRSTPERSON, OnFirstPersonLoaded);
		}

		private static void OnFirstPersonLoaded()
		{
			connectionState = EConnectionState.Done;
			GameManager.WorldContext.AreAchievementsDisabled = false;
			if (PlayerBody.Exists && ClientWrapper.ReceivedPosition.HasValue)
			{
				PlayerBody.SetPosition(ClientWrapper.ReceivedPosition.Value, ClientWrapper.ReceivedRotation);
			}
			Log.Write("Connection screen done");
			ModLoader.Callbacks.OnConnectionScreenDone.Invoke();
		}

		private static void UpdateAsyncOps()
		{
			for (int i = asyncOps.Count - 1; i >= 0; i--)
			{
				if (asyncOps[i].operation.isDone)
				{
					Action onDone = asyncOps[i].onDone;
					asyncOps.RemoveAt(i);
					Run(onDone);
				}
			}
		}

		private static void RunQueued(Queue<Action> actions, Stopwatch stopwatch)
		{
			bool ranOne = false;
			while (actions.Count > 0 && (!ranOne || stopwatch.ElapsedMilliseconds < ActionBudgetMilliseconds))
			{
				Run(actions.Dequeue());
				ranOne = true;
			}
		}

		/// <summary>
		/// One failing action is logged and the rest still run.
		/// </summary>
		private static void Run(Action action)
		{
			try
			{
				action();
			}
			catch (Exception exception)
			{
				Log.WriteException("Exception in a connection screen action", exception);
			}
		}

		/// <summary>
		/// An IPv4 address goes in its IPv6-mapped form, which NetworkSteam recognises as IPv4.
		/// </summary>
		private static SteamNetworkingIPAddr ToSteamAddress(IPEndPoint endPoint)
		{
			var address = new SteamNetworkingIPAddr();
			address.SetIPv6(endPoint.Address.MapToIPv6().GetAddressBytes(), (ushort)endPoint.Port);
			return address;
		}
	}
}
