/*
 * Connects the game to Steamworks and turns its callbacks into game actions. Initialize starts the
 * API and registers every callback handler, then Update, driven each frame through the nested
 * Callbacks hook, pumps SteamAPI.RunCallbacks so those handlers fire. The handlers track Steam
 * server state, queue join targets and start networking, and route socket status changes to the
 * client's NetworkSteam. A cached list of subscribed workshop items is kept for downloading
 * updates and for reporting install folders. StatsManager caches stat values, raises them only
 * upward with caps, and uploads them at most once every 300 seconds.
 */
using Assets.Scripts.UI.Elements;
using Welremex;
using Welremex.Helpers;
using Scenes;
using Shared;
using Shared.Networking;
using Steamworks;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using UnityEngine;
using UnityEngine.EventSystems;

public static class SteamManager
{
	public enum ESteamConnectionState
	{
		Connecting,
		Connected,
		Disconnected
	}

	/// <summary>
	/// Stays Connecting until one of the server connected, failure or disconnected callbacks sets
	/// it.
	/// </summary>
	public static ESteamConnectionState SteamState = ESteamConnectionState.Connecting;

	/// <summary>
	/// True only after SteamAPI.Init succeeds and until Disable. Nearly every member checks it
	/// first, so nothing touches Steam when it is false.
	/// </summary>
	public static bool IsSteam;

	/// <summary>
	/// Holds each created Callback object so it stays referenced for the whole run and is not
	/// garbage-collected.
	/// </summary>
	private static List<object> callbacks = new List<object>();

	/// <summary>
	/// Rebuilt from scratch by ReadSubscribedItems, which also drops any HasLoadingIssue flags set
	/// earlier.
	/// </summary>
	private static List<WorkshopMod> SubScribedItems = new List<WorkshopMod>();

	public static void Initialize()
	{
		Welremex.Log.Write("[SteamAPI] Initializing...");
		IsSteam = SteamAPI.Init();
		if (IsSteam)
		{
			// Also called from each server-state callback, so it runs again whenever SteamState
			// changes.
			GameManager.Instance.SetVersionToAPI();
			InitCallBacks();
			StatsManager.Initialize();
			ReadSubscribedItems();
			Welremex.Log.Write("[SteamAPI] Initialization done");
			// Registers Disable to run early during application quit.
			Welremex.Application.OnQuit(Welremex.Application.ExecutionOrder.Early, Disable, "Disabling steam API");
		}
		else
		{
			Welremex.Log.WriteError("[SteamAPI] Failed to initialize SteamAPI");
		}
	}

	private class Callbacks : ModLoaderInterfaces.IOnUpdate, ModLoaderInterfaces.IModCallbackConsumer
	{
		public void OnUpdate()
		{
			SteamManager.Update();
		}
	}

	public static void Update()
	{
		if (IsSteam)
		{
			// Workshop items are checked for updates only while in the splash screen or main menu
			// and logged on.
			if (GameSceneManager.IsSplashOrMainMenu && SteamUser.BLoggedOn())
			{
				UpdateSubscribedItems();
			}
			StatsManager.UploadIfNeeded();
			// Dispatches queued Steam events on this thread to the handlers registered in
			// InitCallBacks.
			SteamAPI.RunCallbacks();
		}
	}

