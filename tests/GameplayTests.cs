/*
 * Sends hand-encoded server messages through ClientWrapper.ProcessMessage and checks the client
 * state they fill, then casts rays through a world of two chunks. The item-type table is written
 * one field at a time, each field for every type before the next. The types register only when the
 * queued post-file-table actions run. Colony data arrives as sub-messages after a ColonyData type,
 * and the later NPC counts replace the ones in the colony details. Each test resets the static
 * state it touched in its finally block, either directly or through the callbacks the mod loader
 * would call.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BlockTypes;
using Scenes.ConnectionScreen;
using Shared;
using Shared.Networking;
using UnityEngine;
using Welremex;
using Xunit;
using Vector3Int = Welremex.Vector3Int;

public class GameplayTests
{
	[Fact]
	public void ItemTypesFromTheServerAreRegisteredAtTheirIndices()
	{
		// The built-in names come first so each keeps its index, and stone is appended last.
		string[] names = new List<string>(BuiltinBlocks.Names) { "stone" }.ToArray();
		ushort stone = (ushort)(names.Length - 1);
		using ByteBuilder types = ByteBuilder.Get();
		void Each(Action<int> write)
		{
			for (int i = 0; i < names.Length; i++)
			{
				write(i);
			}
		}
		// The count comes first, then every index, then every name; each later field follows the
		// same per-type order.
		types.WriteVariable(names.Length);
		Each(i => types.WriteVariable(i));
		Each(i => types.Write(names[i]));
		// Only stone stacks to 50, which is checked as MaxStackSize.
		Each(i => types.WriteVariable(i == stone ? 50 : 1)); // stack size
		Each(i => types.Write((byte)0)); // lighting transparency
		Each(i => types.Write((byte)0)); // pathing impact
		Each(i => types.WriteVariable(0)); // destruction time
		// Only stone is solid, which sets the Solids entry and the meshing mask checked below.
		Each(i => types.Write((byte)(i == stone ? ItemTypes.ItemTypeFlags.Solid : ItemTypes.ItemTypeFlags.None)));
		for (int field = 0; field < 6; field++) // fertility, fertility below, meal points, sanctified points, no custom data, no behaviours
		{
			Each(i => types.Write((byte)0));
		}
		types.WriteVariable(0); // no mesh matrices
		Each(i => types.Write(false)); // no mesh
		Each(i => types.WriteVariable(0)); // icon
		Each(i => types.WriteOptionalString(null)); // remove audio
		Each(i => types.WriteOptionalString(null)); // place audio
		// -1 means no parent, so water reads back with a null ParentType.
		Each(i => types.WriteVariable(i == stone ? BuiltinBlocks.Indices.bedrock : -1)); // parent
		for (int field = 0; field < 4; field++) // no rotations, sides, categories, colour
		{
			Each(i => types.Write(false));
		}
		Each(i => types.Write((byte)(i == stone ? 2 : 0))); // stone drops itself
		types.WriteVariable(0); // no collider boxes
		for (int field = 0; field < 3; field++) // no colliders, attachment providers, attachment requirements
		{
			Each(i => types.Write(false));
		}
		using ByteBuilder message = ByteBuilder.Get();
		// The message type is written plain, and the whole table is compressed after it.
		message.Write(ClientMessageType.ItemTypes);
		message.WriteCompressed(types);
		try
		{
			using (ByteReader reader = ByteReader.Get(message.Array, 0, message.Length))
			{
				ClientWrapper.ProcessMessage(reader);
			}
			// The types register once the file table is loaded.
			Assert.False(ItemTypes.TryGetType("stone", out _));
			// Drains the private static queue by reflection, running each action in the order it
			// was queued.
			var queued = (Queue<Action>)typeof(ConnectionScreenManager).GetField("postFileTableActions", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
			while (queued.Count > 0)
			{
				queued.Dequeue()();
			}
			Assert.False(ItemTypesClient.UseLegacyAttachment);
			Assert.Equal(BuiltinBlocks.Indices.torchzn, ItemTypes.IndexLookup.GetIndex("torchzn"));
			Assert.Equal("trapfixerzn", ItemTypes.GetType(BuiltinBlocks.Indices.trapfixerzn).Name);
			// Every built-in name resolves to its own index, so appending stone moved none of
			// them.
			for (ushort i = 0; i < BuiltinBlocks.Names.Length; i++)
			{
				Assert.Equal(i, ItemTypes.GetType(BuiltinBlocks.Names[i]).ItemIndex);
			}
			// The static banner field holds the same registered object.
			Assert.Same(ItemTypes.GetType(BuiltinBlocks.Indices.banner), BuiltinBlocks.Types.banner);
			ItemTypes.ItemType stoneType = ItemTypes.GetType("stone");
			Assert.Equal(stone, stoneType.ItemIndex);
			Assert.True(stoneType.IsSolid && ItemTypes.Solids[stone] && !ItemTypes.Solids[BuiltinBlocks.Indices.water]);
			// The solid flag also sets stone's native meshing mask to 1.
			Assert.Equal(1, ItemTypesClient.NativeSolidMeshingMaskByType[stone]);
			Assert.Equal("bedrock", stoneType.ParentType);
			Assert.Equal(50, stoneType.MaxStackSize);
			Assert.Equal(stone, Assert.Single(stoneType.OnRemoveItems).Type);
			Assert.Null(ItemTypes.GetType("water").ParentType);
		}
		finally
		{
			// Static registrations would carry over into other tests; clearing them and calling
			// the quit and main-menu callbacks resets them as leaving a game would.
			ItemTypesClient.Clear();
			Consumer<ModLoaderInterfaces.IOnQuit>(typeof(ItemTypesClient)).OnQuit();
			Consumer<ModLoaderInterfaces.IOnMainMenuLoaded>(typeof(ConnectionScreenManager)).OnMainMenuLoaded();
		}
	}

	[Fact]
	public void ColonyDataFillsTheColonyAndItsGroup()
	{
		// Starts from a fresh world context, so no colony from another test is active.
		GameManager.WorldContext.Reinitialize();
		try
		{
			Process(b =>
			{
				// Sub-type 1, then group 5 holding colony 7. The six values run from 10 to 15, so
				// sanctity is 10 and the banner radius is 15, as asserted below.
				b.WriteVariable(1); // group data
				b.WriteVariable(5);
				b.WriteVariable(1); // one colony: 7
				b.WriteVariable(7);
				b.WriteVariable(1234L); // points, points cap
				b.WriteVariable(5000L);
				for (int i = 0; i < 6; i++) // sanctity, its cap, colonist cap, builder and digger limits, banner radius
				{
					b.WriteVariable(10 + i);
				}
				b.WriteVariable(1); // stockpile: 30 of type 3
				b.WriteVariable(3);
				b.WriteVariable(30u);
				b.WriteVariable(0); // no science mask, nothing completed
				b.WriteVariable(0);
			});
			Process(b =>
			{
				// Sub-type 7, then colony 7, named Home, in group 5, reporting 4 beds, 9 NPCs and
				// 2 unemployed.
				b.WriteVariable(7); // colony details
				b.WriteVariable(7);
				b.Write("Home");
				b.WriteVariable(5);
				b.Write(true);
				b.WriteVariable(0L);
				b.WriteVariable(4); // beds, NPCs, unemployed
				b.WriteVariable(9);
				b.WriteVariable(2);
				b.Write(0.5f);
				b.Write(false);
				b.WriteVariable(1);
				b.WriteVariable(new Vector3Int(-100, 20, 300));
			});
			Process(b =>
			{
				// Sub-type 6 for colony 7 then replaces those counts with 11 NPCs and 0
				// unemployed, which is what the assertion sees.
				b.WriteVariable(6); // NPC counts
				b.WriteVariable(7);
				b.WriteVariable(11);
				b.WriteVariable(0);
			});
			Colony colony = GameManager.WorldContext.ActiveColony;
			Assert.Equal("Home", colony.Name);
			// The active colony is the same object the context stores under its ID.
			Assert.Same(colony, GameManager.WorldContext.GetColony(new ColonyID(7)));
			Assert.Equal((4, 11, 0, 0.5f), (colony.BedCount, colony.NPCCount, colony.UnemployedNPCCount, colony.ThreatLevel));
			Assert.Equal(new Vector3Int(-100, 20, 300), Assert.Single(colony.Banners).Position);
			ColonyGroup group = GameManager.WorldContext.GetActiveGroup();
			// The colony and the group point to each other.
			Assert.Same(group, colony.ColonyGroup);
			Assert.Equal((1, new ColonyID(7)), (group.Colonies.Count, group.Colonies[0]));
			Assert.Equal((1234L, 5000L, 10, 15), (group.ColonyPoints, group.ColonyPointsCap, group.SanctityPoints, group.BannerSafeRadius));
			Assert.Equal(30, group.Stockpile.GetAmount(3));

			// Sub-type 0 clears both the active colony and the active group.
			Process(b => b.WriteVariable(0));
			Assert.Null(GameManager.WorldContext.ActiveColony);
			Assert.Null(GameManager.WorldContext.GetActiveGroup());
		}
		finally
		{
			GameManager.WorldContext = default;
		}
	}

	[Fact]
	public void RayCastHitsTheFirstSolidVoxel()
	{
		// An index picked for stone, registered directly without an item-type message.
		const ushort stone = 61;
		ItemTypes.RegisterType(new ItemTypes.ItemType { ItemIndex = BuiltinBlocks.Indices.air, Name = "air" });
		ItemTypes.RegisterType(new ItemTypes.ItemType { ItemIndex = stone, Name = "stone", TypeFlags = ItemTypes.ItemTypeFlags.Solid });
		var chunkRequests = Consumer<ModLoaderInterfaces.IOnMainMenuLoaded>(typeof(ChunkRequests));
		// Sets up the chunk-request state that the world uses.
		chunkRequests.OnMainMenuLoaded();
		// The scene objects the world's lighting takes its materials and camera from.
		var go = new GameObject("GameManager");
		GameManager.Instance = go.AddComponent<GameManager>();
		go.AddComponent<Camera>();
		go.AddComponent<WaterCamera>();
		var world = new World(Vector3.zero, 32);
		// The ray cast reaches the world through the shared context.
		GameManager.WorldContext.World = world;
		try
		{
			// Chunk data as the chunk manager applies it: a stone chunk with an air chunk above.
			var packet = new ChunkManager.DecodedPacket { Type = ClientMessageType.ReceiveChunkUniform, UniformType = stone };
			// The chunk at the origin is stone throughout; found confirms that the world created
			// it.
			world.GetChunk(new Vector3Int(0, 0, 0), out bool found).SetData(ref packet);
			Assert.True(found);
			packet.Type = ClientMessageType.ReceiveChunkAir;
			// The chunk 16 up is air, so the ray starts in empty space above the stone.
			world.GetChunk(new Vector3Int(0, 16, 0), out _).SetData(ref packet);

			// Cast from y 20 straight down, the ray hits block (8, 15, 8) on its top side 4.5
			// away, so the hit point is at y 15.5.
			Assert.True(VoxelPhysics.RayCast(new Vector3(8f, 20f, 8f), Vector3.down, 10f, VoxelPhysics.RayCastType.BUILD_RAY, out VoxelPhysics.RayHit hit));
			Assert.Equal(PlayerClickedData.EHitType.Block, hit.hitType);
			Assert.Equal(new Vector3Int(8, 15, 8), hit.voxelHit.BlockHit);
			Assert.Equal((VoxelSide.yPlus, stone), (hit.voxelHit.SideHit, hit.voxelHit.TypeHit));
			Assert.Equal(4.5f, hit.GetDistance(), 4);
			// Out of range, and through a chunk not loaded yet: no hit.
			Assert.False(VoxelPhysics.RayCast(new Vector3(8f, 20f, 8f), Vector3.down, 4f, VoxelPhysics.RayCastType.BUILD_RAY, out _));
			// Falling 0.2 for each 1 across, the ray needs 22.5 in x to drop 4.5, so it would
			// reach stone height only near x 30.5, past the chunk at the origin, where no chunk is
			// loaded.
			Assert.False(VoxelPhysics.RayCast(new Vector3(8f, 20f, 8f), new Vector3(1f, -0.2f, 0f), 30f, VoxelPhysics.RayCastType.BUILD_RAY, out _));
		}
		finally
		{
			// Teardown runs in reverse of setup: first the context, then the world it points to,
			// the game manager, the callbacks and the types.
			GameManager.WorldContext = default;
			world.Dispose();
			GameManager.Instance = null;
			UnityEngine.Object.DestroyImmediate(go);
			((ModLoaderInterfaces.IOnQuit)chunkRequests).OnQuit();
			ItemTypesClient.Clear();
		}
	}

	/// <summary>
	/// Writes the ColonyData type, then the caller's sub-message, and processes the message at
	/// once.
	/// </summary>
	static void Process(Action<ByteBuilder> write)
	{
		using ByteBuilder b = ByteBuilder.Get();
		b.Write(ClientMessageType.ColonyData);
		write(b);
		using ByteReader reader = ByteReader.Get(b.Array, 0, b.Length);
		ClientWrapper.ProcessMessage(reader);
	}

	/// <summary>
	/// The private callback consumer of owner, created as the mod loader creates it.
	/// </summary>
	static T Consumer<T>(Type owner) => (T)Activator.CreateInstance(owner.GetNestedType("Callbacks", BindingFlags.NonPublic), true);
}
