// Stand-in for Unity's UI event data (BaseEventData, PointerEventData, AxisEventData, RaycastResult): plain carriers with the used flag.
namespace UnityEngine.EventSystems
{
	public enum MoveDirection
	{
		Left,
		Up,
		Right,
		Down
	}

	public abstract class AbstractEventData
	{
		protected bool m_Used;

		public virtual bool used => m_Used;

		public virtual void Use() => m_Used = true;
	}

	public class BaseEventData : AbstractEventData
	{
		readonly EventSystem m_EventSystem;

		public BaseEventData(EventSystem eventSystem) => m_EventSystem = eventSystem;

		/// <summary>
		/// With no event system, this property and selectedObject give null or do nothing here.
		/// Unity's BaseEventData reads the event system directly, so there it would throw a
		/// NullReferenceException.
		/// </summary>
		public BaseInputModule currentInputModule => m_EventSystem != null ? m_EventSystem.currentInputModule : null;

		/// <summary>Reads and sets the event system's selection.</summary>
		public GameObject selectedObject
		{
			get => m_EventSystem != null ? m_EventSystem.currentSelectedGameObject : null;
			set => m_EventSystem?.SetSelectedGameObject(value, this);
		}
	}

	public class PointerEventData : BaseEventData
	{
		public enum InputButton
		{
			Left,
			Right
		}

		public PointerEventData(EventSystem eventSystem) : base(eventSystem)
		{
		}

		public InputButton button { get; set; }
		public Vector2 position { get; set; }
		public Vector2 scrollDelta { get; set; }
	}

	public class AxisEventData : BaseEventData
	{
		public AxisEventData(EventSystem eventSystem) : base(eventSystem)
		{
		}

		public MoveDirection moveDir { get; set; }
	}

	public struct RaycastResult
	{
		public GameObject gameObject { get; set; }
	}
}
