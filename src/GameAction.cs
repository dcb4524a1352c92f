/*
 * Handles client-side block placement and removal, and block changes pushed by the server.
 * MakeBlock applies the edit to the local world at once, plays the place sound and sends a change
 * request, then blocks further edits until OnMakeBlockResult arrives. That result returns items to
 * the inventory and consumes the placed item from the slot recorded when the request was made.
 * ChangeBlockFromServer writes server changes into loaded chunks without going through the request
 * path. The achievement map is built once item types are defined and cleared on return to the main
 * menu.
 */
using System.Collections.Generic;
using Welremex;
using static BlockTypes.BuiltinBlocks.Indices;
using static SteamManager.StatsManager;

public static class GameAction {
    /// <summary>
    /// True while a change request is waiting for its result; MakeBlock refuses new edits during
    /// that time.
    /// </summary>
    public static bool HasActionQueued {
        get {
            return hasActionQueued;
        }
    }
    /// <summary>
    /// Returns false without touching the world or network when a request is already pending or the
    /// target position is not loaded; otherwise it commits locally and returns true.
    /// </summary>
    public static bool MakeBlock(Shared.PlayerClickedData data, bool isRemove) {
        Shared.PlayerClickedData.VoxelHit voxelHit = data.GetVoxelHit();
        // Removal targets the block that was hit, while placement targets the adjacent build
        // position; type 0 is how the rest of the method recognises a removal.
        Vector3Int position = isRemove ? voxelHit.BlockHit : voxelHit.PositionBuild;
        ushort type = isRemove ? (ushort)0 : data.TypeToBuild;
        if (hasActionQueued) {
            Log.Write("Already have an action queued");
            return false;
        }
        ushort oldType;
        if (!GameManager.WorldContext.World.TryGetTypeAt(position, out oldType)) {
            Log.WriteError("Failed to change block at {0}, not loaded", position);
            return false;
        }
        EStatType statType;
        if(type == 0) {
            ItemTypesClient.SpecialRemove(position, oldType);
        } else {
            ItemTypesClient.SpecialLoad(position, type);
            string onPlaceAudio = ItemTypes.GetType(type).OnPlaceAudio;
            if (onPlaceAudio != null) {
                AudioManager.Play(position.Vector, onPlaceAudio, 1f);
            }
        }
        RequestBlockChange(position, oldType, type, data, true);
        hasActionQueued = true;
        // Removals store -1 so OnMakeBlockResult skips consumption; placements remember the hotbar
        // slot and type so the right item is taken later.
        selectedIndex = isRemove ? -1 : Inventory.GetSelectionIndex();
        selectedType = data.TypeSelected;
        // The world is changed before the server answers, so the player sees the block
        // immediately.
        GameManager.WorldContext.World.SetTypeAt(position, type);
        if (!isRemove && AchievementTypes.TryGetValue(type, out statType)) {
            SetStat(statType, 1);
        }
        return true;
    }

    /// <summary>
    /// Field order here must match what the server reads, since the message is read back in
    /// sequence.
    /// </summary>
    public static void RequestBlockChange(Vector3Int position, ushort oldType, ushort newType, Shared.PlayerClickedData data, bool isPlayerManual) {
        using (ByteBuilder instance = ByteBuilder.Get()) {
            instance.Write(Shared.Networking.ServerMessageType.ChangeBlock);//Message type to server
            instance.Write(isPlayerManual ? (byte)0 : (byte)1);//Player/NPC action?
            //Change block message content
            instance.Write(position);
            instance.Write(oldType);
            instance.Write(newType);
            //Run player data write call to prepare for writing it in
            data.WriteTo(instance);
            ClientWrapper.Send(instance);
        }
    }
    public static void OnMakeBlockResult(ByteReader reader) {
        // Clearing the flag first lets the next MakeBlock proceed regardless of the outcome below.
        hasActionQueued = false;
        bool success = reader.ReadBool();
        int itemCount = reader.ReadS32();
        for (int i = 0; i < itemCount; i++) {
            InventoryItem newInventoryItem;
            // Items that do not fit in the inventory are passed on to the stockpile instead of
            // being lost.
            if (!Inventory.AddPossible(new InventoryItem(reader), out newInventoryItem, true)) {
                Shared.ItemManagementAction.CreateStockpileProducedHack(newInventoryItem);
            }
        }
        // For example, placing from slot 3 with success true tries slot 3 first; if that slot no
        // longer holds selectedType, one item of that type is taken from anywhere in the
        // inventory.
        if (success && 
            selectedIndex >= 0 && 
            !Inventory.TryConsumeIndex(selectedIndex, selectedType, 1, true)
            ) {
            Inventory.TryConsume(selectedType, 1, true);
        }
    }

