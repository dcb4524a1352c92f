/*
 * Keeps the client's single server connection in the static Network property and moves messages
 * both ways through it. Connect swaps in an INetwork after closing the old one, Send writes
 * through it, and Release clears it together with the last received player position and rotation.
 * Each frame the nested Callbacks runs ReceiveMessages, which pumps the network and passes each
 * message to ProcessMessage. That reads the leading type byte, and Dispatch routes the rest of the
 * bytes to the subsystem that parses that type. Handlers may call Release or Connect, and the
 * receive loop stops taking the old connection's messages as soon as they do.
 */
using System;
using System.Net;
using System.Net.Sockets;
using ColonySurvival.Client.UI.Ingame;
using ModLoaderInterfaces;
using NetworkUI;
using Scenes.ConnectionScreen;
using Shared;
using Shared.Networking;
using Welremex;

/// <summary>
/// The client's side of the conversation with its server: sends through the current INetwork and hands every
/// received message to the code that reads it. Messages are taken from the network on the main thread, in
/// OnUpdate, so every handler runs on the main thread.
/// </summary>
public static class ClientWrapper
{
    /// <summary>
    /// Picked up by the mod loader through IModCallbackConsumer; its OnUpdate joins the OnUpdate
    /// handler under the name clientwrapper.receive with priority -100.
    /// </summary>
    private class Callbacks : IOnUpdate, IModCallbackConsumer
    {
        [ModLoader.ModCallback("clientwrapper.receive", -100f)]
        public void OnUpdate()
        {
            ReceiveMessages();
        }
    }

    /// <summary>
    /// Zero means no port has been picked yet; SinglePlayerPort fills it on first read and keeps it
    /// for the rest of the process.
    /// </summary>
    private static int singlePlayerPort;

    public static INetwork Network { get; private set; }

    public static bool IsAlive => Network != null;

    /// <summary>
    /// The loopback port a server started by this client listens on; a free port, picked once per process.
    /// </summary>
    public static int SinglePlayerPort
    {
        get
        {
            if (singlePlayerPort == 0)
            {
                // Binding to port 0 lets the operating system choose a free loopback port. The
                // listener is stopped at once, so only the number is kept and the port is not held
                // open.
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                singlePlayerPort = ((IPEndPoint)listener.LocalEndpoint).Port;
                listener.Stop();
            }
            return singlePlayerPort;
        }
    }

    /// <summary>
    /// The last player position the server sent, kept until the player body exists to take it.
    /// </summary>
    public static UnityEngine.Vector3? ReceivedPosition { get; private set; }

    public static UnityEngine.Vector3? ReceivedRotation { get; private set; }

    /// <summary>
    /// Closes any previous connection and talks through network from now on.
    /// </summary>
    public static void Connect(INetwork network)
    {
        // Release runs first, so the previous network is closed and its stored position and
        // rotation cannot carry over to the new connection.
        Release();
        Network = network;
    }

    /// <summary>
    /// Closes the connection; the network tells the server we leave.
    /// </summary>
    public static void Release()
    {
        INetwork network = Network;
        // Network is cleared before Close runs, so IsAlive is already false and a receive loop
        // still running for this connection ends at its next check.
        Network = null;
        ReceivedPosition = null;
        ReceivedRotation = null;
        network?.Close();
    }

    /// <summary>
    /// A send without a connection is dropped.
    /// </summary>
    public static void Send(ByteBuilder data)
    {
        // data.Array can be longer than the content, so only the first Length bytes are sent.
        Network?.Send(data.Array, data.Length);
    }

    private static void ReceiveMessages()
    {
        INetwork network = Network;
        if (network == null)
        {
            return;
        }
        // Lets the network do its per-frame work before messages are taken from it.
        network.OnUpdate();
        // A handler may release or replace the connection; the rest of the old one's messages are dropped.
        while (Network == network && network.TryGetMessage(out ByteBuilder data))
        {
            // Both the builder and the reader are disposed once ProcessMessage returns, so a
            // handler must not keep either after its call.
            using (data)
            {
                using (ByteReader reader = ByteReader.Get(data.Array, 0, data.Length))
                {
                    ProcessMessage(reader);
                }
            }
        }
    }