	private static void InitCallBacks()
	{
		callbacks.Add(Callback<SteamServersConnected_t>.Create(OnSteamServersConnected));
		callbacks.Add(Callback<SteamServerConnectFailure_t>.Create(OnSteamServersConnectFailure));
		callbacks.Add(Callback<SteamServersDisconnected_t>.Create(OnSteamServersDisconnected));
		callbacks.Add(Callback<GSPolicyResponse_t>.Create(OnGSPolicyResponse));
		callbacks.Add(Callback<ValidateAuthTicketResponse_t>.Create(OnValidateAuthTicketResponse));
		callbacks.Add(Callback<P2PSessionRequest_t>.Create(OnP2PSessionRequest));
		callbacks.Add(Callback<P2PSessionConnectFail_t>.Create(OnP2PSessionConnectFail));
		callbacks.Add(Callback<GameRichPresenceJoinRequested_t>.Create(OnGameRichPresenceJoinRequested));
		callbacks.Add(Callback<UserStatsReceived_t>.Create(StatsManager.OnUserStatsReceived));
		callbacks.Add(Callback<UserStatsStored_t>.Create(StatsManager.OnUserStatsStored));
		callbacks.Add(Callback<GameServerChangeRequested_t>.Create(OnGameServerChangeRequested));
		// Any item install rebuilds the whole subscription list.
		callbacks.Add(Callback<ItemInstalled_t>.Create(item => ReadSubscribedItems()));
		// Input is re-enabled whether or not text was submitted. Submitted text goes into the
		// selected PipInputField, and the field is deactivated in every case where one is
		// selected.
		callbacks.Add(Callback<GamepadTextInputDismissed_t>.Create(context =>
		{
			InputBehaviour.SetAllInputState(true);
			var input = EventSystem.current.currentSelectedGameObject;
			if (input == null)
			{
				return;
			}
			var field = input.GetComponent<PipInputField>();
			if (field == null)
			{
				return;
			}
			if (context.m_bSubmitted && SteamUtils.GetEnteredGamepadTextInput(out var text, context.m_unSubmittedText))
			{
				field.SetTextFromSteam(text);
			}
			field.DeactivateInputField();
		}));
		callbacks.Add(Callback<SteamRelayNetworkStatus_t>.Create(info =>
		{
			// Logs only when the relay availability actually changes.
			if (LastRelayStatus != info.m_eAvail)
			{
				LastRelayStatus = info.m_eAvail;
				Log.Write($"Relay changed to {info.m_eAvail}");
			}
		}));
		callbacks.Add(Callback<SteamNetConnectionStatusChangedCallback_t>.Create(info =>
		{
			// Steam connections arriving while the client is not on NetworkSteam with a known
			// server are closed at once.
			if (ClientWrapper.Network is not NetworkSteam steamNetwork || steamNetwork.serverSteam == default)
			{
				Log.Write($"Not steam networking? connection from steamID {info.m_info.m_identityRemote.GetSteamID64()} gets closed");
				SteamNetworkingSockets.CloseConnection(info.m_hConn, 0, null, true);
				return;
			}
			switch (info.m_info.m_eState)
			{
				// These end states count as a local or unexpected loss (false). ClosedByPeer below
				// passes true, and both close the handle first.
				case ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Dead:
				case ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Linger:
				case ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_FinWait:
				case ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_ProblemDetectedLocally:
				{
					Log.Write($"Lost/closed connection with {info.m_info.m_identityRemote.GetSteamID64()}, state: {info.m_info.m_eState}");
					SteamNetworkingSockets.CloseConnection(info.m_hConn, 0, null, true);
					steamNetwork.OnLostSteamConnection(false);
					break;
				}
				case ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_ClosedByPeer:
				{
					Log.Write($"Lost/closed connection with {info.m_info.m_identityRemote.GetSteamID64()}, state: {info.m_info.m_eState}");
					SteamNetworkingSockets.CloseConnection(info.m_hConn, 0, null, true);
					steamNetwork.OnLostSteamConnection(true);
					break;
				}
				case ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connecting:
				{
					Log.Write($"P2P connection set to Connecting with {info.m_info.m_identityRemote.GetSteamID64()}");
					break;
				}
				case ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_FindingRoute:
				{
					Log.Write($"State {info.m_info.m_eState} from steamID {info.m_info.m_identityRemote.GetSteamID64()}");
					break;
				}
				case ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connected:
				{
					Log.Write($"State {info.m_info.m_eState} from steamID {info.m_info.m_identityRemote.GetSteamID64()}");
					// Only a fully connected session triggers the client's initial packet.
					steamNetwork.SendInitialPacket();
					break;
				}
				default:
				{
					// None is closed silently; any other unlisted state is closed with a warning.
					if (info.m_info.m_eState != ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_None)
					{
						Log.WriteWarning($"Unhandled connection state: {info.m_info.m_eState}, closing connection");
					}
					SteamNetworkingSockets.CloseConnection(info.m_hConn, 0, null, true);
					break;
				}
			}
		}));
	}

	private static void OnGameRichPresenceJoinRequested(GameRichPresenceJoinRequested_t t)
	{
		Log.Write("[SteamAPI] OnGameJoinRequested: string=[{0}]", t.m_rgchConnect);
		// Parses the rich-presence connect string. A zero server ID or a zero port means that part
		// was absent, and the matching queued value is left as it was.
		if (!GameManager.TryParseRichConnect(t.m_rgchConnect, out var serverID, out var ip))
		{
			return;
		}
		
		if (serverID != 0)
		{
			GameManager.QueuedServerID = serverID;
		}
		if (ip.Port != 0)
		{
			GameManager.QueuedServerIP = ip; 
		}
		// When the main menu is loaded, networking starts now; otherwise a reload to the main menu
		// is queued while the queued target stays in GameManager.
		if (GameSceneManager.IsMainMenuLoaded)
		{
			GameManager.StartNetworking(Scenes.ConnectionScreen.EConnectionType.Steam);
		}
		else
		{
			GameManager.QueueReloadToMainMenu();
		}
	}

