/*
 * Drives a server browser menu that collects servers from Steam matchmaking lists, from friends'
 * rich presence and from a UDP multicast listener on the LAN, and shows each server as one row
 * keyed by IP and port. Every source funnels into ReceivedItem, which creates a row or merges new
 * data into the existing row through AddData, applies the local filters and keeps the shown and
 * hidden counters in step. StartRefresh tears down the previous Steam request and LAN listener
 * through StopRefresh before clearing rows, so stale callbacks cannot add to the fresh list.
 * Selecting a row starts three Steam queries whose callbacks fill the detail panel with ping,
 * player and mod rule data. LAN results arrive on a background task and are passed back to the
 * main thread before any UI is touched.
 */
using Welremex;
using Steamworks;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Welremex.Collections;
using Welremex.UI.Localization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Version = VersionTracker.Version;

public class MultiplayerMenu : MonoBehaviour
{
	/// <summary>
	/// Snapshot of one server as seen by one source; a row holds one snapshot and merges later
	/// snapshots into it with AddData.
	/// </summary>
	public struct GameServerItem
	{
		public enum EServerSource
		{
			LanDiscovery,
			Steam
		}

		public IPAddress GameIP;

		public ushort GamePort;

		public Version ServerVersion;

		public ulong ServerID;

		public string ServerName;

		public int PlayersConnected;

		public int PlayersMax;

		public bool HasPassword;

		public bool IsMarkedModded;

		/// <summary>
		/// Round trip in milliseconds; LAN entries keep -1 because they carry no measured ping.
		/// </summary>
		public int PingMS;

		/// <summary>
		/// False when Steam had no successful response; such an entry holds only address data and
		/// "???" as its name, and AddData will not copy its stats over a row.
		/// </summary>
		public bool SuccesfullPing;

		public EServerSource Source;

		/// <summary>
		/// Only name, ID and address are set and SuccesfullPing stays false, so merging this into a
		/// responded row changes only identity fields, while a later responded Steam entry fills in
		/// all stats.
		/// </summary>
		public static GameServerItem FromFriends(string serverName, ulong serverID, IPAddress gameIP, ushort gamePort)
		{
			return new GameServerItem
			{
				ServerName = serverName,
				ServerID = serverID,
				GameIP = gameIP,
				GamePort = gamePort,
				Source = EServerSource.Steam
			};
		}

		/// <summary>
		/// The read order (port, four-part version, ID, name, connected and max players, password
		/// flag, modded flag) is the wire layout, so it must match the sender field for field.
		/// </summary>
		public GameServerItem(IPAddress point, ByteReader reader)
		{
			// LAN entries count as responsive, so the filters apply version and player checks to
			// them even without a ping figure.
			PingMS = -1;
			SuccesfullPing = true;
			GameIP = point;
			GamePort = reader.ReadU16();
			ServerVersion = new Version(reader.ReadVariableInt(), reader.ReadVariableInt(), reader.ReadVariableInt(), reader.ReadVariableInt());
			ServerID = reader.ReadU64();
			ServerName = reader.ReadString();
			PlayersConnected = reader.ReadVariableInt();
			PlayersMax = reader.ReadVariableInt();
			HasPassword = reader.ReadBool();
			IsMarkedModded = reader.ReadBool();
			Source = EServerSource.LanDiscovery;
		}

		/// <summary>
		/// Chaining to this() zeroes every field first, so a failed response leaves players, ID and
		/// version at their defaults.
		/// </summary>
		public GameServerItem(gameserveritem_t inner)
			: this()
		{
			GameIP = IPAddress.Parse(SteamManager.IntIPToString(inner.m_NetAdr.GetIP()));
			GamePort = inner.m_NetAdr.GetConnectionPort();
			PingMS = inner.m_nPing;
			SuccesfullPing = inner.m_bHadSuccessfulResponse;
			Source = EServerSource.Steam;
			if (inner.m_bHadSuccessfulResponse)
			{
				// Peels digits from the right: three, then two, two and two. Example: 70123045
				// gives [3]=45, then 70123 gives [2]=23, 701 gives [1]=1 and 7 gives [0]=7, so
				// 7.1.23.45. Values at or below 600000 leave the version at its default.
				int packedVersion = inner.m_nServerVersion;
				if (packedVersion > 600000)
				{
					ServerVersion = default(Version);
					ServerVersion[3] = packedVersion % 1000;
					packedVersion /= 1000;
					ServerVersion[2] = packedVersion % 100;
					packedVersion /= 100;
					ServerVersion[1] = packedVersion % 100;
					packedVersion /= 100;
					ServerVersion[0] = packedVersion % 100;
				}
				ServerID = inner.m_steamID.m_SteamID;
				ServerName = inner.GetServerName();
				PlayersConnected = inner.m_nPlayers;
				PlayersMax = inner.m_nMaxPlayers;
				HasPassword = inner.m_bPassword;
				IsMarkedModded = inner.GetGameTags().Contains("is_modded");
			}
			else
			{
				ServerName = "???";
			}
		}

