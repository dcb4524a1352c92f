// Stand-in for Unity's RectTransform: anchors, pivot, size and anchored position; rect derived from the parent's rect.
namespace UnityEngine
{
	public sealed class RectTransform : Transform
	{
		public enum Edge
		{
			Left,
			Right,
			Top,
			Bottom
		}

		public enum Axis
		{
			Horizontal,
			Vertical
		}

		Vector2 anchored;
		float z;

		public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
		public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
		public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
		public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

		public Vector2 anchoredPosition
		{
			get => anchored;
			set => anchored = value;
		}

		public Vector3 anchoredPosition3D
		{
			get => new Vector3(anchored.x, anchored.y, z);
			set
			{
				anchored = new Vector2(value.x, value.y);
				z = value.z;
			}
		}

		internal override Vector3 LocalPos
		{
			get
			{
				Vector2 r = AnchorReference();
				return new Vector3(anchored.x + r.x, anchored.y + r.y, z);
			}
			set
			{
				Vector2 r = AnchorReference();
				anchored = new Vector2(value.x - r.x, value.y - r.y);
				z = value.z;
			}
		}

		/// <summary>The point in the parent's space that anchoredPosition is measured from.</summary>
		Vector2 AnchorReference()
		{
			if (!(parentField is RectTransform p))
			{
				return Vector2.zero;
			}
			Rect pr = p.rect;
			Vector2 min = anchorMin, max = anchorMax, pv = pivot;
			return new Vector2(pr.x + pr.width * (min.x + (max.x - min.x) * pv.x), pr.y + pr.height * (min.y + (max.y - min.y) * pv.y));
		}

		Vector2 ParentSize()
		{
			if (parentField is RectTransform p)
			{
				Rect pr = p.rect;
				return new Vector2(pr.width, pr.height);
			}
			return Vector2.zero;
		}

		public Rect rect
		{
			get
			{
				Vector2 size;
				if (parentField == null && gameObject != null && gameObject.GetComponent<Canvas>() is Canvas c && c.renderMode != RenderMode.WorldSpace)
				{
					// A screen-space root canvas always spans the full screen size here, whatever
					// its scale factor; Unity divides the screen size by the canvas scale factor.
					size = new Vector2(Screen.width, Screen.height);
				}
				else
				{
					Vector2 ps = ParentSize();
					size = new Vector2(ps.x * (anchorMax.x - anchorMin.x) + sizeDelta.x, ps.y * (anchorMax.y - anchorMin.y) + sizeDelta.y);
				}
				return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
			}
		}

		public Vector2 offsetMin
		{
			get => new Vector2(anchored.x - sizeDelta.x * pivot.x, anchored.y - sizeDelta.y * pivot.y);
			set
			{
				Vector2 max = offsetMax;
				sizeDelta = new Vector2(max.x - value.x, max.y - value.y);
				anchored = new Vector2(value.x + sizeDelta.x * pivot.x, value.y + sizeDelta.y * pivot.y);
			}
		}

		public Vector2 offsetMax
		{
			get => new Vector2(anchored.x + sizeDelta.x * (1f - pivot.x), anchored.y + sizeDelta.y * (1f - pivot.y));
			set
			{
				Vector2 min = offsetMin;
				sizeDelta = new Vector2(value.x - min.x, value.y - min.y);
				anchored = new Vector2(min.x + sizeDelta.x * pivot.x, min.y + sizeDelta.y * pivot.y);
			}
		}

		public void SetSizeWithCurrentAnchors(Axis axis, float size)
		{
			Vector2 ps = ParentSize();
			Vector2 sd = sizeDelta;
			if (axis == Axis.Horizontal)
			{
				sd.x = size - ps.x * (anchorMax.x - anchorMin.x);
			}
			else
			{
				sd.y = size - ps.y * (anchorMax.y - anchorMin.y);
			}
			sizeDelta = sd;
		}

		public void SetInsetAndSizeFromParentEdge(Edge edge, float inset, float size)
		{
			bool vertical = edge == Edge.Top || edge == Edge.Bottom;
			bool end = edge == Edge.Top || edge == Edge.Right;
			float anchor = end ? 1f : 0f;
			Vector2 min = anchorMin, max = anchorMax, sd = sizeDelta, ap = anchored;
			if (vertical)
			{
				min.y = max.y = anchor;
				sd.y = size;
				ap.y = end ? -inset - size * (1f - pivot.y) : inset + size * pivot.y;
			}
			else
			{
				min.x = max.x = anchor;
				sd.x = size;
				ap.x = end ? -inset - size * (1f - pivot.x) : inset + size * pivot.x;
			}
			anchorMin = min;
			anchorMax = max;
			sizeDelta = sd;
			anchored = ap;
		}

		public void GetLocalCorners(Vector3[] corners)
		{
			Rect r = rect;
			corners[0] = new Vector3(r.x, r.y, 0f);
			corners[1] = new Vector3(r.x, r.y + r.height, 0f);
			corners[2] = new Vector3(r.x + r.width, r.y + r.height, 0f);
			corners[3] = new Vector3(r.x + r.width, r.y, 0f);
		}

		public void GetWorldCorners(Vector3[] corners)
		{
			GetLocalCorners(corners);
			for (int i = 0; i < 4; i++)
			{
				corners[i] = TransformPoint(corners[i]);
			}
		}
	}
}
