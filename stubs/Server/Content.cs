// Game-server stand-in: the world it serves, its item types (the builtin blocks first), NPC types and recipes, and a plain terrain generated from the seed.
using System;
using System.Linq;
using BlockTypes;
using Server.NPCs;
using Shared.Networking;
using Welremex;

namespace ServerStandIn
{
	/// <summary>
	/// The terrain has one block kind per height: bedrock at y = 0, stone, three layers of dirt, grass at the
	/// surface, air above. The seed sets the surface height.
	/// </summary>
	public sealed class Content
	{
		static readonly string[] Names = BuiltinBlocks.Names.Concat(new[] { "stone", "dirt", "grass" }).ToArray();
		static readonly ushort Stone = (ushort)BuiltinBlocks.Names.Length, Dirt = (ushort)(Stone + 1), Grass = (ushort)(Stone + 2);

		public readonly int Surface;

		public Content(string seed)
		{
			uint hash = 2166136261;
			foreach (char c in seed ?? "")
			{
				hash = (hash ^ c) * 16777619;
			}
			Surface = 8 + (int)(hash % 24);
		}

		public ushort TypeAt(int y) => y <= 0 ? BuiltinBlocks.Indices.bedrock : y < Surface - 3 ? Stone : y < Surface ? Dirt : y == Surface ? Grass : BuiltinBlocks.Indices.air;

		static bool IsSolid(int index) => index == BuiltinBlocks.Indices.bedrock || index >= Stone;

		/// <summary>
		/// The ItemTypes message body, field by field for all types in turn, as ItemTypesClient.ReadTypes reads it.
		/// </summary>
		public static void WriteItemTypes(ByteBuilder b)
		{
			void Each(Action<int> write)
			{
				for (int i = 0; i < Names.Length; i++)
				{
					write(i);
				}
			}
			b.WriteVariable(Names.Length);
			Each(i => b.WriteVariable(i));
			Each(i => b.Write(Names[i]));
			Each(i => b.WriteVariable(IsSolid(i) ? 300 : 1)); // stack size
			Each(i => b.Write((byte)(IsSolid(i) ? 0 : 255))); // lighting transparency
			Each(i => b.Write((byte)(IsSolid(i) ? ItemTypes.EPathingImpact.Solid : ItemTypes.EPathingImpact.Air)));
			Each(i => b.WriteVariable(i >= Stone ? 1000 : 0)); // destruction time
			Each(i => b.Write((byte)(i >= Stone ? ItemTypes.ItemTypeFlags.Solid | ItemTypes.ItemTypeFlags.Placeable | ItemTypes.ItemTypeFlags.Destructible | ItemTypes.ItemTypeFlags.CanBuildUpon
				: IsSolid(i) ? ItemTypes.ItemTypeFlags.Solid | ItemTypes.ItemTypeFlags.CanBuildUpon : ItemTypes.ItemTypeFlags.None)));
			Each(i => b.Write((byte)(i == Grass || i == Dirt ? ItemTypes.EFertileState.Normal : ItemTypes.EFertileState.None)));
			Each(i => b.Write((byte)ItemTypes.EFertileState.NA)); // required below
			Each(i => b.WriteVariable(0)); // colony points per meal
			Each(i => b.WriteVariable(0)); // sanctified points per meal
			Each(i => b.Write(false)); // custom data
			Each(i => b.Write(false)); // behaviours
			b.WriteVariable(0); // mesh rotation matrices
			Each(i => b.Write(false)); // mesh
			Each(i => b.WriteVariable(0)); // icon file id: none
			Each(i => b.WriteOptionalString(null)); // remove audio
			Each(i => b.WriteOptionalString(null)); // place audio
			Each(i => b.WriteVariable(-1)); // parent type
			Each(i => b.Write(false)); // rotated types
			Each(i =>
			{
				b.Write(IsSolid(i)); // side textures: the type's terrain material on all sides
				if (IsSolid(i))
				{
					b.WriteOptionalString(Names[i]);
					for (int side = 0; side < 6; side++)
					{
						b.WriteOptionalString(null);
					}
				}
			});
			Each(i => b.Write(false)); // categories
			Each(i => b.Write(false)); // colour
			Each(i => b.Write((byte)0)); // drops: none
			b.WriteVariable(0); // collider boxes
			Each(i => b.Write(false)); // colliders
			Each(i => b.Write(false)); // attachment providers
			Each(i => b.Write(false)); // attachment requirements
		}