    /// <summary>
    /// Reads the message type and hands the rest of the message to its reader. An exception in one handler is
    /// logged and ends only that message.
    /// </summary>
    public static void ProcessMessage(ByteReader reader)
    {
        // An empty message carries no type byte and is skipped without touching the connection
        // timeout.
        if (reader.AtEnd)
        {
            return;
        }
        ClientMessageType type = (ClientMessageType)reader.ReadU8();
        // Any message, of any type, restarts the connection screen's timeout while that screen is
        // still in progress.
        if (!ConnectionScreenManager.IsDone)
        {
            ConnectionScreenManager.RestartTimeout();
        }
        // A throwing handler leaves its message partly read; the reader is discarded anyway and
        // the loop moves on to the next message.
        try
        {
            Dispatch(type, reader);
        }
        catch (Exception exception)
        {
            Log.WriteException("Exception processing server message {0}", exception, type);
        }
    }

    private static void Dispatch(ClientMessageType type, ByteReader reader)
    {
        switch (type)
        {
            case ClientMessageType.ConnectionHandshake:
                // Only a NetworkSteam connection takes part in the handshake; on any other network
                // the message is read no further.
                if (Network is NetworkSteam steam && steam.OnConnectionMade(reader))
                {
                    ConnectionScreenManager.OnHandshake();
                }
                break;
            case ClientMessageType.ConnectionAccepted:
                ReceiveConnectionAccepted(reader);
                break;
            case ClientMessageType.ServerSettings:
                ServerProvidedSettings.Initialize(reader);
                break;
            case ClientMessageType.ItemTypes:
                ItemTypesClient.ReadTypes(reader);
                break;
            case ClientMessageType.NPCTypes:
                Client.NPCs.NPCType.ParseSettings(reader);
                break;
            case ClientMessageType.AudioMapping:
                AudioManager.Initialize(reader);
                break;
            case ClientMessageType.TerrainMaterials:
                TerrainMaterial.Initialize(reader);
                break;
            case ClientMessageType.MeshTypeSettings:
                Client.ControlledMeshes.MeshTypeSettings.Register(reader);
                break;
            case ClientMessageType.BlocksToLimitMapping:
                ToolActionManager.ParseBlocksToLimitMapping(reader);
                break;
            case ClientMessageType.LocaleFromServer:
                Welremex.UI.Localization.Locale.ReceiveLocaleFromServer(reader);
                break;
            case ClientMessageType.Recipes:
                Crafting.ReadRecipes(reader);
                break;
            case ClientMessageType.ScienceData:
                GameManager.WorldContext.Science = new Client.Science.ScienceManager(reader);
                break;
            case ClientMessageType.FileTable:
                ConnectionScreenManager.ReceiveFileTable(reader);
                break;
            case ClientMessageType.FileTablePart:
                // A file part that arrives before the table has nowhere to go, so it is dropped
                // with a warning.
                if (GameManager.WorldContext.Files == null)
                {
                    Log.WriteWarning("Received a file part before the file table");
                    break;
                }
                GameManager.WorldContext.Files.ReceiveFilePart(reader);
                break;
            // The three chunk encodings share one path, and the type is passed on so the chunk
            // manager can tell them apart.
            case ClientMessageType.ReceiveChunkCompressed:
            case ClientMessageType.ReceiveChunkAir:
            case ClientMessageType.ReceiveChunkUniform:
                ReceiveSingleChunk(type, reader);
                break;
            case ClientMessageType.ChunkMeta:
                ChunkManager.AddNetworkChunkMeta(reader);
                break;
            case ClientMessageType.Heartbeat:
                GameManager.ReceiveHeartbeat(reader);
                break;
            case ClientMessageType.PlayerPosition:
                ReceivePlayerPosition(reader);
                break;
            case ClientMessageType.PlayerHealth:
            {
                // Both floats are read before the check, so the reader is consumed the same way
                // whether or not a player body exists to take them.
                float health = reader.ReadF32();
                float healthMax = reader.ReadF32();
                if (PlayerBody.Exists)
                {
                    PlayerBody.SetHealth(health, healthMax);
                }
                break;
            }
            case ClientMessageType.Inventory:
                // The server's inventory is loaded first, then the item action queue's
                // ReplayActions runs against the freshly loaded inventory.
                Inventory.LoadFromBytes(reader);
                ItemManagementAction.ActionQueue.ReplayActions();
                break;
            case ClientMessageType.ItemManagementAcknowledged:
                ItemManagementAction.ActionQueue.AcknowledgedAction(reader.ReadVariableUInt());
                break;
            case ClientMessageType.BlockChange:
                // C# evaluates arguments left to right, so the block position is read before the
                // type index, matching their order in the message.
                GameAction.ChangeBlockFromServer(GameManager.WorldContext.World, reader.ReadVariableVector3Int(), reader.ReadVariableUShort());
                break;
            case ClientMessageType.MakeBlockResult:
                GameAction.OnMakeBlockResult(reader);
                break;
            case ClientMessageType.NPCStream:
                NPC.NPCManager.ReceiveNPCStream(reader);
                break;
            case ClientMessageType.NPCNames:
                NPC.NPCNames.Receive(reader);
                break;
            case ClientMessageType.NPCStateIndicator:
                NPCIndicator.Process(reader);
                break;
            case ClientMessageType.NetworkBodyNames:
                NetworkBody.ProcessNames(reader);
                break;
            case ClientMessageType.NetworkBodyUpdate:
                NetworkBody.UpdateBytes(reader);
                break;
            case ClientMessageType.ControlledMeshTable:
                Client.ControlledMeshes.ControlledMeshes.ReceiveTable(reader);
                break;
            case ClientMessageType.ControlledMeshUpdate:
                Client.ControlledMeshes.ControlledMeshes.ReceiveUpdate(reader);
                break;
            case ClientMessageType.PlaySound:
                AudioManager.Play(reader);
                break;
            case ClientMessageType.TriggerParticles:
                ParticleManager.ProcessTriggerParticles(reader);
                break;
            case ClientMessageType.P2PSessionFailed:
                // Ignored once Network is null, so a failure report that arrives after Release
                // does not queue a reload to the main menu.
                if (IsAlive)
                {
                    Log.Write("Peer-to-peer session to the server failed");
                    GameManager.QueueReloadToMainMenu();
                }
                break;
            case ClientMessageType.AreaUpdate:
                Welremex.AI.Areas.AreaTracker.ProcessUpdate(reader);
                break;
            case ClientMessageType.ServerTool:
                Welremex.Tools.ToolJobs.OnServerTool(reader);
                break;
            case ClientMessageType.ChatMessage:
                ChatBox.AddText(reader);
                break;
            case ClientMessageType.Stats:
                InventoryStatistics.ReceiveStats(reader);
                break;
            case ClientMessageType.ColonyData:
                GameManager.WorldContext.ReceiveColonyData(reader);
                break;
            case ClientMessageType.FullNotification:
                GameManager.WorldContext.ReceiveFullNotification(reader);
                break;
            case ClientMessageType.NotificationAction:
                GameManager.WorldContext.ReceiveNotificationAction(reader);
                break;
            case ClientMessageType.ThreatLevel:
                GameManager.WorldContext.ReceiveThreatLevel(reader);
                break;
            case ClientMessageType.NetworkMenu:
                // The menu identifier comes first in the message; the reader, now positioned after
                // it, goes to ReceiveNetworkMenu.
                ReceiveNetworkMenu(reader.ReadString(), reader);
                break;
            case ClientMessageType.CloseNetworkMenu:
                PopupServer.CloseNetworkMenu();
                break;
            case ClientMessageType.TooltipAugment:
                InventoryHover.SetServerAugmented(reader.ReadString(), reader);
                break;
            case ClientMessageType.ItemSelectorPopup:
                PopupItemSelector.ShowFromServer(reader);
                break;
            case ClientMessageType.ToolShopData:
                PopupToolShop.SetData(reader);
                break;
            case ClientMessageType.CraftingLimitGroupID:
                PopupCraftingLimit.ReceiveGroupID(reader);
                break;
            case ClientMessageType.PlaceHologram:
                SignText.OnReceiveSet(reader);
                break;
            case ClientMessageType.ClearHologram:
                SignText.OnReceiveClear(reader);
                break;
            default:
                // Types with no case are logged and their bytes left unread, and processing goes
                // on with the next message.
                Log.WriteWarning("Skipping server message {0}: nothing reads it", type);
                break;
        }
    }

