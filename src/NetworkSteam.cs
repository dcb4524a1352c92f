/*
 * Connects the client to a game server over one of three transports: a direct TCP socket, a Steam
 * networking connection by IP address, or a Steam peer-to-peer connection by Steam ID. It then
 * gives one send and receive surface over whichever transport is live. The constructors pick the
 * transport. TCP paths send the login packet at once, while Steam paths start in a testing state,
 * and OnLostSteamConnection switches between the ID and IP targets when an attempt drops.
 * OnConnectionMade answers the server's version reply with an auth ticket, SetAuthorized publishes
 * rich presence, and CloseInternal cancels the ticket, sends a disconnect and resets the state
 * that all these methods share.
 */
using Assets.colonyshared.SteamWrapped;
using Welremex;
using Welremex.Networking;
using Scenes.ConnectionScreen;
using Shared.Networking;
using Steamworks;
using System;
using System.Linq;
using System.Net;

public class NetworkSteam : INetwork
{
    /// <summary>
    /// The order of these values matters because TryGetMessage compares with less-than: any state
    /// below Authorizing cannot receive messages yet.
    /// </summary>
    public enum ConnectionState
    {
        None,
        TestingIP,
        TestingID,
        Authorizing,
        Authorized
    }

    /// <summary>
    /// Current handshake stage; it starts at None and goes back to None after CloseInternal or a
    /// failed fallback.
    /// </summary>
    private ConnectionState gameServerConnection;

    /// <summary>
    /// Makes OnConnectionMade reply at most once per connection; CloseInternal clears it.
    /// </summary>
    private bool sentTicket;

    private bool requiredTicket;

    /// <summary>
    /// Kept so CloseInternal can cancel the ticket issued in OnConnectionMade.
    /// </summary>
    private HAuthTicket ticket;

    /// <summary>
    /// The IP target and the ID target are both kept for fallback; OnLostSteamConnection sets the
    /// one that failed to null.
    /// </summary>
    public SteamNetworkingIPAddr? serverIP;

    public ulong? serverID;

    /// <summary>
    /// The default handle means there is no Steam connection, which Send, TryGetMessage, OnUpdate
    /// and CloseInternal all check.
    /// </summary>
    public HSteamNetConnection serverSteam;

    /// <summary>
    /// Static, so relay access and the debug hook are set up once for all instances.
    /// </summary>
    private static bool DidInitRelayNetworkAccess;

    /// <summary>
    /// When this is non-null, Send, TryGetMessage and OnUpdate use TCP instead of Steam.
    /// </summary>
    private TCPWrapper TCPSocket;

    /// <summary>
    /// Holding the delegate in a static field keeps it referenced for as long as native Steam code
    /// may call it.
    /// </summary>
    private static FSteamNetworkingSocketsDebugOutput debugMethod;

    public ConnectionState GameServerConnection => gameServerConnection;

    /// <summary>
    /// A one-slot buffer reused on every receive, so each TryGetMessage call pulls at most one
    /// Steam message.
    /// </summary>
    private IntPtr[] MessagesWrapper = new IntPtr[1];

    /// <summary>
    /// For a TCP connection that is already open; SendInitialPacket moves the state to Authorizing
    /// at once.
    /// </summary>
    public NetworkSteam(TCPWrapper tcp)
    {
        TCPSocket = tcp;
        SendInitialPacket();
    }

