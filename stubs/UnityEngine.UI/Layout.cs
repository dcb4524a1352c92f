// Stand-in for Unity's UI layout and canvas helpers (layout groups, RectOffset, LayoutElement, LayoutRebuilder, RectMask2D, CanvasScaler, GraphicRaycaster): settings kept, no layout pass runs.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
	public abstract class LayoutGroup : UIBehaviour
	{
		public RectOffset padding { get; set; } = new RectOffset();
	}

	public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
	{
		public float spacing { get; set; }
	}

	public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
	{
	}

	public class LayoutElement : UIBehaviour
	{
		public virtual bool ignoreLayout { get; set; }
		public virtual float preferredHeight { get; set; } = -1f;
	}

	public static class LayoutRebuilder
	{
		/// <summary>No layout pass exists here: sizes stay as set.</summary>
		public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
		{
		}
	}

	public class RectMask2D : UIBehaviour
	{
	}

	public class GraphicRaycaster : BaseRaycaster
	{
	}

	public class CanvasScaler : UIBehaviour
	{
		public enum ScaleMode
		{
			ConstantPixelSize,
			ScaleWithScreenSize
		}

		public enum ScreenMatchMode
		{
			MatchWidthOrHeight
		}

		public ScaleMode uiScaleMode { get; set; }
		public ScreenMatchMode screenMatchMode { get; set; }
		public float scaleFactor { get; set; } = 1f;
	}
}

namespace UnityEngine
{
	public class RectOffset
	{
		public RectOffset()
		{
		}

		public int left { get; set; }
		public int right { get; set; }
		public int horizontal => left + right;
	}
}
