using System.Diagnostics;
using UnityEngine;

namespace MelroRia
{
	/// <summary>
	/// Rolling bar graph drawn into a texture, one column per Update, newest on the right. A value
	/// of 1 fills the column; values above 1 are drawn full and red.
	/// </summary>
	public class Graph
	{
		static readonly Color32 Background = new Color32(0, 0, 0, 96);
		static readonly Color32 Low = new Color32(64, 220, 64, 255);
		static readonly Color32 High = new Color32(240, 200, 40, 255);
		static readonly Color32 Over = new Color32(230, 40, 40, 255);

		readonly int width;
		readonly int height;
		readonly float[] samples;
		readonly Color32[] pixels;
		int next;

		float pendingValue;
		long timerStart;
		long timerTicks;

		public Texture2D Texture { get; }

		public Graph(int width, int height)
		{
			this.width = width;
			this.height = height;
			samples = new float[width];
			pixels = new Color32[width * height];
			Texture = new Texture2D(width, height, TextureFormat.RGBA32, false);
			Texture.filterMode = FilterMode.Point;
			Redraw();
		}

		public void StartTimer()
		{
			timerStart = Stopwatch.GetTimestamp();
		}

		/// <summary>
		/// Adds the time since StartTimer to this frame's total; several timed spans per frame add
		/// up.
		/// </summary>
		public void EndTimer()
		{
			timerTicks += Stopwatch.GetTimestamp() - timerStart;
		}

		public void AddValue(float value)
		{
			pendingValue += value;
		}

		/// <summary>
		/// Closes the frame: the added values plus the timed seconds divided by window become the
		/// newest column, and both totals start again from zero.
		/// </summary>
		public void Update(double window)
		{
			double seconds = (double)timerTicks / Stopwatch.Frequency;
			samples[next] = pendingValue + (float)(seconds / window);
			next = (next + 1) % width;
			pendingValue = 0f;
			timerTicks = 0;
			Redraw();
		}

		void Redraw()
		{
			for (int x = 0; x < width; x++)
			{
				// The column after the newest sample is the oldest, so it is drawn leftmost.
				float value = samples[(next + x) % width];
				Color32 color = value > 1f ? Over : value > 0.5f ? High : Low;
				int filled = Mathf.Clamp(Mathf.CeilToInt(value * height), 0, height);
				// Rows run bottom to top, so the bar grows upwards.
				for (int y = 0; y < height; y++)
				{
					pixels[y * width + x] = y < filled ? color : Background;
				}
			}
			Texture.SetPixels32(pixels);
			Texture.Apply(false);
		}
	}
}
