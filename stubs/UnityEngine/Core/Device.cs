// Stand-in for Unity's Screen, Display, SystemInfo, QualitySettings and Cursor: fixed headless device values; setters keep what is set.
using System;
using System.Runtime.InteropServices;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine
{
	public static class Screen
	{
		static Resolution current = new Resolution { width = 1920, height = 1080, refreshRateRatio = new RefreshRate { numerator = 60, denominator = 1 } };

		public static int width => current.width;
		public static int height => current.height;
		public static Resolution[] resolutions => new[] { new Resolution { width = 1920, height = 1080, refreshRateRatio = current.refreshRateRatio } };
		public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.Windowed;

		public static bool fullScreen
		{
			get => fullScreenMode != FullScreenMode.Windowed;
			set => fullScreenMode = value ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed;
		}

		public static void SetResolution(int width, int height, FullScreenMode fullscreenMode, RefreshRate preferredRefreshRate)
		{
			// The new size takes effect at once. In Unity the switch happens only when the current
			// frame has finished.
			current = new Resolution { width = width, height = height, refreshRateRatio = preferredRefreshRate };
			fullScreenMode = fullscreenMode;
		}
	}

	public class Display
	{
		public static Display main { get; } = new Display();
		public int systemWidth => 1920;
		public int systemHeight => 1080;
	}

	public struct Resolution
	{
		public int width { get; set; }
		public int height { get; set; }
		public RefreshRate refreshRateRatio { get; set; }
		public override string ToString() => $"{width} x {height} @ {refreshRateRatio.value}Hz";
	}

	public struct RefreshRate
	{
		public uint numerator;
		public uint denominator;
		public double value => denominator == 0 ? 0 : (double)numerator / denominator;
	}

	public enum FullScreenMode
	{
		FullScreenWindow,
		Windowed
	}

	public enum OperatingSystemFamily
	{
		Linux
	}

	public static class SystemInfo
	{
		public static int graphicsDeviceID => 0;
		public static int graphicsDeviceVendorID => 0;
		public static string graphicsDeviceName => "Null Device";
		public static Rendering.GraphicsDeviceType graphicsDeviceType => Rendering.GraphicsDeviceType.Null;
		public static string graphicsDeviceVersion => "NULL 1.0 [1.0]";
		public static int graphicsMemorySize => 0;
		public static int graphicsShaderLevel => 50;
		public static string operatingSystem => RuntimeInformation.OSDescription;
		/// <summary>
		/// The family is always Linux, whatever host the process runs on. Unity reports the real
		/// platform.
		/// </summary>
		public static OperatingSystemFamily operatingSystemFamily => OperatingSystemFamily.Linux;
		public static int processorCount => Environment.ProcessorCount;
		public static int processorFrequency => 0;
		public static string processorType => RuntimeInformation.ProcessArchitecture.ToString();
		public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes >> 20);
		public static bool supports2DArrayTextures => true;
		public static bool supports3DTextures => true;
		public static bool supportsComputeShaders => true;
		public static bool supportsInstancing => true;

		/// <summary>
		/// Every format counts as supported for every usage. Unity answers from what the graphics
		/// device can actually do.
		/// </summary>
		public static bool IsFormatSupported(GraphicsFormat format, FormatUsage usage) => true;
	}

	public static class QualitySettings
	{
		public static AnisotropicFiltering anisotropicFiltering { get; set; } = AnisotropicFiltering.Enable;
		public static float shadowCascade2Split { get; set; } = 1f / 3f;
		public static Vector3 shadowCascade4Split { get; set; } = new Vector3(0.067f, 0.2f, 0.467f);
		public static int shadowCascades { get; set; } = 4;
		public static float shadowDistance { get; set; } = 150f;
		public static int vSyncCount { get; set; }
	}

	public enum CursorLockMode
	{
		None,
		Locked
	}

	public static class Cursor
	{
		public static CursorLockMode lockState { get; set; }
		public static bool visible { get; set; } = true;
	}
}

namespace UnityEngine.Rendering
{
	public enum GraphicsDeviceType
	{
		Null = 4
	}
}
