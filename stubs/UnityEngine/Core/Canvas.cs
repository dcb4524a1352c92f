// Stand-in for Unity's Canvas and CanvasRenderer: keep what is set; nothing is drawn.
namespace UnityEngine
{
	public enum RenderMode
	{
		ScreenSpaceOverlay,
		ScreenSpaceCamera,
		WorldSpace
	}

	/// <summary>A root screen-space canvas spans the screen (see RectTransform.rect).</summary>
	[RequireComponent(typeof(RectTransform))]
	public sealed class Canvas : Behaviour
	{
		public RenderMode renderMode { get; set; }
		public float scaleFactor { get; set; } = 1f;
	}

	public sealed class CanvasRenderer : Component
	{
		Color color = Color.white;

		public bool cull { get; set; }
		public void SetColor(Color c) => color = c;
		public Color GetColor() => color;
		public void SetAlpha(float alpha) => color.a = alpha;
		public float GetAlpha() => color.a;
	}
}
