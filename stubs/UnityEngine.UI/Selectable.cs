// Stand-in for Unity's Selectable, Navigation and ColorBlock: the registry of enabled selectables, interactable state, pointer/selection state and directional navigation.
using System;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
	public struct Navigation
	{
		public enum Mode
		{
			None = 0,
			Horizontal = 1,
			Vertical = 2,
			Automatic = 3,
			Explicit = 4
		}

		public Mode mode { get; set; }
		public bool wrapAround { get; set; }
		public Selectable selectOnUp { get; set; }
		public Selectable selectOnDown { get; set; }
		public Selectable selectOnLeft { get; set; }
		public Selectable selectOnRight { get; set; }

		public static Navigation defaultNavigation => new Navigation { mode = Mode.Automatic };
	}

	/// <summary>
	/// Unity's block also has pressedColor, disabledColor, colorMultiplier and fadeDuration; only
	/// three colours are kept here.
	/// </summary>
	public struct ColorBlock
	{
		public Color normalColor { get; set; }
		public Color highlightedColor { get; set; }
		public Color selectedColor { get; set; }

		public static ColorBlock defaultColorBlock => new ColorBlock
		{
			normalColor = Color.white,
			highlightedColor = new Color(0.9607843f, 0.9607843f, 0.9607843f, 1f),
			selectedColor = new Color(0.9607843f, 0.9607843f, 0.9607843f, 1f)
		};
	}

	public class Selectable : UIBehaviour, IMoveHandler, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
	{
		protected enum SelectionState
		{
			Normal,
			Highlighted,
			Pressed,
			Selected,
			Disabled
		}

		/// <summary>The enabled selectables; the first s_SelectableCount entries are used.</summary>
		protected static Selectable[] s_Selectables = new Selectable[10];
		protected static int s_SelectableCount;

		bool interactableFlag = true;
		[NonSerialized]
		bool isPointerInside, isPointerDown;

		public static Selectable[] allSelectablesArray
		{
			get
			{
				var copy = new Selectable[s_SelectableCount];
				Array.Copy(s_Selectables, copy, s_SelectableCount);
				return copy;
			}
		}

		public Navigation navigation { get; set; } = Navigation.defaultNavigation;
		public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;

		/// <summary>Turning it off drops the selection if this object holds it.</summary>
		public bool interactable
		{
			get => interactableFlag;
			set
			{
				if (interactableFlag == value)
				{
					return;
				}
				interactableFlag = value;
				var es = EventSystem.current;
				if (!value && es != null && gameObject != null && es.currentSelectedGameObject == gameObject)
				{
					es.SetSelectedGameObject(null);
				}
				Evaluate();
			}
		}

		/// <summary>Non-public like Unity's; subclasses set it by reflection.</summary>
		[field: NonSerialized]
		bool hasSelection { get; set; }

		protected SelectionState currentSelectionState
		{
			get
			{
				if (!IsInteractable())
				{
					return SelectionState.Disabled;
				}
				if (isPointerDown)
				{
					return SelectionState.Pressed;
				}
				if (hasSelection)
				{
					return SelectionState.Selected;
				}
				return isPointerInside ? SelectionState.Highlighted : SelectionState.Normal;
			}
		}

		/// <summary>
		/// Unity's version also returns false when an enclosing CanvasGroup blocks interaction;
		/// here only the interactable flag counts.
		/// </summary>
		public virtual bool IsInteractable() => interactableFlag;

		/// <summary>Nothing is drawn, so a state change shows nowhere.</summary>
		protected virtual void DoStateTransition(SelectionState state, bool instant)
		{
		}

		void Evaluate() => DoStateTransition(currentSelectionState, false);

		protected override void OnEnable()
		{
			base.OnEnable();
			if (s_SelectableCount == s_Selectables.Length)
			{
				Array.Resize(ref s_Selectables, s_Selectables.Length * 2);
			}
			s_Selectables[s_SelectableCount++] = this;
			var es = EventSystem.current;
			hasSelection = es != null && es.currentSelectedGameObject == gameObject;
			Evaluate();
		}

		protected override void OnDisable()
		{
			int i = Array.IndexOf(s_Selectables, this, 0, s_SelectableCount);
			if (i >= 0)
			{
				s_Selectables[i] = s_Selectables[--s_SelectableCount];
				s_Selectables[s_SelectableCount] = null;
			}
			isPointerInside = isPointerDown = hasSelection = false;
			base.OnDisable();
		}

		/// <summary>Makes this the event system's selection, unless there is none or it is mid-selection.</summary>
		public virtual void Select()
		{
			var es = EventSystem.current;
			if (es == null || es.alreadySelecting)
			{
				return;
			}
			es.SetSelectedGameObject(gameObject);
		}

		/// <summary>Best enabled, interactable, navigable selectable ahead of this one along dir (world space), or null.</summary>
		public Selectable FindSelectable(Vector3 dir)
		{
			dir = dir.normalized;
			Vector3 from = transform.position;
			Selectable best = null;
			float bestScore = 0f;
			for (int i = 0; i < s_SelectableCount; i++)
			{
				var sel = s_Selectables[i];
				if (sel == this || !sel.IsInteractable() || sel.navigation.mode == Navigation.Mode.None)
				{
					continue;
				}
				// Unity measures from the point on this rect's edge in direction dir to the other
				// rect's centre; here both ends are transform positions, so wide rects or
				// off-centre pivots can score differently than in Unity.
				Vector3 offset = sel.transform.position - from;
				float dot = Vector3.Dot(dir, offset);
				if (dot <= 0f)
				{
					continue;
				}
				float score = dot / offset.sqrMagnitude;
				if (score > bestScore)
				{
					bestScore = score;
					best = sel;
				}
			}
			return best;
		}

		Selectable FindOn(Selectable explicitTarget, Navigation.Mode axis, Vector3 dir)
		{
			var mode = navigation.mode;
			if (mode == Navigation.Mode.Explicit)
			{
				return explicitTarget;
			}
			return (mode & axis) != 0 ? FindSelectable(transform.rotation * dir) : null;
		}

		public virtual Selectable FindSelectableOnLeft() => FindOn(navigation.selectOnLeft, Navigation.Mode.Horizontal, Vector3.left);
		public virtual Selectable FindSelectableOnRight() => FindOn(navigation.selectOnRight, Navigation.Mode.Horizontal, Vector3.right);
		public virtual Selectable FindSelectableOnUp() => FindOn(navigation.selectOnUp, Navigation.Mode.Vertical, Vector3.up);
		public virtual Selectable FindSelectableOnDown() => FindOn(navigation.selectOnDown, Navigation.Mode.Vertical, Vector3.down);

		/// <summary>Moves the selection to the neighbour in the event's direction, if there is an active one.</summary>
		public virtual void OnMove(AxisEventData eventData)
		{
			Selectable next = eventData.moveDir switch
			{
				MoveDirection.Left => FindSelectableOnLeft(),
				MoveDirection.Right => FindSelectableOnRight(),
				MoveDirection.Up => FindSelectableOnUp(),
				MoveDirection.Down => FindSelectableOnDown(),
				_ => null
			};
			if (next != null && next.IsActive())
			{
				eventData.selectedObject = next.gameObject;
			}
		}

		public virtual void OnPointerDown(PointerEventData eventData)
		{
			if (eventData.button != PointerEventData.InputButton.Left)
			{
				return;
			}
			var es = EventSystem.current;
			if (IsInteractable() && navigation.mode != Navigation.Mode.None && es != null)
			{
				es.SetSelectedGameObject(gameObject, eventData);
			}
			isPointerDown = true;
			Evaluate();
		}

		public virtual void OnPointerUp(PointerEventData eventData)
		{
			if (eventData.button != PointerEventData.InputButton.Left)
			{
				return;
			}
			isPointerDown = false;
			Evaluate();
		}

		public virtual void OnPointerEnter(PointerEventData eventData)
		{
			isPointerInside = true;
			Evaluate();
		}

		public virtual void OnPointerExit(PointerEventData eventData)
		{
			isPointerInside = false;
			Evaluate();
		}

		public virtual void OnSelect(BaseEventData eventData)
		{
			hasSelection = true;
			Evaluate();
		}

		public virtual void OnDeselect(BaseEventData eventData)
		{
			hasSelection = false;
			Evaluate();
		}
	}
}
