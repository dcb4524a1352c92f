/*
 * Holds per-type mesh settings received from the server, stored in a static table keyed by type
 * index and cleared when the main menu loads. The reader constructor reads its fields in a fixed
 * order. It builds rotated colliders and their combined bounding box, then imports the mesh from
 * the world's file table. Registering the same index again replaces the earlier entry.
 */
using System;
using System.Collections.Generic;
using ModLoader;
using Newtonsoft.Json.Linq;
using Welremex;
using Shared;
using UnityEngine;

namespace Client.ControlledMeshes
{
	[ModManager]
	public struct MeshTypeSettings : IEquatable<MeshTypeSettings>
	{
		public MeshType type;

		public FileTable.FileID meshFileID;
		public string textureMapping;

		public Mesh mesh;

		public ObjectCollider[] boxes;
		public BoundsPip totalBox;

		public float interpolationLooseness;
		public float timeoutSeconds;

		public MeshTypeSettings(ByteReader reader)
		{
			// A struct constructor must assign every field before calling an instance member such
			// as LoadMesh, and this line does so in one step.
			this = default(MeshTypeSettings);
			type = new MeshType(reader.ReadU16());
			meshFileID = FileTable.FileID.ReadFrom(reader);
			textureMapping = reader.ReadString();
			interpolationLooseness = reader.ReadF32();
			timeoutSeconds = reader.ReadF32();
			int count = reader.ReadVariableInt();
			boxes = new ObjectCollider[count];
			totalBox = default(BoundsPip);
			for (int i = 0; i < count; i++)
			{
				RotatedBounds box = new RotatedBounds(
					new BoundsPip(reader.ReadVector3Single(), reader.ReadVector3Single()), reader.ReadQuaternion());
				boxes[i] = new ObjectCollider {Bounds = box, ColliderID = reader.ReadVariableInt()};
				// totalBox is the union of every collider's axis-aligned box, which ray tests use
				// as a cheap early rejection.
				totalBox.Encapsulate(box.CalculateAABB());
			}

			LoadMesh();
		}

		public void LoadMesh()
		{
			// If the file data is missing, mesh stays null.
			if (GameManager.WorldContext.Files.TryGetData(meshFileID, out byte[] MeshFileData))
			{
				var uvs = global::Rendering.CompressUV(TerrainMaterial.GetUVs(textureMapping));
				MeshImporter.MeshSettings meshSettings
					= new MeshImporter.MeshSettings(meshFileID, (JArray) null,
						uvs, true, new Color32(255, 255, 255, 255));
				mesh = MeshImporter.ImportFile(meshSettings, MeshFileData);
			}
		}

		public bool Equals(MeshTypeSettings other)
		{
			return type.Equals(other.type);
		}

		private static Dictionary<ushort, MeshTypeSettings> Table = new Dictionary<ushort, MeshTypeSettings>();

		/// <summary>
		/// True once any type is registered, which is what ReceiveUpdate waits for.
		/// </summary>
		public static bool IsLoaded => Table.Count > 0;

		public static MeshTypeSettings GetSettings(MeshType type)
		{
			return Table[type.index];
		}

		public static MeshTypeSettings GetSettings(ushort index)
		{
			return Table[index];
		}

		public static void Register(ByteReader reader)
		{
			Register(new MeshTypeSettings(reader));
		}

		public static void Register(MeshTypeSettings settings)
		{
			Table[settings.type.index] = settings;
		}

		[ModCallback(EModCallbackType.OnMainMenuLoaded, "welremex.client.servercontrolledmeshes.resetsettingstable")]
		private static void OnReloaded()
		{
			Table.Clear();
		}
	}
}