	private static void OnGameServerChangeRequested(GameServerChangeRequested_t t)
	{
		Log.Write("OnGameServerChangeRequested:{0}", t.m_rgchServer);
		// Expects "address:port". IPAddress.Parse throws on a host name or invalid address,
		// because nothing here catches it.
		if (!t.m_rgchServer.Contains(":"))
		{
			return;
		}
		var strings = t.m_rgchServer.Split(':');
		GameManager.QueuedServerIP = new IPEndPoint(IPAddress.Parse(strings[0]), Helper.ParseAs<ushort>(strings[1]));
		
		if (GameSceneManager.IsMainMenuLoaded)
		{
			GameManager.StartNetworking(Scenes.ConnectionScreen.EConnectionType.Steam);
		}
		else
		{
			GameManager.QueueReloadToMainMenu();
		}
	}

	private static void OnGSPolicyResponse(GSPolicyResponse_t t)
	{
		Log.Write<byte>("[SteamAPI] GSPolicyResponse: Use VAC = {0}", t.m_bSecure);
	}

	private static void OnP2PSessionConnectFail(P2PSessionConnectFail_t t)
	{
		Log.Write<CSteamID, EP2PSessionError>("[SteamAPI] P2P connection failed/lost to {0} with error {1}", t.m_steamIDRemote, (EP2PSessionError)t.m_eP2PSessionError);
		// Builds a buffer holding only the message type value 29 and passes it to
		// ClientWrapper.ProcessMessage as if it had come from the network.
		using(var builder = ByteBuilder.Get())
		{
			builder.Write((ClientMessageType)29);
			using(var reader = ByteReader.Get(builder.Array, 0, builder.Length))
			{
				ClientWrapper.ProcessMessage(reader);
			}
		}
	}

	private static void OnP2PSessionRequest(P2PSessionRequest_t t)
	{
		Log.Write<CSteamID>("[SteamAPI] P2P connection request from {0}", t.m_steamIDRemote);
	}

	private static void OnSteamServersConnected(SteamServersConnected_t t)
	{
		SteamState = ESteamConnectionState.Connected;
		GameManager.Instance.SetVersionToAPI();
		Welremex.Log.Write("[SteamAPI] Connected to steam servers");
	}

	private static void OnSteamServersConnectFailure(SteamServerConnectFailure_t t)
	{
		SteamState = ESteamConnectionState.Disconnected;
		GameManager.Instance.SetVersionToAPI();
		Welremex.Log.Write<EResult>("[SteamAPI] Failed to connect to steam servers with error: {0}", t.m_eResult);
	}

	private static void OnSteamServersDisconnected(SteamServersDisconnected_t t)
	{
		SteamState = ESteamConnectionState.Disconnected;
		GameManager.Instance.SetVersionToAPI();
		Welremex.Log.Write<EResult>("[SteamAPI] Lost connection to steam servers, error: {0}", t.m_eResult);
	}

	private static void OnValidateAuthTicketResponse(ValidateAuthTicketResponse_t t)
	{
		Welremex.Log.Write("[SteamAPI] ValidateAuthTicketResponse");
	}

	/// <summary>
	/// A subscribed workshop item. HasLoadingIssue excludes it from further update attempts and
	/// from GetWorkshopFolders until the list is rebuilt.
	/// </summary>
	private class WorkshopMod
	{
		public readonly PublishedFileId_t ID;

		public bool HasLoadingIssue;

		public WorkshopMod(PublishedFileId_t id)
		{
			ID = id;
		}
	}