    /// <summary>
    /// Tries in order: direct TCP for a private IPv4 address, then Steam by ID, then Steam by IP.
    /// </summary>
    public NetworkSteam(SteamNetworkingIPAddr? ipMaybe, ulong? steamID)
    {
        if (!DidInitRelayNetworkAccess)
        {
            DidInitRelayNetworkAccess = true;
            SteamNetworkingUtils.InitRelayNetworkAccess();
            // A log level of 0 leaves Steam debug output off; any positive value is cast to the
            // Steam output type and used as the level.
            if (GameManager.Instance.ClientSettings.NetworkSettings.SteamNetworkingLogLevel > 0)
            {
                debugMethod = delegate(ESteamNetworkingSocketsDebugOutputType outputType, System.Text.StringBuilder message)
                {
                    Log.Write(string.Format("NETWORK: {0} - {1}", outputType, message));
                };
                SteamNetworkingUtils.SetDebugOutputFunction((ESteamNetworkingSocketsDebugOutputType)GameManager.Instance.ClientSettings.NetworkSettings.SteamNetworkingLogLevel, debugMethod);
            }
        }
        if (ipMaybe.HasValue)
        {
            ipMaybe.Value.ToString(out var ipText, true);
            Log.Write("Set target IP to " + ipText);
        }
        if (steamID.HasValue)
        {
            Log.Write(string.Format("Set target ID to {0}", steamID.Value));
        }
        serverIP = ipMaybe;
        serverID = steamID;
        bool connectToIP = false;
        if (ipMaybe.HasValue)
        {
            SteamNetworkingIPAddr address = ipMaybe.Value;
            bool isIPv4 = true;
            for (int i = 0; i < 10; i++)
            {
                if (address.m_ipv6[i] != 0)
                {
                    isIPv4 = false;
                    break;
                }
            }
            if (address.m_ipv6[10] != byte.MaxValue || address.m_ipv6[11] != byte.MaxValue)
            {
                isIPv4 = false;
            }
            bool isLocal = false;
            // Matches 192.168.x.x, 10.x.x.x, 172.16.x.x through 172.31.x.x, and exactly 127.0.0.1.
            if (isIPv4 && ((address.m_ipv6[12] == 192 && address.m_ipv6[13] == 168) || address.m_ipv6[12] == 10 || (address.m_ipv6[12] == 172 && address.m_ipv6[13] >= 16 && address.m_ipv6[13] < 32) || (address.m_ipv6[12] == 127 && address.m_ipv6[13] == 0 && address.m_ipv6[14] == 0 && address.m_ipv6[15] == 1)))
            {
                isLocal = true;
                if (GameManager.Instance.ClientSettings.NetworkSettings.AllowDirectConnectionLocal)
                {
                    TCPWrapper tcp = new TCPWrapper();
                    string ipv4Address = $"{address.m_ipv6[12]}.{address.m_ipv6[13]}.{address.m_ipv6[14]}.{address.m_ipv6[15]}";
                    // On success Steam is skipped entirely: the state becomes Authorizing, login
                    // is sent and the constructor returns. On failure the code falls through to
                    // the Steam options.
                    if (tcp.Connect(ipv4Address, address.m_port))
                    {
                        Log.Write("Connected to " + ipv4Address + " as local IP");
                        gameServerConnection = ConnectionState.Authorizing;
                        TCPSocket = tcp;
                        SendInitialPacket();
                        return;
                    }
                    Log.Write("Tried to connect to " + ipv4Address + " as local IP but failed");
                }
                else
                {
                    Log.Write("Skipping local direct connection; configurated as disallowed");
                }
            }
            // Only a non-local address enables the Steam-by-IP attempt, so a local address whose
            // TCP attempt failed can only continue by ID.
            if (!isLocal && GameManager.Instance.ClientSettings.NetworkSettings.AllowDirectConnectionOnline)
            {
                connectToIP = true;
            }
            else
            {
                Log.Write("Skipping online direct connection; configurated as disallowed");
            }
        }
        // ID wins when both targets are set; the IP stays in serverIP so OnLostSteamConnection can
        // fall back to it.
        if (steamID.HasValue)
        {
            gameServerConnection = ConnectionState.TestingID;
            SteamNetworkingIdentity pIdentity = default(SteamNetworkingIdentity);
            pIdentity.SetSteamID64(steamID.Value);
            Log.Write($"Connecting by id to {steamID.Value}");
            serverSteam = SteamNetworkingSockets.ConnectP2P(ref pIdentity, 0, 0, new SteamNetworkingConfigValue_t[0]);
        }
        else if (connectToIP)
        {
            gameServerConnection = ConnectionState.TestingIP;
            SteamNetworkingIPAddr pAddress = ipMaybe.Value;
            pAddress.ToString(out var ipText, true);
            Log.Write("Connecting by ip to " + ipText);
            serverSteam = SteamNetworkingSockets.ConnectByIPAddress(ref pAddress, 0, new SteamNetworkingConfigValue_t[0]);
        }
        else
        {
            Log.WriteError("Neither server IP or ID is set/allowed for steam connection");
        }
    }