    /// <summary>
    /// The server took the auth ticket: its Steam id, IPv4 address and game port, which friends use to join.
    /// </summary>
    private static void ReceiveConnectionAccepted(ByteReader reader)
    {
        ulong serverID = reader.ReadU64();
        uint ip = reader.ReadU32();
        ushort port = reader.ReadU16();
        // The address arrives as one integer with the first octet in the highest byte; for example
        // 0xC0A80102 splits into 192, 168, 1, 2.
        var address = new IPAddress(new byte[] { (byte)(ip >> 24), (byte)(ip >> 16), (byte)(ip >> 8), (byte)ip });
        // The connection screen moves on only when the connection is a NetworkSteam and
        // SetAuthorized accepts the id, address and port.
        if (Network is NetworkSteam steam && steam.SetAuthorized(serverID, new Steamworks.SteamIPAddress_t(address), port))
        {
            ConnectionScreenManager.OnAuthorized();
        }
    }

    /// <summary>
    /// A chunk sent on its own goes through the chunk manager as a chunk batch of one.
    /// </summary>
    private static void ReceiveSingleChunk(ClientMessageType type, ByteReader reader)
    {
        using (ByteBuilder chunk = ByteBuilder.Get())
        using (ByteBuilder batch = ByteBuilder.Get())
        using (ByteBuilder message = ByteBuilder.Get())
        {
            reader.ReadRemainingBytesTo(chunk);
            // Each batch entry is prefixed with its length, which counts the type byte written
            // next plus the chunk bytes; for example a 300-byte chunk gives 301.
            batch.WriteVariable(chunk.Length + 1);
            batch.Write(type);
            batch.Write(chunk.Array, 0, chunk.Length);
            // A zero length follows the single entry, in the place where a further entry's length
            // would go.
            batch.WriteVariable(0);
            // The batch is compressed into message because AddNetworkChunkMeta reads batches in
            // that form; it is the same entry point the ChunkMeta message uses.
            message.WriteCompressed(batch);
            using (ByteReader batchReader = ByteReader.Get(message.Array, 0, message.Length))
            {
                ChunkManager.AddNetworkChunkMeta(batchReader);
            }
        }
    }