		/// <summary>
		/// The NPCTypes message body, as NPCType.ParseSettings reads it: no shared textures, two worker types and a
		/// monster, none with a mesh.
		/// </summary>
		public static void WriteNPCTypes(ByteBuilder b)
		{
			b.WriteVariable(0); // albedo, normal and special textures
			b.WriteVariable(0);
			b.WriteVariable(0);
			string[] keys = { "laborer", "crafter", "zombie" };
			b.Write(keys.Length);
			for (ushort type = 0; type < keys.Length; type++)
			{
				b.Write(type);
				b.Write(keys[type]);
				bool monster = keys[type] == "zombie";
				b.Write((byte)(monster ? NPCSynchronizer.ENPCType.Monster : NPCSynchronizer.ENPCType.Normal));
				b.Write(monster ? 2.5f : 4f); // movement speed
				if (!monster)
				{
					b.Write(new UnityEngine.Color32(120, 80, 40, 255)); // mask colours
					b.Write(new UnityEngine.Color32(200, 200, 200, 255));
				}
				b.WriteVariable(-1); // mesh: none
				b.Write(0f); // root offset
			}
		}

		/// <summary>
		/// The crafter's NPC type, whose recipes have crafting limits.
		/// </summary>
		public const ushort Crafter = 1;

		/// <summary>
		/// The Recipes message body, as Crafting.ReadRecipes reads it: player recipes 1-3 (3 behind a research),
		/// merchant recipes 4 (buy) and 5 (sell), and the crafter's recipes 6 and 7 (behind a research).
		/// </summary>
		public static void WriteRecipes(ByteBuilder b)
		{
			var recipes = new (string name, ushort need, int needed, ushort make, int research)[]
			{
				("grass", Dirt, 2, Grass, 0),
				("stone", Dirt, 8, Stone, 0),
				("stonefromgrass", Grass, 2, Stone, 1),
				("buystone", BuiltinBlocks.Indices.points, 10, Stone, 0),
				("selldirt", Dirt, 5, BuiltinBlocks.Indices.points, 0),
				("crafter.grass", Dirt, 1, Grass, 0),
				("crafter.stone", Grass, 2, Stone, 1),
			};
			b.WriteVariable(recipes.Length);
			for (int i = 0; i < recipes.Length; i++)
			{
				b.WriteVariable(i + 1);
				b.Write(recipes[i].name);
				b.WriteVariable(1);
				b.WriteVariable(recipes[i].need);
				b.WriteVariable(recipes[i].needed);
				b.WriteVariable(1);
				b.WriteVariable(recipes[i].make);
				b.WriteVariable(1);
				b.Write(1f); // chance
				b.Write(2f); // cooldown
				b.Write((float)i); // sort weight
				b.WriteVariable(recipes[i].research);
				b.WriteVariable(100); // default limit and priority
				b.WriteVariable(1);
			}
			void Keys(params int[] keys)
			{
				b.WriteVariable(keys.Length);
				Array.ForEach(keys, key => b.WriteVariable(key));
			}
			Keys(1, 2, 3);
			Keys(4, 5);
			b.WriteVariable(1);
			b.WriteVariable(Crafter);
			Keys(6, 7);
		}

		/// <summary>
		/// The TerrainMaterials message body: "error" (the fallback) and one material per solid type, with no texture files.
		/// </summary>
		public static void WriteTerrainMaterials(ByteBuilder b)
		{
			string[] keys = new[] { "error" }.Concat(Names.Where((name, i) => IsSolid(i))).ToArray();
			b.Write(keys.Length);
			foreach (string key in keys)
			{
				b.Write(key);
				for (int file = 0; file < 4; file++)
				{
					b.WriteVariable(0);
				}
			}
		}

		/// <summary>
		/// One chunk packet (type, position, data): air, uniform, or runs of (amount, type) over the 4096 blocks in
		/// the order x * 256 + y * 16 + z.
		/// </summary>
		public void WriteChunk(ByteBuilder b, Vector3Int chunk)
		{
			ushort bottom = TypeAt(chunk.y), top = TypeAt(chunk.y + 15);
			if (bottom == top)
			{
				b.Write(bottom == BuiltinBlocks.Indices.air ? ClientMessageType.ReceiveChunkAir : ClientMessageType.ReceiveChunkUniform);
				b.WriteChunkPosition(chunk);
				if (bottom != BuiltinBlocks.Indices.air)
				{
					b.WriteVariable((uint)bottom);
				}
				return;
			}
			b.Write(ClientMessageType.ReceiveChunkCompressed);
			b.WriteChunkPosition(chunk);
			int run = 0;
			ushort type = TypeAt(chunk.y);
			for (int i = 0; i < 4096; i++)
			{
				ushort here = TypeAt(chunk.y + ((i >> 4) & 15));
				if (here != type)
				{
					b.WriteVariable(run);
					b.WriteVariable((uint)type);
					run = 0;
					type = here;
				}
				run++;
			}
			b.WriteVariable(run);
			b.WriteVariable((uint)type);
		}
	}
}