	/// <summary>
	/// For each item whose state has the NeedsUpdate bit, starts a high-priority download. If Steam
	/// refuses to start it, the item is flagged so it is neither retried nor reported as a folder.
	/// </summary>
	private static void UpdateSubscribedItems()
	{
		for (int i = 0; i < SubScribedItems.Count; i++)
		{
			var item = SubScribedItems[i];
			//skip items which have an issue
			if (item.HasLoadingIssue)
			{
				continue;
			}
			var state = (EItemState)SteamUGC.GetItemState(item.ID);
			//if item needs updating
			if ((state & EItemState.k_EItemStateNeedsUpdate) != 0)
			{
				//try to update it
				if (SteamUGC.DownloadItem(item.ID, true))
				{
					Welremex.Log.Write($"Started download of item {item.ID}");
					continue;
				}
				item.HasLoadingIssue = true;
				Welremex.Log.Write($"Couldn't start download of item {item.ID} (invalid item or not logged in");
			}
		}
	}

	private static void ReadSubscribedItems()
	{
		// Clearing first means a zero count or a failed query leaves the list empty rather than
		// stale.
		SubScribedItems.Clear();

		var numSubscribed = SteamUGC.GetNumSubscribedItems();
		if (numSubscribed == 0)
		{
			return;
		}

		var arr = new PublishedFileId_t[numSubscribed];
		// The return value is how many entries were filled, and the loop uses it rather than the
		// requested size.
		numSubscribed = SteamUGC.GetSubscribedItems(arr, numSubscribed);
		//something went wrong
		if (numSubscribed == 0)
		{
			return;
		}
		
		for (uint i = 0; i < numSubscribed; i++)
		{
			var state = (EItemState)SteamUGC.GetItemState(arr[i]);
			//if this item is not subscribed
			if ((state & EItemState.k_EItemStateSubscribed) == 0)
			{
				continue;
			}
			SubScribedItems.Add(new WorkshopMod(arr[i]));
		}
	}
	
	//WORKSHOP STUFF
	public static ESteamNetworkingAvailability LastRelayStatus = ESteamNetworkingAvailability.k_ESteamNetworkingAvailability_Unknown;
	/// <summary>
	/// Returns null, not an empty list, when Steam is not active.
	/// </summary>
	public static List<(ulong id, string path)> GetWorkshopFolders()
	{
		if (!IsSteam)
		{
			return null;
		}
		return SubScribedItems.Where(mod =>
		{
			if (mod.HasLoadingIssue)
			{
				return false;
			}
			var state = (EItemState)SteamUGC.GetItemState(mod.ID);
			// The mask requires Installed to be set and both Downloading and DownloadPending to be
			// clear. An item that is installed but downloading an update is therefore skipped for
			// now.
			if ((state & (EItemState.k_EItemStateInstalled | EItemState.k_EItemStateDownloading | EItemState.k_EItemStateDownloadPending)) != EItemState.k_EItemStateInstalled)
			{
				return false;
			}
			return true;
		}).Select(mod =>
		{
			// The folder buffer is 512 characters. If the lookup fails, the default tuple carries
			// a null folder and the final Where drops it.
			if (SteamUGC.GetItemInstallInfo(mod.ID, out _, out var folder, 512u, out _))
			{
				return (mod.ID.m_PublishedFileId, folder);
			}
			return default;
		}).Where(tuple => tuple.folder != null).ToList();
	}

	/// <summary>
	/// Sends the Steam persona name under AuthenticateSteamUser; nothing is sent without Steam.
	/// </summary>
	public static void SendName()
	{
		if (!IsSteam)
		{
			return;
		}
		using (var builder = ByteBuilder.Get())
		{
			builder.Write(ServerMessageType.AuthenticateSteamUser);
			builder.Write(SteamFriends.GetPersonaName());
			ClientWrapper.Send(builder);
		}
	}

	/// <summary>
	/// Shuts down at most once, because IsSteam is cleared afterwards. A missing native library
	/// raises DllNotFoundException, which is caught and logged.
	/// </summary>
	public static void Disable()
	{
		try
		{
			if (IsSteam)
			{
				SteamAPI.Shutdown();
				IsSteam = false;
				Welremex.Log.Write("[SteamAPI] Succesfully shut down");
			}
		}
		catch (System.DllNotFoundException)
		{
			Welremex.Log.Write("[SteamAPI] dll not found.");
		}
	}

	public static string IntIPToString(uint ip)
	{
		var one = (ip & 0xFF000000) >> 24;
		var two = (ip & 0x00FF0000) >> 16;
		var three = (ip & 0x0000FF00) >> 8;
		var four = ip & 0x000000FF;
		return $"{one}.{two}.{three}.{four}";
	}
	