    public unsafe bool TryGetMessage(out ByteBuilder data)
    {
        data = null;
        if (gameServerConnection < ConnectionState.Authorizing)
        {
            return false;
        }
        if (TCPSocket != null)
        {
            // Success returns a packet, NoResult means nothing is ready, and Disconnected queues a
            // return to the main menu while reporting no message.
            switch (TCPSocket.TryReadPacket(out data))
            {
                case TCPWrapper.ESocketReadResult.Success:
                    NetworkStatistics.ReceiveBytes(data.Length, 4);
                    return true;
                case TCPWrapper.ESocketReadResult.NoResult:
                    return false;
                case TCPWrapper.ESocketReadResult.Disconnected:
                    Log.Write("Disconnecting due to tcp socket state");
                    GameManager.QueueReloadToMainMenu();
                    return false;
            }
        }
        if (serverSteam == default(HSteamNetConnection))
        {
            return false;
        }
        if (SteamNetworkingSockets.ReceiveMessagesOnConnection(serverSteam, MessagesWrapper, MessagesWrapper.Length) <= 0)
        {
            return false;
        }
        // The payload belongs to the native message, so it is copied into a pooled ByteBuilder
        // before Release frees it.
        NativeSteamNetworkingMessage_t* message = (NativeSteamNetworkingMessage_t*)(void*)MessagesWrapper[0];
        int cbSize = message->m_cbSize;
        void* pData = message->m_pData;
        data = ByteBuilder.Get();
        data.EnsureCapacity(cbSize);
        data.SetLength(cbSize);
        // fixed pins the managed array so MemCpy writes to a stable address.
        fixed (void* dest = data.Array)
        {
            Unity.Collections.LowLevel.Unsafe.UnsafeUtility.MemCpy(dest, pData, cbSize);
        }
        SteamNetworkingMessage_t.Release(MessagesWrapper[0]);
        NetworkStatistics.ReceiveBytes(cbSize, 0);
        return true;
    }

    /// <summary>
    /// Reports whether the transport is still usable: the result of TCP Update, or whether a Steam
    /// handle exists.
    /// </summary>
    public bool OnUpdate()
    {
        if (TCPSocket != null)
        {
            return TCPSocket.Update();
        }
        return serverSteam != default(HSteamNetConnection);
    }

    /// <summary>
    /// Returns true only if the previous state was Authorizing, so a repeated call returns false.
    /// Example: ID 123 and port 27015 give "_ID_123_IP_&lt;address&gt;_P_27015" as both rich
    /// presence values.
    /// </summary>
    public bool SetAuthorized(ulong serverID, SteamIPAddress_t serverIP, ushort serverPort)
    {
        bool wasAuthorizing = gameServerConnection == ConnectionState.Authorizing;
        gameServerConnection = ConnectionState.Authorized;
        string richPresence = $"_ID_{serverID}_IP_{serverIP}_P_{serverPort}";
        Log.Write("Set richpresence to " + richPresence);
        SteamFriends.SetRichPresence("connect", richPresence);
        SteamFriends.SetRichPresence("steam_player_group", richPresence);
        return wasAuthorizing;
    }

