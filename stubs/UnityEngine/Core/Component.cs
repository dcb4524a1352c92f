// Stand-in for Unity's Component and Behaviour: a part of a GameObject, with the GetComponent family and enabled.
namespace UnityEngine
{
	public class Component : Object
	{
		public GameObject gameObject { get; internal set; }

		public Transform transform => gameObject?.transform;

		internal override string GetName() => gameObject != null ? gameObject.name : base.GetName();

		internal override void SetName(string value)
		{
			if (gameObject != null)
			{
				gameObject.name = value;
			}
			else
			{
				base.SetName(value);
			}
		}

		public T GetComponent<T>() => gameObject.GetComponent<T>();
		public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
		public T[] GetComponents<T>() => gameObject.GetComponents<T>();
		public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
		public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
		public T GetComponentInParent<T>(bool includeInactive = false) => gameObject.GetComponentInParent<T>(includeInactive);
	}

	public class Behaviour : Component
	{
		internal bool enabledFlag = true;

		public bool enabled
		{
			get => enabledFlag;
			set
			{
				if (enabledFlag == value)
				{
					return;
				}
				enabledFlag = value;
				// Only a MonoBehaviour on an active object hears the change, through EngineLoop.
				// For any other Behaviour this setter only stores the flag, while Unity also turns
				// that component's engine work on or off.
				if (this is MonoBehaviour mb && gameObject != null && gameObject.activeInHierarchy)
				{
					EngineLoop.SetEnabledState(mb, value);
				}
			}
		}

		public bool isActiveAndEnabled => enabledFlag && gameObject != null && gameObject.activeInHierarchy;
	}
}
