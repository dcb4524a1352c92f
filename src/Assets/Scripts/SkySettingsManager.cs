/*
 * Loads a lighting PNG from gamedata/textures/materials and copies its pixel rows into the colour
 * gradients of the scene's TOD_Sky. Start creates the shared texture, loads it and starts a file
 * watcher. The watcher's callback only raises a static flag, and Update reloads and reapplies the
 * image on the main thread when it sees that flag. Toggling to the second file and the
 * player-activated callback also end in Apply. The texture, the flag and the file choice are
 * static, so every instance shares them.
 */
using Welremex;
using System;
using System.IO;
using UnityEngine;

namespace Assets.Scripts
{
	public class SkySettingsManager : MonoBehaviour
	{
		private class Callbacks : ModLoaderInterfaces.IOnPlayerActivated
		{
			public void OnPlayerActivated()
			{
				Apply(FindAnyObjectByType<TOD_Sky>());
			}
		}

		private static Texture2D StaticLightingTexture;
		/// <summary>
		/// Set from the watcher's thread-pool event and cleared in Update, so the texture is only
		/// reloaded on Unity's main thread.
		/// </summary>
		private static bool FileDirtied;

		public static bool UsingSecond;

		public static void ToggleUseSecondFile()
		{
			UsingSecond = !UsingSecond;
			ReloadImage();
			Apply(FindAnyObjectByType<TOD_Sky>());
		}

		/// <summary>
		/// Each gradient consumes two texture rows, with rows counted in GetPixels order. Row
		/// pixelchunk gives RGB for 50 keys, and the red channel of row pixelchunk+1 gives their
		/// alpha. The order of the adv calls fixes which rows feed which gradient. When the texture
		/// is taller than 30 rows, HeightFogStrength takes rows 0–1 and every later gradient shifts
		/// by two. For example, RayleighMultiplierGradient then reads rows 2–3 instead of 0–1. The
		/// texture must be at least 50 pixels wide.
		/// </summary>
		private static void Apply(TOD_Sky sky)
		{
			if (sky == null)
			{
				return;
			}

			int pixelchunk = 0;
			Color[] pixels = StaticLightingTexture.GetPixels();
			if (StaticLightingTexture.height > 30)
			{
				adv(ref sky.Atmosphere.HeightFogStrength);
			}

			adv(ref sky.Atmosphere.RayleighMultiplierGradient);
			adv(ref sky.Day.SunColor);
			adv(ref sky.Day.LightColor);
			adv(ref sky.Day.RayColor);
			adv(ref sky.Day.SkyColor);
			adv(ref sky.Day.CloudColor);
			adv(ref sky.Day.FogColor);
			adv(ref sky.Day.AmbientColor);
			adv(ref sky.Night.MoonColor);
			adv(ref sky.Night.LightColor);
			adv(ref sky.Night.RayColor);
			adv(ref sky.Night.SkyColor);
			adv(ref sky.Night.CloudColor);
			adv(ref sky.Night.FogColor);
			adv(ref sky.Night.AmbientColor);

			void adv(ref ColorGradient gradient)
			{
				Color[] colors = new Color[50];
				for (int i = 0; i < 50; i++)
				{
					float alpha = pixels[(pixelchunk + 1) * StaticLightingTexture.width + i].r;
					Color color = pixels[pixelchunk * StaticLightingTexture.width + i];
					colors[i] = new Color() { r = color.r, g = color.g, b = color.b, a = alpha };
				}

				gradient.Colors = colors;
				pixelchunk += 2;
			}
		}


		public Texture2D lightingTexture
		{
			get { return StaticLightingTexture; }
		}

		void OnDestroy()
		{
			UnityEngine.Object.Destroy(StaticLightingTexture);
			watcher.Dispose();
		}

		private FileSystemWatcher watcher;

		void Start()
		{
			// The 1x1 placeholder is resized by LoadImage to the PNG's own dimensions.
			StaticLightingTexture = new Texture2D(1, 1);
			ReloadImage();

			// The filter matches both lighting.png and lighting2.png, so a change to either file
			// reloads whichever one UsingSecond currently selects.
			watcher
				= new FileSystemWatcher("gamedata/textures/materials", "lighting*.png");
			watcher.NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.CreationTime;
			watcher.Changed += Watcher_Changed;
			watcher.EnableRaisingEvents = true;
		}

		void Update()
		{
			if (FileDirtied)
			{
				FileDirtied = false;
				Log.Write("Reloading lighting.png from detected change");
				ReloadImage();
				Apply(FindAnyObjectByType<TOD_Sky>());
			}
		}

		private static void ReloadImage()
		{
			string path = "gamedata/textures/materials/lighting" + (UsingSecond ? "2" : "") + ".png";
			StaticLightingTexture.LoadImage(File.ReadAllBytes(path));
		}

		private static void Watcher_Changed(object sender, FileSystemEventArgs e)
		{
			FileDirtied = true;
		}
	}
}