    /// <summary>
    /// Reads the server's first reply: three ints for major, minor and build, a bool saying whether
    /// a ticket is required, and, if required, a length-prefixed address. Returns false on any call
    /// after the first or on a version mismatch.
    /// </summary>
    public bool OnConnectionMade(ByteReader r)
    {
        if (sentTicket)
        {
            return false;
        }
        sentTicket = true;
        VersionTracker.Version version = new VersionTracker.Version(r.ReadS32(), r.ReadS32(), r.ReadS32(), -1);
        requiredTicket = r.ReadBool();
        if (VersionTrackerClient.IsConnectable(version))
        {
            if (requiredTicket)
            {
                int addressLength = r.ReadVariableInt();
                // The address bytes are reversed. Four bytes become a uint through BitConverter
                // and sixteen bytes go in as IPv6; any other length is logged as an error.
                byte[] addressBytes = r.ReadBytes(addressLength).Reverse().ToArray();
                byte[] ticketBuffer = new byte[1024];
                SteamNetworkingIdentity pIdentity = default(SteamNetworkingIdentity);
                // The ticket is bound to the server's Steam ID when one is known, and to the
                // address the server reported otherwise.
                if (serverID.HasValue)
                {
                    pIdentity.SetSteamID64(serverID.Value);
                }
                else
                {
                    SteamNetworkingIPAddr pAddress = default(SteamNetworkingIPAddr);
                    if (addressBytes.Length == 4)
                    {
                        pAddress.SetIPv4(BitConverter.ToUInt32(addressBytes), 0);
                    }
                    else if (addressBytes.Length == 16)
                    {
                        pAddress.SetIPv6(addressBytes, 0);
                    }
                    else
                    {
                        Log.WriteError($"Unexpected IP bytes length: {addressBytes.Length}");
                    }
                    pIdentity.SetIPAddr(pAddress);
                }
                pIdentity.ToString(out var identityText);
                Log.Write("Remote ID for auth ticket: " + identityText);
                // pcbTicket is the real ticket size within the 1024-byte buffer. The reply holds
                // the message type, that size, and then exactly that many ticket bytes.
                ticket = SteamUser.GetAuthSessionTicket(ticketBuffer, 1024, out var pcbTicket, ref pIdentity);
                using ByteBuilder byteBuilder = ByteBuilder.Get();
                byteBuilder.Write(ServerMessageType.AuthTicket);
                byteBuilder.Write((int)pcbTicket);
                byteBuilder.Write(ticketBuffer, 0, (int)pcbTicket);
                Send(byteBuilder.Array, byteBuilder.Length);
            }
            else
            {
                using ByteBuilder byteBuilder = ByteBuilder.Get();
                byteBuilder.Write(ServerMessageType.AuthTicket);
                // Writes -1 where the ticket length would go, followed by no ticket bytes.
                byteBuilder.Write(-1);
                Send(byteBuilder.Array, byteBuilder.Length);
            }
            return true;
        }
        ConnectionScreenManager.OnRefused(ConnectionRefusalReason.VersionMismatchFromClient);
        return false;
    }

    public void Close()
    {
        CloseInternal(fromNetwork: false);
    }

    /// <summary>
    /// fromNetwork true skips sending the Disconnect message.
    /// </summary>
    private void CloseInternal(bool fromNetwork)
    {
        // A state of None means the connection is already closed, so a repeated Close does
        // nothing.
        if (gameServerConnection != ConnectionState.None)
        {
            // The ticket is cancelled only when the state is Authorized, and only if its handle is
            // non-zero.
            if (gameServerConnection == ConnectionState.Authorized)
            {
                Log.Write("Canceling ticket {0}", ticket.m_HAuthTicket);
                if (ticket.m_HAuthTicket != 0)
                {
                    SteamUser.CancelAuthTicket(ticket);
                    ticket = default(HAuthTicket);
                }
            }
            // Disconnect is sent before the Steam handle and the TCP socket are closed, because
            // Send needs them.
            if (!fromNetwork)
            {
                using ByteBuilder byteBuilder = ByteBuilder.Get();
                byteBuilder.Write(ServerMessageType.Disconnect);
                Send(byteBuilder.Array, byteBuilder.Length);
            }
            SteamFriends.ClearRichPresence();
            if (serverSteam != default(HSteamNetConnection))
            {
                // Linger lets Steam try to deliver queued data, such as the Disconnect just sent,
                // before the connection closes.
                SteamNetworkingSockets.CloseConnection(serverSteam, 0, null, bEnableLinger: true);
                serverSteam = default(HSteamNetConnection);
            }
            if (TCPSocket != null)
            {
                TCPSocket.Close();
            }
            serverID = null;
            serverIP = null;
            gameServerConnection = ConnectionState.None;
            sentTicket = false;
        }
    }