	/// <summary>
	/// Stats are accepted only after the current stats arrive (DataReady). SetStat only raises
	/// values, marks the set dirty and lets Update push it through UploadIfNeeded. StoreStats is
	/// throttled by a 300-second cooldown, and no new store starts until the previous one is
	/// confirmed.
	/// </summary>
	public static class StatsManager
	{
		/// <summary>
		/// The enum names double as the Steam stat names through StatNames, and the values index
		/// LastKnownValues. MAXIMUM_INDEX sizes that array, so it has to stay last.
		/// </summary>
		public enum EStatType : int
		{
			GeneralColonyCount,
			GeneralOutpostCount,
			GeneralColonistCount,
			GeneralColonyPoints,
			GeneralSanctityPoints,
			GeneralTimeDays,
			GeneralUnEmployedExcess,
			GeneralUnEmployedDeficit,
			GeneralThreat,
			GeneralMeals,
			GeneralBannerSafeRadius,
			ScienceMerchantHub,
			ScienceBronzeAge,
			SciencePrestige1,
			SciencePrestige5,
			BlockTrapfixer,
			BlockStatisticsBoard,
			BlockTinkerer,
			BlockGliderLauncher,
			BlockChestmaker,
			BlockPrintingPress,
			BlockHandcannonGuard,
			BlockTabulator,
			ItemAstrolabe,
			ItemTabletWisdom,
			ItemRope,
			ItemSacredChickenMeal,
			ItemBookOfKnowledge,
			ItemEyeglasses,
			ItemElevatorShaft,
			ItemVialMineralOil,
			ItemRopeTrap,
			ItemLuxuryGarments,
			ItemSteelGlider,
			ItemSteelTools,
			ItemMachineTools,
			ConsumptionCopperIngot,
			ConsumptionFirewood,
			ConsumptionCandles,
			ConsumptionLeadIngots,
			ProductionCrossbowBolts,
			KilledMonster25000,

			MAXIMUM_INDEX,
		}

		/// <summary>
		/// Zeroes the cache on returning to the main menu, so a newly loaded world can submit
		/// values again even if they are lower than the last session's.
		/// </summary>
		private class Callbacks : ModLoaderInterfaces.IOnMainMenuLoaded, ModLoaderInterfaces.IModCallbackConsumer
		{
			public void OnMainMenuLoaded()
			{
				for (int i = 0; i < LastKnownValues.Length; i++)
				{
					LastKnownValues[i] = 0;
				}
			}
		}

		/// <summary>
		/// The stopwatch is not running before the first store, so the first upload happens without
		/// waiting.
		/// </summary>
		private static readonly Stopwatch uploadCooldown = new Stopwatch();

		private static bool DataReady = false;

		private static bool IsDirty = false;

		private static bool IsUploading = false;

		private const float UploadTimerMaxSeconds = 300f;

		/// <summary>
		/// contains the corresponding name for each EStatType.
		/// </summary>
		private static readonly Dictionary<int, string> StatNames = Enum.GetNames(typeof(EStatType)).ToDictionary(name => (int)Enum.Parse<EStatType>(name), nameof => nameof);

		/// <summary>
		/// used for caching all values so we can avoid unneccessary requests and calculations.
		/// This is totally overkill as we mainly just upload values and don't download them, but since the api takes at most the uint value we just pretend to be able to download and cache the remote values.
		/// </summary>
		private static readonly int[] LastKnownValues = new int[(int)EStatType.MAXIMUM_INDEX];

