// Stand-in for Unity's immediate-mode GUI: draws nothing; a mouse click or drag given by GUI.Click or GUI.Drag is taken by the next OnGUI pass's controls, else controls return their input unchanged.
using System.Collections.Generic;

namespace UnityEngine
{
	public class GUIStyleState
	{
		public Texture2D background { get; set; }
	}

	public class GUIStyle
	{
		public GUIStyleState normal { get; } = new GUIStyleState();
	}

	public class GUISkin
	{
		public GUIStyle box { get; } = new GUIStyle();
	}

	public sealed class GUILayoutOption
	{
		internal readonly float value;

		internal GUILayoutOption(float value)
		{
			this.value = value;
		}
	}

	public static class GUI
	{
		public static Color color { get; set; } = Color.white;
		public static GUISkin skin { get; } = new GUISkin();

		static readonly List<string> clicks = new List<string>();
		static readonly Dictionary<int, float> drags = new Dictionary<int, float>();
		static int passSliders;

		/// <summary>A mouse click on the control that shows this text, in the next OnGUI pass: a Button is pressed, a Toggle flips.</summary>
		public static void Click(string text) => clicks.Add(text);

		/// <summary>A mouse drag of a HorizontalSlider in the next OnGUI pass, named by its place among that pass's sliders (0 the first), to this value.</summary>
		public static void Drag(int slider, float value) => drags[slider] = value;

		/// <summary>Before the frame's OnGUI messages: the pass's sliders are counted from the first.</summary>
		internal static void BeginPass() => passSliders = 0;

		/// <summary>After the frame's OnGUI messages: the clicks and drags that no control took are dropped.</summary>
		internal static void EndPass()
		{
			clicks.Clear();
			drags.Clear();
		}

		internal static bool Clicked(string text) => clicks.Remove(text);

		internal static float Slide(float value) => drags.Remove(passSliders++, out float dragged) ? dragged : value;
	}

	public static class GUILayout
	{
		public static GUILayoutOption Width(float width) => new GUILayoutOption(width);

		public static void BeginArea(Rect screenRect, string text)
		{
		}

		public static void BeginArea(Rect screenRect, GUIStyle style)
		{
		}

		public static void EndArea()
		{
		}

		public static void BeginVertical(params GUILayoutOption[] options)
		{
		}

		public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options)
		{
		}

		public static void EndVertical()
		{
		}

		public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;

		public static void EndScrollView()
		{
		}

		public static void Label(string text, params GUILayoutOption[] options)
		{
		}

		public static void Box(Texture image, params GUILayoutOption[] options)
		{
		}

		public static void Space(float pixels)
		{
		}

		public static bool Button(string text, params GUILayoutOption[] options) => GUI.Clicked(text);
		public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => GUI.Clicked(text) != value;
		public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options) => GUI.Slide(value);
	}
}
