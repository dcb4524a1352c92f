/*
 * Reads a count and that many records (a key plus four file IDs) from a ByteReader. It then queues
 * actions on ConnectionScreenManager that load the textures, pack each channel (albedo, normal,
 * height, emissive) into its own Texture2DArray, map each key to its four slice indices, and
 * create the terrain and mesh materials. The actions share one Data object and the captured
 * mapping list, and later actions read fields that earlier ones set, so they depend on running in
 * the order queued. GetUVs serves lookups afterwards, and ClearTerrainMaterial, on main-menu load,
 * empties the lookup and destroys the arrays and materials.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Newtonsoft.Json.Linq;
using Welremex;
using Scenes.ConnectionScreen;
using UnityEngine;
using ModLoader;

[ModManager]
public static class TerrainMaterial
{
    /// <summary>
    /// Maps a material key to slice indices packed as x albedo, y normal, z height, w emissive. It
    /// is filled by the fifth queued action, where a duplicate key makes Dictionary.Add throw.
    /// </summary>
    static Dictionary<string, Vector4> Lookup = new Dictionary<string, Vector4>();

    /// <summary>
    /// Keeps the four built arrays so ClearTerrainMaterial can destroy them.
    /// </summary>
    static System.Collections.Generic.List<Texture2DArray> texArrays = new List<Texture2DArray>();

    public static void Initialize(ByteReader reader)
    {
        // Signed count; a negative value makes the List capacity constructor throw
        // ArgumentOutOfRangeException.
        var count = reader.ReadS32();

        var mappings = new List<TextureMapping>(count);
        
        for (int i = 0; i < count; i++)
        {
            // Object initializers evaluate in written order, so the stream layout is key, albedo,
            // emissive, height, normal. This differs from the albedo, normal, height, emissive
            // order used by the packed vector.
            mappings.Add(new TextureMapping
            {
                key = reader.ReadString(),
                fileAlbedo = FileTable.FileID.ReadFrom(reader),
                fileEmissive = FileTable.FileID.ReadFrom(reader),
                fileHeight = FileTable.FileID.ReadFrom(reader),
                fileNormal = FileTable.FileID.ReadFrom(reader)
            });
        }

        // Shared by every closure below; each action fills fields that a later action reads.
        var data = new Data();

        // Creates one loader per channel and loads each referenced file into it. A file ID used by
        // several mappings is loaded once per channel, because LoadTexture skips IDs it already
        // holds.
        ConnectionScreenManager.AddPostFileTableAction(delegate
        {
            data.albedoTextures = new TextureArrayPart();
            data.normalTextures = new TextureArrayPart();
            data.heightTextures = new TextureArrayPart();
            data.emissiveTextures = new TextureArrayPart();
            
            foreach (var mapping in mappings)
            {
                data.albedoTextures.LoadTexture(mapping.fileAlbedo);
                data.normalTextures.LoadTexture(mapping.fileNormal);
                data.heightTextures.LoadTexture(mapping.fileHeight);
                data.emissiveTextures.LoadTexture(mapping.fileEmissive);
            }
        });

        // Quality settings are read now, when Initialize runs, not when the queued actions later
        // execute.
        var vars = SavedVariables.Get.GetTextureQuality();

        ConnectionScreenManager.AddPostFileTableAction(delegate
        {
            // Albedo is the only channel built with linear false, that is, as sRGB color; the
            // other three pass true.
            data.albedoTextureArray = data.albedoTextures.Process(false, vars.GetCombo(TextureType.Color));
        });

        ConnectionScreenManager.AddPostFileTableAction(delegate
        {
            data.normalTextureArray = data.normalTextures.Process(true, vars.GetCombo(TextureType.NormalMap));
        });

        ConnectionScreenManager.AddPostFileTableAction(delegate
        {
            data.heightTextureArray = data.heightTextures.Process(true, vars.GetCombo(TextureType.SingleChannel_One));
        });

        ConnectionScreenManager.AddPostFileTableAction(delegate
        {
            data.emissiveTextureArray = data.emissiveTextures.Process(true, vars.GetCombo(TextureType.Emissive));
        });

        ConnectionScreenManager.AddPostFileTableAction(delegate
        {
            foreach (var mapping in mappings)
            {
                var key = mapping.key;

                // A file that failed to load has no index, and GetIndex returns 0, so that key
                // falls back to slice 0 of the affected channel.
                var vec = new Vector4(
                    data.albedoTextureArray.GetIndex(mapping.fileAlbedo),
                    data.normalTextureArray.GetIndex(mapping.fileNormal),
                    data.heightTextureArray.GetIndex(mapping.fileHeight),
                    data.emissiveTextureArray.GetIndex(mapping.fileEmissive)
                );

                Lookup.Add(key, vec);
            }
        });

        ConnectionScreenManager.AddPostFileTableAction(delegate
        {
            texArrays.Add(data.albedoTextureArray.TextureArray);
            texArrays.Add(data.normalTextureArray.TextureArray);
            texArrays.Add(data.heightTextureArray.TextureArray);
            texArrays.Add(data.emissiveTextureArray.TextureArray);
        });

        ConnectionScreenManager.AddPostFileTableAction(delegate
        {
            // Both materials bind the same four arrays under the same property names; only
            // meshMaterial turns on GPU instancing.
            material = new Material(Shader.Find("Custom/TerrainShader2"));

            material.SetTexture("_MainTex", data.albedoTextureArray.TextureArray);
            material.SetTexture("_BumpMap", data.normalTextureArray.TextureArray);
            material.SetTexture("_SpecialMap1", data.heightTextureArray.TextureArray);
            material.SetTexture("_SpecialMap2", data.emissiveTextureArray.TextureArray);

            meshMaterial = new Material(Shader.Find("Custom/TerrainShaderMeshes"));
            meshMaterial.enableInstancing = true;
            meshMaterial.SetTexture("_MainTex", data.albedoTextureArray.TextureArray);
            meshMaterial.SetTexture("_BumpMap", data.normalTextureArray.TextureArray);
            meshMaterial.SetTexture("_SpecialMap1", data.heightTextureArray.TextureArray);
            meshMaterial.SetTexture("_SpecialMap2", data.emissiveTextureArray.TextureArray);
        });

        ConnectionScreenManager.AddPostFileTableAction(delegate
        {
            // Queued last, so the materials above already exist when WorldRenderer initializes.
            WorldRenderer.InitializeMaterial();
        });
    }

    /// <summary>
    /// Unknown keys log an error and retry once with "error". If "error" is missing too, the result
    /// is a zero vector, meaning slice 0 in every channel, and recursion stops after one level.
    /// </summary>
    public static Vector4 GetUVs(string type)
    {
        if (Lookup.ContainsKey(type))
        {
            return Lookup[type];
        }

        Log.WriteError("Tried to get non-existent material: {0}", type);

        if (type != "error")
        {
            return GetUVs("error");
        }

        return new Vector4();
    }

    static Material material;
    static Material meshMaterial;

    public static Material Get() => material;
    public static Material GetMeshesMaterial() => meshMaterial;

    /// <summary>
    /// Clearing Lookup here is what lets a later Initialize add the same keys again without Add
    /// throwing on duplicates.
    /// </summary>
    [ModCallback(EModCallbackType.OnMainMenuLoaded, "welremex.client.clearterrainmaterial")]
    static void ClearTerrainMaterial()
    {
        Lookup.Clear();

        for (int i = 0; i < texArrays.Count; i++)
        {
            UnityEngine.Object.Destroy(texArrays[i]);
        }
        texArrays.Clear();

        UnityEngine.Object.Destroy(material);
        UnityEngine.Object.Destroy(meshMaterial);
    }

    /// <summary>
    /// Holds the per-channel loaders first and the built arrays after; only the queued actions
    /// touch it.
    /// </summary>
    class Data
    {
        public TextureArrayPart albedoTextures;
        public TextureArrayPart normalTextures;
        public TextureArrayPart heightTextures;
        public TextureArrayPart emissiveTextures;

        public TextureArrayWrapper albedoTextureArray;
        public TextureArrayWrapper normalTextureArray;
        public TextureArrayWrapper heightTextureArray;
        public TextureArrayWrapper emissiveTextureArray;
    }

    /// <summary>
    /// Collects the distinct textures of one channel, keyed by file ID, before they are packed into
    /// an array.
    /// </summary>
    class TextureArrayPart
    {
        readonly Dictionary<FileTable.FileID, Texture2D> LoadedTextures = new Dictionary<FileTable.FileID, Texture2D>();

        public void LoadTexture(FileTable.FileID fileID)
        {
            try
            {
                // Catching per texture keeps one failing load from stopping the rest of the loop
                // in the first queued action.
                if (!LoadedTextures.ContainsKey(fileID))
                {
                    if (GameManager.WorldContext.Files.TryGetData(fileID, out Texture2D tex))
                    {
                        LoadedTextures.Add(fileID, tex);
                    }
                    else
                    {
                        Log.WriteWarning("Missing texture?");
                    }
                }
            }
            catch (Exception exception)
            {
                Log.WriteException("Exception loading a texture", exception);
            }
        }

        public TextureArrayWrapper Process(bool linear, GameManager.ClientSettingsData.AdvancedVideoSettings.TextureQualityDescription.SettingCombo sets)
        {
            // Hands over its dictionary directly; the wrapper destroys each Texture2D after
            // copying it.
            return new TextureArrayWrapper(LoadedTextures, linear, sets);
        }
    }

    class TextureArrayWrapper
    {
        readonly Texture2DArray textureArray;
        public Texture2DArray TextureArray => textureArray;

        /// <summary>
        /// Slice index per file ID, in the dictionary's enumeration order.
        /// </summary>
        readonly Dictionary<FileTable.FileID, int> textureIndices = new Dictionary<FileTable.FileID, int>();

        public TextureArrayWrapper(Dictionary<FileTable.FileID, Texture2D> textures, bool linear, GameManager.ClientSettingsData.AdvancedVideoSettings.TextureQualityDescription.SettingCombo sets)
        {
            int resolution = sets.Resolution;
            FilterMode filter = sets.Filter;
            bool mipMaps = sets.MipMaps;
            // Resolution is an exponent clamped to 1..13, so the loop makes size 2^resolution,
            // from 2 to 8192. For example, resolution 10 gives 1024.
            resolution = Welremex.Math.Clamp(resolution, 1, 13);
            int size = 1;
            while (resolution-- > 0)
            {
                size *= 2;
            }
            // Mathf.Max keeps the depth at least 1; with no textures the array still has one empty
            // slice.
            textureArray = new Texture2DArray(size, size, Mathf.Max(1, textures.Count), TextureFormat.ARGB32, mipMaps, linear);
            textureArray.name = string.Format("Array of {0} textures", textures.Count);
            textureArray.anisoLevel = 16;
            
            textureArray.filterMode = filter;

            int index = -1;
            Color32[] colorData = null;
            foreach (var texture in textures)
            {
                index++;
                // The index is assigned before validation, so a rejected texture still owns its
                // slice, which stays unfilled, and later textures keep their positions.
                textureIndices[texture.Key] = index;
                
                try
                {
                    if (texture.Value.width != texture.Value.height)
                    {
                        Log.WriteError(string.Format("Texture {0} was not square ({1} x {2}", texture.Key, texture.Value.width, texture.Value.height));
                        continue;
                    }

                    if (!Welremex.Math.IsPowerOfTwo(texture.Value.width))
                    {
                        Log.WriteError(string.Format("Texture {0} wasn't sized a power of two ({1}", texture.Key, texture.Value.width));
                        continue;
                    }

                    // A matching width copies mip 0 straight into the slice on the GPU; any other
                    // width goes through ScaleCopy.
                    if (texture.Value.width == size)
                    {
                        UnityEngine.Graphics.CopyTexture(texture.Value, 0, 0, textureArray, index, 0);
                        continue;
                    }

                    ScaleCopy(texture.Value, textureArray, index, ref colorData);
                }
                finally
                {
                    // Runs whether the texture was copied, skipped or threw, so this constructor
                    // consumes every loaded texture and the part's dictionary is left holding
                    // destroyed objects.
                    UnityEngine.Object.Destroy(texture.Value);
                }
            }

            // Regenerates mips when requested and drops the CPU copy, so no pixel writes are
            // possible afterwards.
            textureArray.Apply(updateMipmaps: mipMaps, makeNoLongerReadable: true);
        }

        /// <summary>
        /// Upscales by replicating pixels, or downscales by copying the source mip whose width
        /// equals the goal's. goalPixels is passed by ref, so the constructor's single colorData
        /// buffer is reused for every upscaled texture of the same goal size.
        /// </summary>
        static void ScaleCopy(Texture2D source, Texture2DArray goal, int goalIndex, ref Color32[] goalPixels)
        {
            if (goal.width > source.width)
            {
                //Scale up
                var sourcePixels = source.GetRawTextureData<ColorARGB32>();

                int sourceWidth = source.width;
                int goalWidth = goal.width;

                if (goalPixels == null || goalPixels.Length != goalWidth * goalWidth)
                {
                    goalPixels = new Color32[goalWidth * goalWidth];
                }
                
                // Both widths are powers of two, so the ratio is exact. A 256-wide source into a
                // 1024-wide goal gives 4, and each source pixel becomes a 4x4 block.
                int scaleMultiplier = goalWidth / sourceWidth;

                //Looping each pixel, then looping outwards from there.
                //Scaling the texture up
                for (int sourceColumn = 0; sourceColumn < sourceWidth; sourceColumn++)
                {
                    // The outer index walks rows of the row-major raw data. Source pixel (row r,
                    // col c) fills goal rows r*m to r*m+m-1 and cols c*m to c*m+m-1. With m = 4, r
                    // = 1, c = 2 that is rows 4..7, cols 8..11.
                    int sourceColumnBase = sourceColumn * sourceWidth;
                    int goalBaseColumn = sourceColumn * scaleMultiplier;
                    for (int sourceOffset = 0; sourceOffset < sourceWidth; sourceOffset++)
                    {
                        var sourceColor = sourcePixels[sourceColumnBase + sourceOffset];
                        // Reorders the bytes from the A,R,G,B layout of ColorARGB32 into Color32's
                        // R,G,B,A.
                        var goalColor = new Color32(sourceColor.R, sourceColor.G, sourceColor.B, sourceColor.A);

                        int goalBaseRow = sourceOffset * scaleMultiplier;

                        for (int verticalTiles = 0; verticalTiles < scaleMultiplier; verticalTiles++)
                        {
                            int goalRawRow = (goalBaseColumn + verticalTiles) * goalWidth;
                            
                            for (int horizontalTiles = 0; horizontalTiles < scaleMultiplier; horizontalTiles++)
                            {
                                goalPixels[goalRawRow + goalBaseRow + horizontalTiles] = goalColor;
                            }
                        }
                    }
                }

                // Writes the filled buffer into slice goalIndex at mip 0.
                goal.SetPixels32(goalPixels, goalIndex, 0);
            }
            else if (goal.width < source.width)
            {
                // Halves the width and counts mip levels until it equals the goal. For example,
                // 2048 into 512 stops at mip 2, and that mip is copied into the slice.
                int sourceWidth = source.width;
                int mipLevel = 0;
                while (true)
                {
                    if (sourceWidth == goal.width)
                    {
                        UnityEngine.Graphics.CopyTexture(source, 0, mipLevel, goal, goalIndex, 0);
                        break;
                    }
                    if (sourceWidth == 1)
                    {
                        Log.WriteError(string.Format("Couldn't find mip level to scale {0} from {1} width to {2}", source.name, source.width, goal.width));
                        break;
                    }

                    sourceWidth /= 2;
                    mipLevel++;
                }
            }
        }

        /// <summary>
        /// Returns 0 for IDs with no slice, so unknown or failed files resolve to the first slice.
        /// </summary>
        public int GetIndex(FileTable.FileID primary)
        {
            if (textureIndices.TryGetValue(primary, out int albedoIndex))
            {
                return albedoIndex;
            }

            return 0;
        }

        public void SetToMaterial(Material mat, string name) => mat.SetTexture(name, textureArray);


        /// <summary>
        /// Four bytes in A,R,G,B order, matching one ARGB32 pixel, so raw texture data can be
        /// viewed as an array of this struct.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Size = 4)]
        struct ColorARGB32
        {
            public byte A;
            public byte R;
            public byte G;
            public byte B;
        }
    }

    /// <summary>
    /// One input record: a material key and the file ID for each of the four channels.
    /// </summary>
    struct TextureMapping
    {
        public string key;
        public FileTable.FileID fileAlbedo;
        public FileTable.FileID fileEmissive;
        public FileTable.FileID fileHeight;
        public FileTable.FileID fileNormal;
    }
}