		/// <summary>
		/// Address, port, ID and name come from other only when set (non-null or above zero).
		/// Version, player counts, flags and ping are copied only when other had a successful
		/// response, so a failed ping or a friends entry never wipes stats already on the row.
		/// </summary>
		public void AddData(GameServerItem other)
		{
			GameIP = other.GameIP ?? GameIP;
			GamePort = ((other.GamePort > 0) ? other.GamePort : GamePort);
			ServerID = ((other.ServerID > 0) ? other.ServerID : ServerID);
			ServerName = other.ServerName ?? ServerName;
			if (other.SuccesfullPing)
			{
				ServerVersion = other.ServerVersion;
				PlayersConnected = other.PlayersConnected;
				PlayersMax = other.PlayersMax;
				HasPassword = other.HasPassword;
				IsMarkedModded = other.IsMarkedModded;
				PingMS = other.PingMS;
				SuccesfullPing = true;
			}
		}
	}

	/// <summary>
	/// Chooses which sources StartRefresh queries; each setter restarts only when the value
	/// actually changes.
	/// </summary>
	private enum EBrowseType
	{
		Internet,
		LAN,
		Friends,
		History
	}

	/// <summary>
	/// Listens for server announcements on a multicast group across IPv4 interfaces from a
	/// background task until Close is called.
	/// </summary>
	private class LANDiscoverer
	{
		private const string MULTICAST_IP = "224.0.59.95";

		private Task ResponseReader;

		private CancellationTokenSource ResponseCancelToken;