    /// <summary>
    /// Position (3 floats), whether a rotation follows, then the euler rotation (3 floats). Before the player body
    /// exists the position is kept for the connection screen, which builds the world around it.
    /// </summary>
    private static void ReceivePlayerPosition(ByteReader reader)
    {
        UnityEngine.Vector3 position = reader.ReadVector3Single();
        // The flag decides whether a rotation follows; when it is false, ReceivedRotation becomes
        // null and no bytes are read for it.
        UnityEngine.Vector3? rotation = reader.ReadBool() ? reader.ReadVector3Single() : (UnityEngine.Vector3?)null;
        ReceivedPosition = position;
        ReceivedRotation = rotation;
        // The values are always stored, but they are applied directly only once the body exists
        // and the connection screen is done; before that, ReceivedPosition is the only copy.
        if (PlayerBody.Exists && ConnectionScreenManager.IsDone)
        {
            PlayerBody.SetPosition(position, rotation);
        }
    }

    /// <summary>
    /// The inventory panels ask for their menus by identifier; any other menu opens as the server popup.
    /// </summary>
    private static void ReceiveNetworkMenu(string identifier, ByteReader reader)
    {
        switch (identifier)
        {
            // Cases are tried in order, so for inventory_manage_colony the colony menu wins when
            // both panels exist. When a guard fails, for example when no upgrades panel is open,
            // the menu falls through to the default popup.
            case "inventory_manage_colony" when InventoryColonyMenu.Instance != null:
                InventoryColonyMenu.Instance.SetMenu(identifier, reader);
                break;
            case "inventory_manage_colony" when InventoryNoColonyMenu.Instance != null:
                InventoryNoColonyMenu.Instance.SetMenu(identifier, reader);
                break;
            case "points_upgrades" when InventoryUpgradesMenu.Instance != null:
                InventoryUpgradesMenu.Instance.ReceiveMenu(identifier, reader);
                break;
            default:
                PopupServer.SetNetworkMenu(identifier, reader);
                break;
        }
    }
}
