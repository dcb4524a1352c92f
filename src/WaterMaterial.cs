/*
 * Resizes a water texture to a square power-of-two size chosen by the quality settings. It returns
 * either the source adjusted in place, a same-size copy with the requested mip setting, a
 * pixel-replicated enlargement or a matching-mip reduction. The source is destroyed whenever a new
 * texture is returned, and the ref buffer lets callers reuse one pixel array across calls.
 */
using UnityEngine;
using Unity.Collections.LowLevel.Unsafe;
using System.Runtime.InteropServices;

public static class WaterMaterial
{
	public static Texture2D ScaleCopy(Texture2D source, GameManager.ClientSettingsData.AdvancedVideoSettings.TextureQualityDescription.SettingCombo settings, ref Color32[] goalPixels)
	{
        //Texture scaling if the texture isn't <size>
        int resolution = settings.Resolution;
        bool mipMaps = settings.MipMaps;
        FilterMode filter = settings.Filter;
        // Exponent clamped to 3..13, so size runs from 8 to 8192; for example, resolution 9 gives
        // 512.
        resolution = Welremex.Math.Clamp(resolution, 3, 13);
        int size = 1;
        while(resolution-- > 0)
        {
            size *= 2;
        }

        if (source.width == size)
        {
            // The source is kept only when its mip presence already matches the request; otherwise
            // mip 0 is copied into a new texture with the requested mip setting.
            if (source.mipmapCount > 1 == mipMaps)
            {
                source.filterMode = filter;
                source.wrapMode = TextureWrapMode.Repeat;
                source.Apply(updateMipmaps: true, makeNoLongerReadable: true);
                return source;
            }
            var goal = new Texture2D(source.width, source.height, source.format, mipMaps, linear: true);

            goal.filterMode = filter;
            goal.wrapMode = TextureWrapMode.Repeat;
            
            UnityEngine.Graphics.CopyTexture(source, 0, 0, goal, 0, 0);
            goal.Apply(updateMipmaps: true, makeNoLongerReadable: true);
            UnityEngine.Object.Destroy(source);
            return goal;
        }

		// Enlargement reads sourceWidth*sourceWidth pixels and needs the width to divide size, so
		// the source is expected to be square.
		Texture2D texture = new Texture2D(size, size, source.format, mipMaps, linear: true);

        texture.filterMode = filter;
        texture.wrapMode = TextureWrapMode.Repeat;

        if (source.width < size)
		{
			var sourcePixels = source.GetRawTextureData<ColorARGB32>();

			int sourceWidth = source.width;

            if (goalPixels == null || goalPixels.Length != size * size)
            {
                goalPixels = new Color32[size * size];
            }

			// For example, 128 into 512 gives 4, and each source pixel fills a 4x4 block.
			int scaleMultiplier = size / sourceWidth;

			//Looping each pixel, then looping outwards from there.
			//Scaling the texture up
			for (int sourceColumn = 0; sourceColumn < sourceWidth; sourceColumn++)
			{
				int sourceColumnBase = sourceColumn * sourceWidth;
				int goalBaseColumn = sourceColumn * scaleMultiplier;
				for (int sourceOffset = 0; sourceOffset < sourceWidth; sourceOffset++)
				{
					var sourceColor = sourcePixels[sourceColumnBase + sourceOffset];
					// Reorders the A,R,G,B bytes into Color32's R,G,B,A.
					var goalColor = new Color32(sourceColor.R, sourceColor.G, sourceColor.B, sourceColor.A);

					int goalBaseRow = sourceOffset * scaleMultiplier;

					for (int verticalTiles = 0; verticalTiles < scaleMultiplier; verticalTiles++)
					{
						int goalRawRow = (goalBaseColumn + verticalTiles) * size;
						for (int horizontalTiles = 0; horizontalTiles < scaleMultiplier; horizontalTiles++)
						{
							goalPixels[goalRawRow + goalBaseRow + horizontalTiles] = goalColor;
						}
					}
				}
			}

			texture.SetPixels32(goalPixels, 0);
		}
		else
		{
			// Halves the width and counts mip levels until it equals size. For example, 2048 into
			// 512 copies mip 2; a width that reaches 1 first logs an error.
			int sourceWidth = source.width;
			int mipLevel = 0;
			while (true)
			{
				if (sourceWidth == size)
				{
					UnityEngine.Graphics.CopyTexture(source, 0, mipLevel, texture, 0, 0);
					break;
				}
				if (sourceWidth == 1)
				{
					Welremex.Log.WriteError(string.Format("Couldn't find mip level to scale {0} from {1} width to {2}", source.name, source.width, size));
					break;
				}

				sourceWidth /= 2;
				mipLevel++;
			}
		}

		// Regenerates mips from mip 0 and drops the CPU copy before the source is destroyed.
		texture.Apply(updateMipmaps: true, makeNoLongerReadable: true);
		UnityEngine.Object.Destroy(source);
		return texture;
	}

    /// <summary>
    /// Four bytes in A,R,G,B order, so raw ARGB32 data can be read one pixel per element.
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