		/// <summary>
		/// defines the maximum values that certain stats may get.
		/// While for counting stats this is mostly to prevent cheating, for other stats like GeneralColonyPoints the issue is in the colony statistics not exceeding that limit and only increasing over time, which is impractical for this use case of performance measurement.
		/// </summary>
		private static readonly Dictionary<int, int> KnownMaxValues = new Dictionary<int, int>
		{
			{ (int)EStatType.GeneralColonyCount, 1},
			{ (int)EStatType.GeneralOutpostCount, 4},
			{ (int)EStatType.GeneralColonistCount, 1000},
			{ (int)EStatType.GeneralColonyPoints, 10000},
			{ (int)EStatType.GeneralSanctityPoints, 10},
			{ (int)EStatType.GeneralTimeDays, 500},
			{ (int)EStatType.GeneralUnEmployedExcess, 100 },
			{ (int)EStatType.GeneralUnEmployedDeficit, 100 },
			{ (int)EStatType.GeneralThreat, 3500 },
			{ (int)EStatType.GeneralMeals, 2500 },
			{ (int)EStatType.GeneralBannerSafeRadius, 100 },
			{ (int)EStatType.ScienceMerchantHub, 1 },
			{ (int)EStatType.ScienceBronzeAge, 1 },
			{ (int)EStatType.SciencePrestige1, 1 },
			{ (int)EStatType.SciencePrestige5, 1 },
			{ (int)EStatType.BlockTrapfixer, 1 },
			{ (int)EStatType.BlockStatisticsBoard, 1 },
			{ (int)EStatType.BlockTinkerer, 1 },
			{ (int)EStatType.BlockGliderLauncher, 1 },
			{ (int)EStatType.BlockChestmaker, 1 },
			{ (int)EStatType.BlockPrintingPress, 1 },
			{ (int)EStatType.BlockHandcannonGuard, 1 },
			{ (int)EStatType.BlockTabulator, 1 },
			{ (int)EStatType.ItemAstrolabe, 1 },
			{ (int)EStatType.ItemTabletWisdom, 1 },
			{ (int)EStatType.ItemRope, 1 },
			{ (int)EStatType.ItemSacredChickenMeal, 1 },
			{ (int)EStatType.ItemBookOfKnowledge, 1 },
			{ (int)EStatType.ItemEyeglasses, 1 },
			{ (int)EStatType.ItemElevatorShaft, 10 },
			{ (int)EStatType.ItemVialMineralOil, 1 },
			{ (int)EStatType.ItemRopeTrap, 1 },
			{ (int)EStatType.ItemLuxuryGarments, 1 },
			{ (int)EStatType.ItemSteelGlider, 1 },
			{ (int)EStatType.ItemSteelTools, 1 },
			{ (int)EStatType.ItemMachineTools, 5 },
			{ (int)EStatType.ConsumptionCopperIngot, 500 },
			{ (int)EStatType.ConsumptionFirewood, 1500 },
			{ (int)EStatType.ConsumptionCandles, 100 },
			{ (int)EStatType.ConsumptionLeadIngots, 50 },
			{ (int)EStatType.ProductionCrossbowBolts, 1000 },
			{ (int)EStatType.KilledMonster25000, 1 }
		};

		/// <summary>
		/// The answer arrives through RunCallbacks at OnUserStatsReceived. Until then DataReady is
		/// false and SetStat ignores every call.
		/// </summary>
		public static void Initialize()
		{
			if (IsSteam)
			{
				SteamUserStats.RequestCurrentStats();
			}
		}

		public static void UploadIfNeeded()
		{
			if (!IsSteam || !IsDirty || IsUploading)
			{
				return;
			}
			if (uploadCooldown.IsRunning && uploadCooldown.Elapsed.TotalSeconds < UploadTimerMaxSeconds)
			{
				return;
			}
			// The cooldown restarts at each store, so the next one comes no sooner than 300
			// seconds later.
			uploadCooldown.Stop();
			uploadCooldown.Reset();
			uploadCooldown.Start();

			// IsDirty is cleared now, so stats set during the upload schedule another store.
			// IsUploading is cleared only by OnUserStatsStored.
			IsUploading = true;
			IsDirty = false;
			SteamUserStats.StoreStats();
		}

		public static void SetStat(EStatType stat, int value)
		{
			if (!DataReady || !IsSteam || GameManager.WorldContext.AreAchievementsDisabled)
			{
				return;
			}

			var index = (int)stat;

			// Equal or lower values, including repeats, do nothing.
			if (value <= LastKnownValues[index])
			{
				return;
			}

			LastKnownValues[index] = value;

			//cap value if necessary
			if (KnownMaxValues.TryGetValue(index, out var maxValue))
			{
				// The cache keeps the uncapped value while the sent value is capped. For example,
				// GeneralOutpostCount 7 is cached as 7 and sent as 4.
				value = value > maxValue ? maxValue : value;
			}
			
			var name = StatNames[index];

			//this actually returns the value remote
			if (SteamUserStats.GetStat(name, out int currentValue) && value > currentValue)
			{
				LastKnownValues[index] = value;
				SteamUserStats.SetStat(name, value);
				IsDirty = true;
			}
		}
		
		public static void OnUserStatsReceived(UserStatsReceived_t t)
		{
			DataReady = true;
		}

		public static void OnUserStatsStored(UserStatsStored_t t)
		{
			IsUploading = false;
		}
	}
}
