// Stand-in for TextMeshPro's TMP_Asset and TMP_FontAsset: keeps the creation settings, a character table and the fallback list; no atlas is rendered.
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.TextCore.LowLevel;

namespace TMPro
{
	public enum AtlasPopulationMode
	{
		Static,
		Dynamic
	}

	public abstract class TMP_Asset : ScriptableObject
	{
		Material materialField;

		/// <summary>The asset's material: a blank one until set.</summary>
		public Material material
		{
			get => materialField ??= new Material(Shader.Find("TextMeshPro/Distance Field"));
			set => materialField = value;
		}
	}

	public class TMP_FontAsset : TMP_Asset
	{
		readonly HashSet<char> table = new HashSet<char>();

		public Font sourceFontFile { get; private set; }
		public AtlasPopulationMode atlasPopulationMode { get; set; }
		public GlyphRenderMode atlasRenderMode { get; private set; }
		public int atlasWidth { get; private set; }
		public int atlasHeight { get; private set; }
		public int atlasPadding { get; private set; }
		public int samplingPointSize { get; private set; }
		public bool isMultiAtlasTexturesEnabled { get; set; }
		public float boldSpacing { get; set; } = 7f;
		public byte italicStyle { get; set; } = 35;
		public List<TMP_FontAsset> fallbackFontAssetTable { get; set; } = new List<TMP_FontAsset>();

		public static TMP_FontAsset CreateFontAsset(Font font, int samplingPointSize, int atlasPadding, GlyphRenderMode renderMode, int atlasWidth, int atlasHeight, AtlasPopulationMode atlasPopulationMode = AtlasPopulationMode.Dynamic, bool enableMultiAtlasSupport = true)
		{
			return new TMP_FontAsset
			{
				name = font != null ? font.name : "",
				sourceFontFile = font,
				samplingPointSize = samplingPointSize,
				atlasPadding = atlasPadding,
				atlasRenderMode = renderMode,
				atlasWidth = atlasWidth,
				atlasHeight = atlasHeight,
				atlasPopulationMode = atlasPopulationMode,
				isMultiAtlasTexturesEnabled = enableMultiAtlasSupport
			};
		}

		/// <summary>
		/// No font file is read, so a dynamic asset with a source font takes every character asked
		/// for; a static one only has what it already holds.
		/// </summary>
		public bool TryAddCharacters(string characters, out string missingCharacters, bool includeFontFeatures = false)
		{
			bool dynamic = atlasPopulationMode != AtlasPopulationMode.Static && sourceFontFile != null;
			var missing = new StringBuilder();
			foreach (char c in characters)
			{
				if (dynamic)
				{
					table.Add(c);
				}
				else if (!table.Contains(c))
				{
					missing.Append(c);
				}
			}
			missingCharacters = missing.ToString();
			return missingCharacters.Length == 0;
		}

		/// <summary>Looks in this asset, adding the character when asked to, then in the fallbacks (each once).</summary>
		public bool HasCharacter(char character, bool searchFallbacks = false, bool tryAddCharacter = false) => HasCharacter(character, searchFallbacks, tryAddCharacter, new HashSet<TMP_FontAsset>());

		bool HasCharacter(char c, bool searchFallbacks, bool tryAdd, HashSet<TMP_FontAsset> searched)
		{
			searched.Add(this);
			if (table.Contains(c) || (tryAdd && TryAddCharacters(c.ToString(), out _)))
			{
				return true;
			}
			if (searchFallbacks && fallbackFontAssetTable != null)
			{
				foreach (var f in fallbackFontAssetTable)
				{
					if (f != null && !searched.Contains(f) && f.HasCharacter(c, true, tryAdd, searched))
					{
						return true;
					}
				}
			}
			return false;
		}
	}
}