		/// <summary>
		/// The task starts at once, and foundServer is invoked on that background thread, so
		/// callers must marshal any UI work.
		/// </summary>
		public LANDiscoverer(Action<GameServerItem> foundServer)
		{
			ResponseCancelToken = new CancellationTokenSource();
			CancellationToken token = ResponseCancelToken.Token;
			ResponseReader = Task.Run(delegate
			{
				Log.Write("Starting LAN Discovery Listener");
				List<Socket> sockets = new List<Socket>();
				try
				{
					foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
					{
						// Only interfaces that are up, multicast-capable and IPv4-capable get a
						// socket.
						if (networkInterface.OperationalStatus != OperationalStatus.Up || !networkInterface.SupportsMulticast || !networkInterface.Supports(NetworkInterfaceComponent.IPv4))
						{
							continue;
						}
						IPInterfaceProperties iPProperties = networkInterface.GetIPProperties();
						if (iPProperties == null)
						{
							continue;
						}
						foreach (UnicastIPAddressInformation unicastAddress in iPProperties.UnicastAddresses)
						{
							// Only the first IPv4 address of each interface is used; the break
							// below ends the scan for that interface.
							if (unicastAddress.Address.AddressFamily == AddressFamily.InterNetwork)
							{
								Log.Write($"Opening LAN Discovery on ip {unicastAddress.Address}");
								Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
								socket.Blocking = false;
								socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, optionValue: true);
								socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 3);
								socket.ExclusiveAddressUse = false;
								socket.Bind(new IPEndPoint(unicastAddress.Address, 27101));
								// Joins the group on this interface's own address so datagrams
								// sent to the group reach this socket.
								socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(IPAddress.Parse(MULTICAST_IP), unicastAddress.Address));
								sockets.Add(socket);
								break;
							}
						}
					}
					// With no socket the task ends at once; Close still waits and disposes
					// normally.
					if (sockets.Count == 0)
					{
						Log.WriteWarning("No network adapter for LAN discovery?");
						return;
					}
					byte[] buffer = new byte[2000];
					// Each pass polls every socket for up to 5 ms and reads at most one datagram
					// from each, then waits 100 ms on the token's wait handle, which cancellation
					// wakes at once instead of after the full wait.
					while (!token.IsCancellationRequested)
					{
						for (int i = 0; i < sockets.Count; i++)
						{
							if (sockets[i].Poll(5000, SelectMode.SelectRead))
							{
								int byteCount = sockets[i].Receive(buffer);
								ProcessPacket(buffer, byteCount);
							}
						}
						token.WaitHandle.WaitOne(100);
					}
				}
				finally
				{
					// The finally runs on cancellation, early return and exceptions, so every
					// socket opened above is disposed.
					Log.Write("Stopped LAN Discovery Listener");
					for (int j = 0; j < sockets.Count; j++)
					{
						sockets[j].Dispose();
					}
				}
				// Layout: a fixed 32-bit header value, a 32-bit body length, a 4-byte IPv4 address
				// and a compressed body. At least 8 bytes are needed for the two header fields,
				// and the length must equal the count minus 8, so a 60-byte datagram must declare
				// 52. Errors are logged and the packet dropped, so one bad datagram does not end
				// the listener.
				void ProcessPacket(byte[] buffer, int byteCount)
				{
					if (byteCount >= 8)
					{
						try
						{
							using ByteReader byteReader = ByteReader.Get(buffer, 0, byteCount);
							if (byteReader.ReadU32() != 2377855521u)
							{
								return;
							}
							int bodyLength = byteReader.ReadS32();
							if (bodyLength != byteCount - 8)
							{
								Log.Write($"Received LAN Discovery response, but length invalid; {bodyLength} written but received {byteCount - 8}");
								return;
							}
							// The address is taken from inside the packet, not from the datagram's
							// sender.
							IPAddress point = new IPAddress(byteReader.ReadBytes(4));
							using ByteReader reader = byteReader.ReadCompressed();
							GameServerItem serverItem = new GameServerItem(point, reader);
							foundServer(serverItem);
						}
						catch (Exception ex)
						{
							Log.WriteException(ex);
						}
					}
				}
			});
		}

		/// <summary>
		/// Signals the loop and blocks until the task ends; Task.Wait wraps failures in
		/// AggregateException, so cancellation forms are skipped and only other errors are logged
		/// before disposal.
		/// </summary>
		public void Close()
		{
			ResponseCancelToken.Cancel();
			try
			{
				ResponseReader.Wait();
			}
			catch (Exception exception)
			{
				if (!(exception is OperationCanceledException) && !(exception is TaskCanceledException) && !(exception is AggregateException aggregateException && aggregateException.InnerException is TaskCanceledException))
				{
					Log.WriteException("Exception in LANDiscoverer: ", exception);
				}
			}
			ResponseCancelToken.Dispose();
			ResponseReader.Dispose();
		}
	}

	private static readonly AppId_t SteamAppId = new AppId_t(0u);

	public ServerMenuItem ItemPrototype;

	public RectTransform ItemContainer;

	public Scrollbar ItemListScrollbar;

	public TextMeshProUGUI ServerCountHeader;

	public GameObject RefreshingListObject;

	public TextMeshProUGUI selectedName;

	public TextMeshProUGUI selectedPlayerCount;

	public TextMeshProUGUI selectedPing;

	public TextMeshProUGUI selectedAddress;

	public TextMeshProUGUI selectedColonistCount;

	public TextMeshProUGUI selectedPassworded;

	public Transform selectedModsPrototype;

	public Transform selectedModsParent;

	public Transform selectedPlayersPrototype;

	public Transform selectedPlayersParent;

	/// <summary>
	/// ActiveShown and ActiveHidden count active and inactive rows; their sum matches
	/// ActiveItems.Count as long as every change goes through ReceivedItem, RefreshWithFilters or
	/// ResetList.
	/// </summary>
	private int ActiveShown;

	private int ActiveHidden;

	private ServerMenuItem SelectedItem;

	/// <summary>
	/// The comparer orders endpoints by their text, so the same IP and port from any source resolve
	/// to one row.
	/// </summary>
	private Welremex.Collections.SortedList<IPEndPoint, ServerMenuItem> ActiveItems = new Welremex.Collections.SortedList<IPEndPoint, ServerMenuItem>(30, (IPEndPoint a, IPEndPoint b) => a.ToString().CompareTo(b.ToString()));

	/// <summary>
	/// Handles of the three detail queries for the selected server; Invalid means none is
	/// outstanding, and each callback resets its handle when done.
	/// </summary>
	private HServerQuery SelectedPingQuery;

	/// <summary>
	/// Response objects are created once in RePingSelected and reused for later selections.
	/// </summary>
	private ISteamMatchmakingPingResponse SelectedPingResponse;

	private HServerQuery SelectedPlayerQuery;

	private ISteamMatchmakingPlayersResponse SelectedPlayerResponse;

	private HServerQuery SelectedRulesQuery;

	private ISteamMatchmakingRulesResponse SelectedRulesResponse;

	private HServerListRequest MatchmakerRequest;

	/// <summary>
	/// Held for the lifetime of the request and dropped by StopRefresh together with the handle.
	/// </summary>
	private ISteamMatchmakingServerListResponse MatchmakerDelegates;

	private LANDiscoverer LANDiscovery;

	private bool showFull = true;

	private bool showEmpty = true;

	private bool showIncompatible;

	private bool showModded = true;

	private bool showPassworded = true;

	private EBrowseType BrowseType;

	private Comparison<ServerMenuItem> ActiveSorter;

	/// <summary>
	/// Set in Start and cleared in OnDestroy only if it still points at this menu, so a newer
	/// instance is not unset.
	/// </summary>
	public static MultiplayerMenu Instance;

	private void Start()
	{
		Instance = this;
	}

	/// <summary>
	/// Showing the menu starts a full refresh; hiding it stops discovery and cancels queries.
	/// </summary>
	private void OnEnable()
	{
		StartRefresh();
	}

	private void OnDisable()
	{
		StopRefresh();
	}

	private void OnDestroy()
	{
		if (Instance == this)
		{
			Instance = null;
		}
	}

	public ServerMenuItem GetSelected()
	{
		return SelectedItem;
	}

	/// <summary>
	/// Shows the cached data at once, then RePingSelected asks the server directly; the answers
	/// refresh the panel through ReceivedItem.
	/// </summary>
	public void SetSelected(ServerMenuItem item)
	{
		SelectedItem = item;
		UpdateSelectedMenu();
		RePingSelected();
	}

	/// <summary>
	/// Requires a non-null SelectedItem. Clears old mod and player rows, cancels outstanding
	/// queries so their late callbacks cannot mix into the new selection, then starts ping, player
	/// and rules queries on the same IP and port.
	/// </summary>
	private void RePingSelected()
	{
		ClearSelected();
		uint iP = NetworkSteam.IPToUint(SelectedItem.ServerItem.GameIP);
		ushort gamePort = SelectedItem.ServerItem.GamePort;
		if (SelectedPingQuery != HServerQuery.Invalid)
		{
			SteamMatchmakingServers.CancelServerQuery(SelectedPingQuery);
		}
		if (SelectedPlayerQuery != HServerQuery.Invalid)
		{
			SteamMatchmakingServers.CancelServerQuery(SelectedPlayerQuery);
		}
		if (SelectedRulesQuery != HServerQuery.Invalid)
		{
			SteamMatchmakingServers.CancelServerQuery(SelectedRulesQuery);
		}
		if (SelectedPingResponse == null)
		{
			SelectedPingResponse = new ISteamMatchmakingPingResponse(PingResponded, PingFailed);
			SelectedPlayerResponse = new ISteamMatchmakingPlayersResponse(PlayerResponded, PlayerCompleted, PlayerCompleted);
			SelectedRulesResponse = new ISteamMatchmakingRulesResponse(RulesResponded, RulesCompleted, RulesCompleted);
		}
		SelectedPingQuery = SteamMatchmakingServers.PingServer(iP, gamePort, SelectedPingResponse);
		SelectedPlayerQuery = SteamMatchmakingServers.PlayerDetails(iP, gamePort, SelectedPlayerResponse);
		SelectedRulesQuery = SteamMatchmakingServers.ServerRules(iP, gamePort, SelectedRulesResponse);
	}

	private void UpdateSelectedMenu()
	{
		GameServerItem serverItem = SelectedItem.ServerItem;
		selectedName.text = serverItem.ServerName;
		selectedPlayerCount.text = $"{serverItem.PlayersConnected} / {serverItem.PlayersMax}";
		selectedPing.text = (serverItem.SuccesfullPing ? serverItem.PingMS.ToString() : "???");
		// The address is shown only when the sensitive data setting is on; otherwise a dash.
		if (SavedVariables.Get.ShowSensitiveDataMode)
		{
			selectedAddress.text = $"{serverItem.GameIP}:{serverItem.GamePort}";
		}
		else
		{
			selectedAddress.text = "-";
		}
		string translation = (serverItem.HasPassword ? "general.yes" : "general.no");
		selectedPassworded.text = Locale.GetTranslation(translation);
	}

	public void SetInternet()
	{
		if (BrowseType != EBrowseType.Internet)
		{
			BrowseType = EBrowseType.Internet;
			StartRefresh();
		}
	}

	public void SetLAN()
	{
		if (BrowseType != EBrowseType.LAN)
		{
			BrowseType = EBrowseType.LAN;
			StartRefresh();
		}
	}

	public void SetHistory()
	{
		if (BrowseType != EBrowseType.History)
		{
			BrowseType = EBrowseType.History;
			StartRefresh();
		}
	}

	public void SetFriends()
	{
		if (BrowseType != EBrowseType.Friends)
		{
			BrowseType = EBrowseType.Friends;
			StartRefresh();
		}
	}

	/// <summary>
	/// Full, empty, passworded and modded map to Steam matchmaking filters, so changing them
	/// restarts the query; incompatibility has no server-side filter and is only re-applied to
	/// existing rows.
	/// </summary>
	public void SetShowFull(bool state)
	{
		if (showFull != state)
		{
			showFull = state;
			StartRefresh();
		}
	}

	public void SetShowEmpty(bool state)
	{
		if (showEmpty != state)
		{
			showEmpty = state;
			StartRefresh();
		}
	}

	public void SetShowIncompatible(bool state)
	{
		if (showIncompatible != state)
		{
			showIncompatible = state;
			RefreshWithFilters();
		}
	}

	public void SetShowPassworded(bool state)
	{
		if (showPassworded != state)
		{
			showPassworded = state;
			StartRefresh();
		}
	}

	public void SetShowModded(bool state)
	{
		if (showModded != state)
		{
			showModded = state;
			StartRefresh();
		}
	}

	/// <summary>
	/// The descending variants swap the parameter names, so the same body compares the second row
	/// against the first and reverses the order.
	/// </summary>
	public void SetSortPing(bool ascending)
	{
		if (ascending)
		{
			ActiveSorter = (ServerMenuItem a, ServerMenuItem b) => a.ServerItem.PingMS.CompareTo(b.ServerItem.PingMS);
		}
		else
		{
			ActiveSorter = (ServerMenuItem b, ServerMenuItem a) => a.ServerItem.PingMS.CompareTo(b.ServerItem.PingMS);
		}
		ReSortList();
	}

	public void SetSortPlayers(bool ascending)
	{
		if (ascending)
		{
			ActiveSorter = delegate(ServerMenuItem a, ServerMenuItem b)
			{
				int comparison = a.ServerItem.PlayersConnected.CompareTo(b.ServerItem.PlayersConnected);
				// Ties on connected players fall back to the maximum, so ascending 3/10 sorts
				// before 3/20.
				return (comparison == 0) ? a.ServerItem.PlayersMax.CompareTo(b.ServerItem.PlayersMax) : comparison;
			};
		}
		else
		{
			ActiveSorter = delegate(ServerMenuItem b, ServerMenuItem a)
			{
				int comparison = a.ServerItem.PlayersConnected.CompareTo(b.ServerItem.PlayersConnected);
				return (comparison == 0) ? a.ServerItem.PlayersMax.CompareTo(b.ServerItem.PlayersMax) : comparison;
			};
		}
		ReSortList();
	}

	public void SetSortVeresion(bool ascending)
	{
		if (ascending)
		{
			ActiveSorter = (ServerMenuItem a, ServerMenuItem b) => a.ServerItem.ServerVersion.CompareTo(b.ServerItem.ServerVersion);
		}
		else
		{
			ActiveSorter = (ServerMenuItem b, ServerMenuItem a) => a.ServerItem.ServerVersion.CompareTo(b.ServerItem.ServerVersion);
		}
		ReSortList();
	}

	public void SetSortName(bool ascending)
	{
		if (ascending)
		{
			ActiveSorter = (ServerMenuItem a, ServerMenuItem b) => a.ServerItem.ServerName.CompareTo(b.ServerItem.ServerName);
		}
		else
		{
			ActiveSorter = (ServerMenuItem b, ServerMenuItem a) => a.ServerItem.ServerName.CompareTo(b.ServerItem.ServerName);
		}
		ReSortList();
	}

	/// <summary>
	/// Refreshes the existing Steam request in place without clearing rows, so results merge into
	/// current rows; with no request, as in LAN mode, only the LAN listener restarts.
	/// </summary>
	public void StartRefreshQuick()
	{
		if (MatchmakerRequest != HServerListRequest.Invalid)
		{
			RefreshingListObject.SetActive(true);
			SteamMatchmakingServers.RefreshQuery(MatchmakerRequest);
			if (SelectedItem != null)
			{
				RePingSelected();
			}
		}
		RestartLANDiscovery();
	}

	/// <summary>
	/// StopRefresh releases the previous request before ResetList destroys rows, and a fresh
	/// response object is built for each new request.
	/// </summary>
	public void StartRefresh()
	{
		StopRefresh();
		ResetList();
		ItemListScrollbar.value = 1f;
		MatchmakerDelegates = new ISteamMatchmakingServerListResponse(OnServerListResponseSuccess, OnServerListResponseFail, OnServerListRefreshComplete);
		MatchMakingKeyValuePair_t[] matchmakingArgs = GetMatchmakingArgs();
		switch (BrowseType)
		{
		// Friends and Internet also add servers from friends' rich presence; Internet additionally
		// listens on the LAN, while LAN mode makes no Steam request and leaves MatchmakerRequest
		// Invalid.
		case EBrowseType.Friends:
			FriendsRichPresenceDiscovery();
			MatchmakerRequest = SteamMatchmakingServers.RequestFriendsServerList(SteamAppId, matchmakingArgs, (uint)matchmakingArgs.Length, MatchmakerDelegates);
			break;
		case EBrowseType.History:
			MatchmakerRequest = SteamMatchmakingServers.RequestHistoryServerList(SteamAppId, matchmakingArgs, (uint)matchmakingArgs.Length, MatchmakerDelegates);
			break;
		case EBrowseType.Internet:
			RestartLANDiscovery();
			FriendsRichPresenceDiscovery();
			MatchmakerRequest = SteamMatchmakingServers.RequestInternetServerList(SteamAppId, matchmakingArgs, (uint)matchmakingArgs.Length, MatchmakerDelegates);
			break;
		case EBrowseType.LAN:
			RestartLANDiscovery();
			break;
		default:
			Log.WriteWarning("Unexpected browse type: {0}", BrowseType);
			break;
		}
		RefreshingListObject.SetActive(true);
	}

	/// <summary>
	/// The game directory pair is always sent; "gametagsnor" excludes servers carrying a tag, and
	/// the valueless "hasplayers" and "notfull" keys drop empty and full servers.
	/// </summary>
	private MatchMakingKeyValuePair_t[] GetMatchmakingArgs()
	{
		List<MatchMakingKeyValuePair_t> matchmakingArgs = new List<MatchMakingKeyValuePair_t>();
		matchmakingArgs.Add(new MatchMakingKeyValuePair_t
		{
			m_szKey = "gamedir",
			m_szValue = "Colony Survival"
		});
		if (!showPassworded)
		{
			matchmakingArgs.Add(new MatchMakingKeyValuePair_t
			{
				m_szKey = "gametagsnor",
				m_szValue = "is_passworded"
			});
		}
		if (!showModded)
		{
			matchmakingArgs.Add(new MatchMakingKeyValuePair_t
			{
				m_szKey = "gametagsnor",
				m_szValue = "is_modded"
			});
		}
		if (!showEmpty)
		{
			matchmakingArgs.Add(new MatchMakingKeyValuePair_t
			{
				m_szKey = "hasplayers"
			});
		}
		if (!showFull)
		{
			matchmakingArgs.Add(new MatchMakingKeyValuePair_t
			{
				m_szKey = "notfull"
			});
		}
		return matchmakingArgs.ToArray();
	}

	/// <summary>
	/// Scans immediate friends for a parsable "connect" rich presence value and adds a row named
	/// after the nickname, or the persona name when there is no nickname.
	/// </summary>
	private void FriendsRichPresenceDiscovery()
	{
		int friendCount = SteamFriends.GetFriendCount(EFriendFlags.k_EFriendFlagImmediate);
		for (int i = 0; i < friendCount; i++)
		{
			CSteamID friendID = SteamFriends.GetFriendByIndex(i, EFriendFlags.k_EFriendFlagImmediate);
			if (GameManager.TryParseRichConnect(SteamFriends.GetFriendRichPresence(friendID, "connect"), out var serverID, out var connectIPPort))
			{
				ReceivedItem(GameServerItem.FromFriends((SteamFriends.GetPlayerNickname(friendID) ?? SteamFriends.GetFriendPersonaName(friendID)) + "'s game", serverID, connectIPPort.Address, (ushort)connectIPPort.Port));
			}
		}
	}

	/// <summary>
	/// Closing the old listener first keeps a single listener alive. Results hop to the main
	/// thread, and the null check on RefreshingListObject skips them once the menu is destroyed,
	/// since destroyed Unity objects compare equal to null.
	/// </summary>
	private void RestartLANDiscovery()
	{
		LANDiscovery?.Close();
		LANDiscovery = new LANDiscoverer(delegate(GameServerItem pingresult)
		{
			ThreadManager.InvokeOnMainThread(delegate
			{
				if (RefreshingListObject != null)
				{
					ReceivedItem(pingresult);
				}
			});
		});
		// A queued main-thread callback, given 3.0, re-sorts and hides the refreshing indicator,
		// since LAN mode has no Steam completion callback to do so.
		ThreadManager.InvokeOnMainThread(delegate
		{
			if (RefreshingListObject != null)
			{
				ReSortList();
				RefreshingListObject.SetActive(false);
			}
		}, 3.0);
	}

	/// <summary>
	/// Steam calls are made only when Steam is active, but the handles are reset either way so
	/// later checks see nothing outstanding.
	/// </summary>
	public void StopRefresh()
	{
		LANDiscovery?.Close();
		LANDiscovery = null;
		if (MatchmakerRequest != HServerListRequest.Invalid)
		{
			if (SteamManager.IsSteam)
			{
				SteamMatchmakingServers.ReleaseRequest(MatchmakerRequest);
			}
			MatchmakerRequest = HServerListRequest.Invalid;
			MatchmakerDelegates = null;
		}
		if (SelectedPingQuery != HServerQuery.Invalid)
		{
			if (SteamManager.IsSteam)
			{
				SteamMatchmakingServers.CancelServerQuery(SelectedPingQuery);
			}
			SelectedPingQuery = HServerQuery.Invalid;
		}
		if (SelectedPlayerQuery != HServerQuery.Invalid)
		{
			if (SteamManager.IsSteam)
			{
				SteamMatchmakingServers.CancelServerQuery(SelectedPlayerQuery);
			}
			SelectedPlayerQuery = HServerQuery.Invalid;
		}
		if (SelectedRulesQuery != HServerQuery.Invalid)
		{
			if (SteamManager.IsSteam)
			{
				SteamMatchmakingServers.CancelServerQuery(SelectedRulesQuery);
			}
			SelectedRulesQuery = HServerQuery.Invalid;
		}
		RefreshingListObject.SetActive(false);
	}

	public void ConnectLocalServer()
	{
		GameManager.StartNetworking(Scenes.ConnectionScreen.EConnectionType.LocalHost);
	}

	/// <summary>
	/// Queues the IP endpoint, the Steam ID or both, whichever the entry has; with neither, nothing
	/// starts.
	/// </summary>
	public void ConnectSelected()
	{
		if (SelectedItem != null)
		{
			bool hasTarget = false;
			if (SelectedItem.ServerItem.GameIP != null)
			{
				GameManager.QueuedServerIP = new IPEndPoint(SelectedItem.ServerItem.GameIP, SelectedItem.ServerItem.GamePort);
				hasTarget = true;
			}
			if (SelectedItem.ServerItem.ServerID != 0)
			{
				GameManager.QueuedServerID = SelectedItem.ServerItem.ServerID;
				hasTarget = true;
			}
			if (hasTarget)
			{
				GameManager.StartNetworking(Scenes.ConnectionScreen.EConnectionType.Steam);
			}
		}
	}

	/// <summary>
	/// Reorders rows by sibling index in the container; without a sorter rows keep creation order.
	/// Sorting a clone leaves the key order of ActiveItems untouched.
	/// </summary>
	private void ReSortList()
	{
		if (ActiveSorter == null)
		{
			return;
		}
		List<ServerMenuItem> sortedItems = ActiveItems.CloneValues();
		sortedItems.Sort(ActiveSorter);
		for (int i = 0; i < sortedItems.Count; i++)
		{
			sortedItems[i].transform.SetSiblingIndex(i);
		}
	}

	/// <summary>
	/// Recomputes both counters from scratch instead of adjusting them.
	/// </summary>
	private void RefreshWithFilters()
	{
		ActiveHidden = 0;
		ActiveShown = 0;
		for (int i = 0; i < ActiveItems.Count; i++)
		{
			ServerMenuItem item = ActiveItems.GetValueAtIndex(i);
			bool passes = PassesFilter(item.ServerItem);
			item.gameObject.SetActive(passes);
			if (passes)
			{
				ActiveShown++;
			}
			else
			{
				ActiveHidden++;
			}
		}
		UpdateServerCount();
	}

	/// <summary>
	/// With showIncompatible on, a server that never responded passes and skips the player checks.
	/// The version check applies to responded servers and to entries without a Steam ID, so a
	/// friends entry with an ID skips it. A 10/10 server is hidden when showFull is off.
	/// </summary>
	private bool PassesFilter(GameServerItem item)
	{
		if (showIncompatible && !item.SuccesfullPing)
		{
			return true;
		}
		if (!showFull && item.PlayersConnected >= item.PlayersMax)
		{
			return false;
		}
		if (!showEmpty && item.PlayersConnected == 0)
		{
			return false;
		}
		if (!showIncompatible && (item.SuccesfullPing || item.ServerID == 0L) && !VersionTrackerClient.IsConnectable(item.ServerVersion))
		{
			return false;
		}
		return true;
	}

	private void ResetList()
	{
		SelectedItem = null;
		selectedName.text = null;
		selectedPlayerCount.text = null;
		selectedPing.text = null;
		selectedAddress.text = null;
		selectedColonistCount.text = null;
		selectedPassworded.text = null;
		ClearSelected();
		for (int i = 0; i < ActiveItems.Count; i++)
		{
			// Unity defers Destroy to the end of the frame, so the index loop still reaches every
			// row before Clear empties the map.
			UnityEngine.Object.Destroy(ActiveItems.GetValueAtIndex(i).gameObject);
		}
		ActiveItems.Clear();
		ActiveHidden = 0;
		ActiveShown = 0;
		UpdateServerCount();
	}

	private void ClearSelected()
	{
		// Inactive children are kept; row clones are made while their template is active, so they
		// start active and are removed here.
		for (int i = 0; i < selectedModsParent.childCount; i++)
		{
			GameObject modRow = selectedModsParent.GetChild(i).gameObject;
			if (modRow.activeSelf)
			{
				UnityEngine.Object.Destroy(modRow);
			}
		}
		for (int j = 0; j < selectedPlayersParent.childCount; j++)
		{
			GameObject playerRow = selectedPlayersParent.GetChild(j).gameObject;
			if (playerRow.activeSelf)
			{
				UnityEngine.Object.Destroy(playerRow);
			}
		}
		selectedColonistCount.text = null;
	}

	private void OnServerListRefreshComplete(HServerListRequest request, EMatchMakingServerResponse response)
	{
		ReSortList();
		RefreshingListObject.SetActive(false);
	}

	/// <summary>
	/// Success and failure both fetch the details and pass them on; an entry without a successful
	/// response carries only address data and "???" as its name.
	/// </summary>
	private void OnServerListResponseSuccess(HServerListRequest request, int index)
	{
		ReceivedItem(new GameServerItem(SteamMatchmakingServers.GetServerDetails(request, index)));
	}

	private void OnServerListResponseFail(HServerListRequest request, int index)
	{
		ReceivedItem(new GameServerItem(SteamMatchmakingServers.GetServerDetails(request, index)));
	}

	/// <summary>
	/// Adds a new row or merges into an existing one, keeping ActiveShown and ActiveHidden in step
	/// with each row's active state. The filter uses the merged item, not the incoming one.
	/// </summary>
	private void ReceivedItem(GameServerItem item)
	{
		// Rows are keyed by address and port only, so one server seen by LAN, friends and Steam
		// ends up as one row.
		IPEndPoint key = new IPEndPoint(item.GameIP, item.GamePort);
		bool wasActive = false;
		bool existed = false;
		if (!ActiveItems.TryGetValue(key, out var row))
		{
			// The template is briefly activated so the clone starts active, then hidden again so
			// the template stays out of the list.
			ItemPrototype.gameObject.SetActive(value: true);
			row = UnityEngine.Object.Instantiate(ItemPrototype, ItemContainer);
			ActiveItems.Add(key, row);
			ItemPrototype.gameObject.SetActive(value: false);
			row.SetData(item);
		}
		else
		{
			wasActive = row.gameObject.activeSelf;
			existed = true;
			row.AddData(item);
		}
		bool passes = PassesFilter(row.ServerItem);
		row.gameObject.SetActive(passes);
		// An existing hidden row whose merged data now passes moves one count from hidden to
		// shown; an unchanged state leaves the counters alone.
		if (existed)
		{
			if (passes != wasActive)
			{
				if (passes)
				{
					ActiveShown++;
					ActiveHidden--;
				}
				else
				{
					ActiveShown--;
					ActiveHidden++;
				}
			}
		}
		else if (passes)
		{
			ActiveShown++;
		}
		else
		{
			ActiveHidden++;
		}
		UpdateServerCount();
		// Keeps the detail panel current when merged data belongs to the selected row, as after
		// PingResponded.
		if (row == SelectedItem)
		{
			UpdateSelectedMenu();
		}
	}

	private void UpdateServerCount()
	{
		// Shows visible rows over all rows, so 12 rows with 3 filtered out gives "(9/12)".
		ServerCountHeader.text = $"{Locale.GetTranslation("multiplayermenu.servers")} ({ActiveShown}/{ActiveItems.Count})";
	}

	/// <summary>
	/// Sends the fresh ping through ReceivedItem so both the list row and the detail panel pick it
	/// up.
	/// </summary>
	private void PingResponded(gameserveritem_t item)
	{
		ReceivedItem(new GameServerItem(item));
		SelectedPingQuery = HServerQuery.Invalid;
	}

	private void PingFailed()
	{
		SelectedPingQuery = HServerQuery.Invalid;
	}

	/// <summary>
	/// Each player arrives as a separate callback and gets a row cloned while the template is
	/// briefly active. Play time shows only non-zero leading units: 3725 seconds gives 1h 2m 5s, 45
	/// seconds gives 45s.
	/// </summary>
	private void PlayerResponded(string playerName, int score, float timePlayed)
	{
		selectedPlayersPrototype.gameObject.SetActive(value: true);
		Transform playerRow = UnityEngine.Object.Instantiate(selectedPlayersPrototype, selectedPlayersParent);
		playerRow.GetChild(0).GetComponent<TextMeshProUGUI>().text = playerName;
		playerRow.GetChild(1).GetComponent<TextMeshProUGUI>().text = score.ToString();
		TimeSpan timeSpan = TimeSpan.FromSeconds(timePlayed);
		string text;
		if (timeSpan.Days > 0)
		{
			text = $"{timeSpan.Days}d {timeSpan.Hours}h {timeSpan.Minutes}m {timeSpan.Seconds}s";
		}
		else if (timeSpan.Hours > 0)
		{
			text = $"{timeSpan.Hours}h {timeSpan.Minutes}m {timeSpan.Seconds}s";
		}
		else if (timeSpan.Minutes > 0)
		{
			text = $"{timeSpan.Minutes}m {timeSpan.Seconds}s";
		}
		else
		{
			text = $"{timeSpan.Seconds}s";
		}
		playerRow.GetChild(2).GetComponent<TextMeshProUGUI>().text = text;
		selectedPlayersPrototype.gameObject.SetActive(value: false);
	}

	/// <summary>
	/// Bound to both the completion and failure callbacks; with a single child under the parent, a
	/// "none" row is added before the handle is reset.
	/// </summary>
	private void PlayerCompleted()
	{
		if (selectedPlayersParent.childCount == 1)
		{
			selectedPlayersPrototype.gameObject.SetActive(value: true);
			UnityEngine.Object.Instantiate(selectedPlayersPrototype, selectedPlayersParent).GetChild(0).GetComponent<TextMeshProUGUI>()
				.text = Locale.GetTranslation("general.none");
			selectedPlayersPrototype.gameObject.SetActive(value: false);
		}
		SelectedPlayerQuery = HServerQuery.Invalid;
	}

	/// <summary>
	/// A "_MOD:" rule becomes a mod row with the prefix cut, so "_MOD:Foo" with value "1.2" shows
	/// Foo and 1.2; the colonist count rule fills its label, and any other rule is only logged.
	/// </summary>
	private void RulesResponded(string rule, string value)
	{
		if (rule.StartsWith("_MOD:"))
		{
			selectedModsPrototype.gameObject.SetActive(value: true);
			Transform modRow = UnityEngine.Object.Instantiate(selectedModsPrototype, selectedModsParent);
			modRow.GetChild(0).GetComponent<TextMeshProUGUI>().text = rule.Substring("_MOD:".Length);
			modRow.GetChild(1).GetComponent<TextMeshProUGUI>().text = value;
			selectedModsPrototype.gameObject.SetActive(value: false);
		}
		else if (rule.StartsWith("_COLONISTCOUNT"))
		{
			selectedColonistCount.text = value;
		}
		else
		{
			Log.Write("Received unexpected rule: {0} -> {1}", rule, value);
		}
	}

	/// <summary>
	/// Bound to both completion and failure; with a single child under the mods parent, a "none"
	/// row is added before the handle is reset.
	/// </summary>
	private void RulesCompleted()
	{
		if (selectedModsParent.childCount == 1)
		{
			selectedModsPrototype.gameObject.SetActive(value: true);
			UnityEngine.Object.Instantiate(selectedModsPrototype, selectedModsParent).GetChild(0).GetComponent<TextMeshProUGUI>()
				.text = Locale.GetTranslation("general.none");
			selectedModsPrototype.gameObject.SetActive(value: false);
		}
		SelectedRulesQuery = HServerQuery.Invalid;
	}
}
