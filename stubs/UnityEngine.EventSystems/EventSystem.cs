// Stand-in for Unity's EventSystem, UIBehaviour and the module/raycaster bases: keeps the selection and sends select/deselect; raycasts hit nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
	/// <summary>Base of the UI components: the engine messages as overridable methods.</summary>
	public abstract class UIBehaviour : MonoBehaviour
	{
		protected virtual void Awake()
		{
		}

		protected virtual void OnEnable()
		{
		}

		protected virtual void Start()
		{
		}

		protected virtual void OnDisable()
		{
		}

		protected virtual void OnDestroy()
		{
		}

		public virtual bool IsActive() => isActiveAndEnabled;
	}

	public abstract class BaseInputModule : UIBehaviour
	{
		protected EventSystem eventSystem => GetComponent<EventSystem>();
	}

	public abstract class BaseRaycaster : UIBehaviour
	{
	}

	public class EventSystem : UIBehaviour
	{
		static readonly List<EventSystem> systems = new List<EventSystem>();

		[NonSerialized]
		GameObject selected;
		[NonSerialized]
		bool selecting;

		/// <summary>The first enabled event system, or null when there is none.</summary>
		public static EventSystem current
		{
			get => systems.Count > 0 ? systems[0] : null;
			set
			{
				if (value != null && systems.Remove(value))
				{
					systems.Insert(0, value);
				}
			}
		}

		public GameObject currentSelectedGameObject => selected;

		/// <summary>True while SetSelectedGameObject is running its deselect/select handlers.</summary>
		public bool alreadySelecting => selecting;

		public BaseInputModule currentInputModule
		{
			get
			{
				foreach (var m in GetComponents<BaseInputModule>())
				{
					if (m.isActiveAndEnabled)
					{
						return m;
					}
				}
				return null;
			}
		}

		public void SetSelectedGameObject(GameObject selected) => SetSelectedGameObject(selected, new BaseEventData(this));

		/// <summary>Deselects the old object and selects the new one through their handlers; ignored while already selecting.</summary>
		public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
		{
			if (selecting)
			{
				Debug.LogError("Attempting to select " + selected + " while already selecting an object.");
				return;
			}
			if (selected == this.selected)
			{
				return;
			}
			selecting = true;
			try
			{
				ExecuteEvents.Execute(this.selected, pointer, ExecuteEvents.deselectHandler);
				this.selected = selected;
				ExecuteEvents.Execute(selected, pointer, ExecuteEvents.selectHandler);
			}
			finally
			{
				selecting = false;
			}
		}

		/// <summary>Nothing is drawn, so no raycaster hits anything: the list is left empty.</summary>
		public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults) => raycastResults.Clear();

		protected override void OnEnable()
		{
			base.OnEnable();
			systems.Add(this);
		}

		protected override void OnDisable()
		{
			systems.Remove(this);
			base.OnDisable();
		}
	}
}
