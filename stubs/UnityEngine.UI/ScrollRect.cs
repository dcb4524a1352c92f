// Stand-in for Unity's ScrollRect: moves its content within the viewport by normalized position, scroll events and a linked vertical scrollbar.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
	public class ScrollRect : UIBehaviour
	{
		[Serializable]
		public class ScrollRectEvent : UnityEvent<Vector2>
		{
		}

		readonly Vector3[] corners = new Vector3[4];
		readonly Vector3[] lastCorners = new Vector3[4];
		Scrollbar verticalBar;

		public RectTransform content { get; set; }
		public RectTransform viewport { get; set; }
		public bool horizontal { get; set; } = true;
		public bool vertical { get; set; } = true;
		public float scrollSensitivity { get; set; } = 1f;

		/// <summary>Raised in LateUpdate after the content or viewport moved or resized.</summary>
		public ScrollRectEvent onValueChanged { get; set; } = new ScrollRectEvent();

		/// <summary>The bar's value drives the vertical position, and follows it.</summary>
		public Scrollbar verticalScrollbar
		{
			get => verticalBar;
			set
			{
				Link(false);
				verticalBar = value;
				Link(isActiveAndEnabled);
			}
		}

		void Link(bool on)
		{
			if (verticalBar != null)
			{
				verticalBar.onValueChanged.RemoveListener(SetVerticalFromBar);
				if (on)
				{
					verticalBar.onValueChanged.AddListener(SetVerticalFromBar);
				}
			}
		}

		protected override void OnEnable()
		{
			base.OnEnable();
			Link(true);
		}

		protected override void OnDisable()
		{
			Link(false);
			base.OnDisable();
		}

		RectTransform viewRect => viewport != null ? viewport : transform as RectTransform;

		/// <summary>0 shows the start (left/bottom) of the content, 1 its end (right/top).</summary>
		public Vector2 normalizedPosition
		{
			get => new Vector2(GetNormalized(0), GetNormalized(1));
			set
			{
				SetNormalized(value.x, 0);
				SetNormalized(value.y, 1);
			}
		}

		public float verticalNormalizedPosition
		{
			get => GetNormalized(1);
			set => SetNormalized(value, 1);
		}

		void SetVerticalFromBar(float value) => SetNormalized(value, 1);

		/// <summary>World-space start of the view and the content on an axis, and how much content lies outside the view.</summary>
		bool Measure(int axis, out float viewMin, out float contentMin, out float hidden)
		{
			viewMin = contentMin = hidden = 0f;
			var view = viewRect;
			if (content == null || view == null)
			{
				return false;
			}
			view.GetWorldCorners(corners);
			viewMin = corners[0][axis];
			float viewSize = corners[2][axis] - viewMin;
			content.GetWorldCorners(corners);
			contentMin = corners[0][axis];
			hidden = corners[2][axis] - contentMin - viewSize;
			return true;
		}

		float GetNormalized(int axis)
		{
			if (!Measure(axis, out float viewMin, out float contentMin, out float hidden))
			{
				return 0f;
			}
			if (hidden <= 0f)
			{
				return viewMin > contentMin ? 1f : 0f;
			}
			return (viewMin - contentMin) / hidden;
		}

		void SetNormalized(float value, int axis)
		{
			if (!Measure(axis, out float viewMin, out float contentMin, out float hidden))
			{
				return;
			}
			Vector3 p = content.position;
			p[axis] += viewMin - value * hidden - contentMin;
			content.position = p;
		}

		/// <summary>Scrolls by the event's scrollDelta times scrollSensitivity (positive y is wheel-down), kept inside the content.</summary>
		public virtual void OnScroll(PointerEventData data)
		{
			if (!IsActive())
			{
				return;
			}
			Vector2 delta = data.scrollDelta;
			delta.y = -delta.y;
			if (vertical && !horizontal)
			{
				delta = new Vector2(0f, Math.Abs(delta.x) > Math.Abs(delta.y) ? delta.x : delta.y);
			}
			else if (horizontal && !vertical)
			{
				delta = new Vector2(Math.Abs(delta.y) > Math.Abs(delta.x) ? delta.y : delta.x, 0f);
			}
			for (int axis = 0; axis < 2; axis++)
			{
				float move = delta[axis] * scrollSensitivity;
				if (move != 0f && Measure(axis, out _, out _, out float hidden) && hidden > 0f)
				{
					SetNormalized(Mathf.Clamp01(GetNormalized(axis) - move / hidden), axis);
				}
			}
		}

		protected virtual void LateUpdate()
		{
			var view = viewRect;
			if (content == null || view == null)
			{
				return;
			}
			content.GetWorldCorners(corners);
			Vector3 c0 = corners[0], c2 = corners[2];
			view.GetWorldCorners(corners);
			if (c0 == lastCorners[0] && c2 == lastCorners[1] && corners[0] == lastCorners[2] && corners[2] == lastCorners[3])
			{
				return;
			}
			lastCorners[0] = c0;
			lastCorners[1] = c2;
			lastCorners[2] = corners[0];
			lastCorners[3] = corners[2];
			Vector2 pos = normalizedPosition;
			verticalBar?.SetValueWithoutNotify(pos.y);
			onValueChanged.Invoke(pos);
		}
	}
}