    /// <summary>
    /// Drops a pending request so edits are allowed again without waiting for a result.
    /// </summary>
    public static void Reset() {
        hasActionQueued = false;
    }

    public static void ChangeBlockFromServer(World world, Vector3Int pos, ushort type) {
        if (world == null) {
            return;
        }
        // The world position is split into the chunk coordinate and the offset inside that chunk.
        Vector3Int position = pos.ToChunk();
        Vector3Byte local = pos.ToChunkLocal();
        bool chunkExists;
        // When the chunk is not present, chunkExists is false and the change is ignored.
        ref Chunk chunk = ref world.GetChunk(position, out chunkExists);
        if (!chunkExists) {
            return;
        }
        // Chunks below Data are skipped.
        if (chunk.ChunkType >= ChunkType.Data) {
            ushort oldType;
            // oldType receives the previous type, which decides the mesh update and which special is
            // removed.
            chunk.SetTypeAtSilently(local, type, out oldType);
            // A mesh rebuild is queued only when the old and new types call for it.
            if (Chunk.ShouldUpdateMesh(oldType, type)) {
                ChunkManager.QueueMeshBlockEdited(pos);
            }
            // The old block's special is removed before the new one is loaded, matching the order
            // used in MakeBlock.
            ItemTypesClient.SpecialRemove(pos, oldType);
            ItemTypesClient.SpecialLoad(pos, type);
        }
    }


	private class Callbacks : ModLoaderInterfaces.IOnMainMenuLoaded, ModLoaderInterfaces.IModCallbackConsumer, ModLoaderInterfaces.IAfterItemTypesDefined {
        public void AfterItemTypesDefined() {
			// Each block has four orientation variants, and all four count toward the same stat.
			AchievementTypes = new Dictionary<ushort, EStatType>() {
                {chestmakerxn, EStatType.BlockChestmaker},
                {chestmakerxp, EStatType.BlockChestmaker},
                {chestmakerzn, EStatType.BlockChestmaker},
                {chestmakerzp, EStatType.BlockChestmaker},
                {gliderxn, EStatType.BlockGliderLauncher},
                {gliderxp, EStatType.BlockGliderLauncher},
                {gliderzn, EStatType.BlockGliderLauncher},
                {gliderzp, EStatType.BlockGliderLauncher},
                {guardhandcannonnightjobxn, EStatType.BlockHandcannonGuard},
                {guardhandcannonnightjobxp, EStatType.BlockHandcannonGuard},
                {guardhandcannonnightjobzn, EStatType.BlockHandcannonGuard},
                {guardhandcannonnightjobzp, EStatType.BlockHandcannonGuard},
                {printingpressxn, EStatType.BlockPrintingPress},
                {printingpressxp, EStatType.BlockPrintingPress},
                {printingpresszn, EStatType.BlockPrintingPress},
                {printingpresszp, EStatType.BlockPrintingPress},
                {statisticsboardxn, EStatType.BlockStatisticsBoard},
                {statisticsboardxp, EStatType.BlockStatisticsBoard},
                {statisticsboardzn, EStatType.BlockStatisticsBoard},
                {statisticsboardzp, EStatType.BlockStatisticsBoard},
                {tabulatorxn, EStatType.BlockTabulator},
                {tabulatorxp, EStatType.BlockTabulator},
                {tabulatorzn, EStatType.BlockTabulator},
                {tabulatorzp, EStatType.BlockTabulator},
                {tinkerertablexn, EStatType.BlockTinkerer},
                {tinkerertablexp, EStatType.BlockTinkerer},
                {tinkerertablezn, EStatType.BlockTinkerer},
                {tinkerertablezp, EStatType.BlockTinkerer},
                {trapfixerxn, EStatType.BlockTrapfixer},
                {trapfixerxp, EStatType.BlockTrapfixer},
                {trapfixerzn, EStatType.BlockTrapfixer},
                {trapfixerzp, EStatType.BlockTrapfixer},
            };
        }

        public void OnMainMenuLoaded() {
            // The map is dropped on the main menu and rebuilt the next time item types are
            // defined.
            AchievementTypes = null;
        }
    }

	private static bool hasActionQueued;

	/// <summary>
	/// Inventory slot of the item used for the pending placement, or -1 for a removal.
	/// </summary>
	private static int selectedIndex;

	/// <summary>
	/// Item type to consume when the pending placement succeeds.
	/// </summary>
	private static ushort selectedType;

	/// <summary>
	/// Maps placed block types to the stat set to 1 in MakeBlock.
	/// </summary>
	private static Dictionary<ushort, EStatType> AchievementTypes;

    
}
