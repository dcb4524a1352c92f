/*
 * Builds a shared lookup table of colour and UV-rectangle entries for block faces, with
 * BlockTypeLUTMapping giving each block type six entry indices, one per side. Once item types are
 * defined, the table is packed into a texture and bound to the terrain material; loading the main
 * menu destroys that texture. Custom block meshes are imported from the world's files and cached
 * by their mesh settings. The native mapping is disposed on quit.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using ModLoader;
using ModLoaderInterfaces;
using Welremex;
using Welremex.Collections.Native;
using UnityEngine;

[ModManager]
public static class Rendering
{
	private class Callbacks : IOnQuit, IModCallbackConsumer
	{
		public void OnQuit()
		{
			if (BlockTypeLUTMapping.IsAllocated)
			{
				BlockTypeLUTMapping.Dispose();
			}
		}
	}

	public enum BlockSide
	{
		XPlus,
		XMinus,
		YPlus,
		YMinus,
		ZPlus,
		ZMinus,
		All
	}

	public struct TypeTextures : IEquatable<TypeTextures>
	{
#pragma warning disable IDE1006
		public Vector2[] indices;

		public Color32 color;
#pragma warning restore IDE1006

		public bool Equals(TypeTextures other)
		{
			// indices is compared by reference, and color only by red, green and blue; alpha is
			// ignored.
			return indices == other.indices && ((color.r == other.color.r && color.g == other.color.g) ? (color.b == other.color.b) : false);
		}
	}

	public struct UShort6
	{
		public unsafe fixed ushort Data[6];
	}

	public static UnsafeNativeDictionary<ushort, UShort6, UnsafeUShortHasher, UnsafePersistentAllocator> BlockTypeLUTMapping = new UnsafeNativeDictionary<ushort, UShort6, UnsafeUShortHasher, UnsafePersistentAllocator>(10);

	private static Texture2D LUTTexture;

	private static List<(Color32, Vector4)> BlockLUT = new List<(Color32, Vector4)>();

	private static Dictionary<MeshImporter.MeshSettings, Mesh> MeshedBlocks = new Dictionary<MeshImporter.MeshSettings, Mesh>();

	public static int TotalLUTIndices => BlockLUT.Count;

	/// <summary>
	/// Gives one side of a block type its LUT entry (colour and texture UVs); equal entries are shared.
	/// </summary>
	public static unsafe void AddMapping(ushort type, BlockSide side, Color32 color, Vector4 uvs)
	{
		// Tuple equality on colour and UVs lets identical faces reuse one entry; the search is
		// linear in the table size.
		int index = BlockLUT.IndexOf((color, uvs));
		if (index < 0)
		{
			index = BlockLUT.Count;
			BlockLUT.Add((color, uvs));
		}
		// The struct is read, one slot changed and the result written back, which keeps the other
		// sides' indices; the write-back is needed because mapping is a copy.
		BlockTypeLUTMapping.TryGetValue(type, out UShort6 mapping);
		mapping.Data[(int)side] = (ushort)index;
		BlockTypeLUTMapping.Insert(type, mapping);
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static float CompressUV(float x, float y)
	{
		// Packs two values into one float, e.g. x 3 and y 10 give 12298; y must stay below 4096
		// for x to be recoverable.
		return x * 4096f + y;
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static Vector2 CompressUV(Vector4 uv)
	{
		return new Vector2(CompressUV(uv.x, uv.y), CompressUV(uv.z, uv.w));
	}

	[ModCallback(EModCallbackType.OnMainMenuLoaded, "clear_lut_texture")]
	private static void ClearLUTTexture()
	{
		if ((bool)LUTTexture)
		{
			UnityEngine.Object.Destroy(LUTTexture);
			LUTTexture = null;
		}
	}

	[ModCallback(EModCallbackType.AfterItemTypesDefined, "create_lut_texture")]
	private static void CreateLUTTexture()
	{
		// Each entry takes three texels in a single row; point filtering keeps neighbouring texels
		// from blending.
		LUTTexture = new Texture2D(TotalLUTIndices * 3, 1, TextureFormat.RGBA32, mipChain: false, linear: true);
		LUTTexture.filterMode = FilterMode.Point;
		Color32[] pixels = new Color32[TotalLUTIndices * 3];
		for (int i = 0; i < BlockLUT.Count; i++)
		{
			var (color, uv) = BlockLUT[i];
			int pixelIndex = i * 3;
			int uvX = (int)uv.x;
			int uvY = (int)uv.y;
			int uvZ = (int)uv.z;
			int uvW = (int)uv.w;
			pixels[pixelIndex++] = color;
			// Each UV component is split into a quotient and remainder by 128, e.g. 300 gives r 2
			// and g 44; values above 32767 do not fit in the byte quotient.
			pixels[pixelIndex++] = new Color32
			{
				r = (byte)(uvX / 128),
				g = (byte)(uvX % 128),
				b = (byte)(uvY / 128),
				a = (byte)(uvY % 128)
			};
			pixels[pixelIndex++] = new Color32
			{
				r = (byte)(uvZ / 128),
				g = (byte)(uvZ % 128),
				b = (byte)(uvW / 128),
				a = (byte)(uvW % 128)
			};
		}
		LUTTexture.SetPixels32(pixels);
		// Making the texture unreadable frees its CPU-side copy once it has been uploaded.
		LUTTexture.Apply(updateMipmaps: false, makeNoLongerReadable: true);
		TerrainMaterial.Get().SetTexture("_Block_LUT", LUTTexture);
	}

	public static void ClearItemTypes()
	{
		BlockTypeLUTMapping.Clear();
		// Only the tables and meshes are reset here; the LUT texture is removed separately by
		// ClearLUTTexture.
		BlockLUT = new List<(Color32, Vector4)>();
		foreach (Mesh value in MeshedBlocks.Values)
		{
			UnityEngine.Object.Destroy(value);
		}
		MeshedBlocks = new Dictionary<MeshImporter.MeshSettings, Mesh>();
	}

	public static void LoadMesh(ushort type, MeshImporter.MeshSettings key)
	{
		// The flags are set before the import and the old special-action value is saved, so a
		// missing file can restore it. When the key is already cached, the flags stay set and the
		// mesh is shared.
		ItemTypesClient.HasCustomMesh[type] = true;
		byte requiresSpecialAction = ItemTypesClient.NativeRequiresSpecialAction[type];
		ItemTypesClient.NativeRequiresSpecialAction[type] = 1;
		if (!MeshedBlocks.ContainsKey(key))
		{
			if (GameManager.WorldContext.Files.TryGetData<byte[]>(key.MeshFile, out var byteObject))
			{
				MeshedBlocks[key] = MeshImporter.ImportFile(key, byteObject);
				return;
			}
			Log.WriteWarning($"Missing file {key.MeshFile}");
			ItemTypesClient.HasCustomMesh[type] = false;
			ItemTypesClient.NativeRequiresSpecialAction[type] = requiresSpecialAction;
		}
	}

	public static bool TryGetMesh(MeshImporter.MeshSettings key, out Mesh mesh)
	{
		return MeshedBlocks.TryGetValue(key, out mesh);
	}

	public static bool TryGetMesh(ItemTypes.ItemType type, out Mesh mesh)
	{
		return TryGetMesh(new MeshImporter.MeshSettings(type), out mesh);
	}
}
