// Stand-in for Unity's Canvas and CanvasRenderer: keep what is set; nothing is drawn.
namespace UnityEngine
{
	public enum RenderMode
	{
		ScreenSpaceOverlay,
		WorldSpace
	}

	/// <summary>A root screen-space canvas spans the screen (see RectTransform.rect).</summary>
	[RequireComponent(typeof(RectTransform))]
	public sealed class Canvas : Behaviour
	{
		public RenderMode renderMode { get; set; }
	}

	public sealed class CanvasRenderer : Component
	{
		public bool cull { get; set; }
	}
}
