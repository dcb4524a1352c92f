// Stand-in for Unity's immediate-mode GUI: draws nothing; controls return their input unchanged and buttons are never pressed.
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

		public static bool Button(string text, params GUILayoutOption[] options) => false;
		public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => value;
		public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options) => value;
	}
}