    /// <summary>
    /// While testing, a dropped attempt switches to the other target, and each target is tried at
    /// most once. For example, with both set, ID is tried first; if ID drops it is nulled and IP is
    /// tried; if IP then drops, no ID is left and the state becomes None. After testing, a drop
    /// queues a reload to the main menu.
    /// </summary>
    public void OnLostSteamConnection(bool onPurpose)
    {
        if (gameServerConnection == ConnectionState.TestingIP)
        {
            serverIP = null;
            if (serverID.HasValue)
            {
                Log.Write($"OnLostSteamConnection; testing connection to ID {serverID.Value} instead of IP");
                gameServerConnection = ConnectionState.TestingID;
                SteamNetworkingIdentity pIdentity = default(SteamNetworkingIdentity);
                pIdentity.SetSteamID64(serverID.Value);
                serverSteam = SteamNetworkingSockets.ConnectP2P(ref pIdentity, 0, 0, new SteamNetworkingConfigValue_t[0]);
            }
            else
            {
                Log.Write("OnLostSteamConnection; was testingIP, did not have ID. Failed");
                gameServerConnection = ConnectionState.None;
            }
        }
        else if (gameServerConnection == ConnectionState.TestingID)
        {
            Log.Write("Couldn't connect to ID");
            serverID = null;
            if (serverIP.HasValue)
            {
                Log.Write("Testing to connect to IP");
                gameServerConnection = ConnectionState.TestingIP;
                SteamNetworkingIPAddr pAddress = serverIP.Value;
                serverSteam = SteamNetworkingSockets.ConnectByIPAddress(ref pAddress, 0, new SteamNetworkingConfigValue_t[0]);
            }
            else
            {
                gameServerConnection = ConnectionState.None;
            }
        }
        else
        {
            Log.Write("OnLostSteamConnection; reload to main menu");
            // A deliberate close right after the password was sent is reported as an invalid
            // password.
            if (onPurpose && ConnectionScreenManager.connectionState == EConnectionState.SentPassword)
            {
                ConnectionScreenManager.OnRefused(ConnectionRefusalReason.InvalidPassword);
            }
            GameManager.QueueReloadToMainMenu(5.0);
            gameServerConnection = ConnectionState.None;
        }
    }

    /// <summary>
    /// Sends the login message: its type, the three client version parts, the local Steam ID, and
    /// the queued password or an empty string. This does nothing once the state is Authorized.
    /// </summary>
    public void SendInitialPacket()
    {
        Log.WriteWarning("SendInitialPacket");
        if (gameServerConnection != ConnectionState.Authorized)
        {
            gameServerConnection = ConnectionState.Authorizing;
            using ByteBuilder byteBuilder = ByteBuilder.Get();
            byteBuilder.Write(ServerMessageType.Login);
            byteBuilder.Write(VersionTrackerClient.CurrentVersion.Major);
            byteBuilder.Write(VersionTrackerClient.CurrentVersion.Minor);
            byteBuilder.Write(VersionTrackerClient.CurrentVersion.Build);
            byteBuilder.Write(SteamUser.GetSteamID().m_SteamID);
            byteBuilder.Write(GameManager.QueuedPassword ?? "");
            Send(byteBuilder.Array, byteBuilder.Length);
        }
        else
        {
            Log.WriteWarning($"Expected non-finished networksteam state, got {gameServerConnection}");
        }
    }

    /// <summary>
    /// Sends over TCP when it exists, otherwise over Steam; with neither, nothing is sent.
    /// </summary>
    public unsafe void Send(byte[] data, int dataLength)
    {
        if (TCPSocket != null)
        {
            TCPSocket.TrySendPacket(data, dataLength);
            NetworkStatistics.SentPacket(dataLength, 4);
        }
        else
        {
            if (serverSteam == default(HSteamNetConnection))
            {
                return;
            }
            EResult eResult;
            // Pins the array so its address can be passed to native code.
            fixed (void* pData = data)
            {
                eResult = SteamNetworkingSockets.SendMessageToConnection(serverSteam, (IntPtr)pData, (uint)dataLength, 8, out var _);
            }
            switch (eResult)
            {
                case EResult.k_EResultInvalidParam:
                    Log.WriteWarning($"Send() returns {eResult}! Was {dataLength} bytes");
                    break;
                case EResult.k_EResultInvalidState:
                    Log.WriteWarning("Send() ran into invalid state");
                    break;
                case EResult.k_EResultNoConnection:
                    Log.WriteWarning("Send() without connection?");
                    break;
                case EResult.k_EResultIgnored:
                    Log.WriteWarning("Send() dropped message");
                    break;
                case EResult.k_EResultLimitExceeded:
                    Log.WriteWarning($"Send() exceeded send buffer size; {dataLength} extra bytes skipped");
                    break;
                case EResult.k_EResultOK:
                    NetworkStatistics.SentPacket(dataLength, 0);
                    break;
                default:
                    Log.WriteWarning($"Send() ran into unhandled result: {eResult}");
                    break;
            }
            NetworkStatistics.SentPacket(dataLength, 0);
        }
    }

    public static uint IPToUint(IPAddress address)
    {
        return BitConverter.ToUInt32(address.GetAddressBytes().Reverse().ToArray(), 0);
    }
}
