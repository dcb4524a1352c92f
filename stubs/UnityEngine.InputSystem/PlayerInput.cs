// Stand-in for the Input System's PlayerInput and InputSystemUIInputModule: hold the actions; the module sends its submit action to the selected object.
using System;
using UnityEngine.EventSystems;

namespace UnityEngine.InputSystem
{
	public class PlayerInput : MonoBehaviour
	{
		InputActionAsset actionsField;

		/// <summary>An empty asset until one is set.</summary>
		public InputActionAsset actions
		{
			get => actionsField ??= new InputActionAsset();
			set => actionsField = value;
		}

		/// <summary>Null while no device is paired.</summary>
		public string currentControlScheme { get; private set; }

		public event Action<PlayerInput> onControlsChanged;
	}
}

namespace UnityEngine.InputSystem.UI
{
	public class InputSystemUIInputModule : BaseInputModule
	{
		InputActionReference submitField = InputActionReference.Create(new InputAction("Submit"));

		/// <summary>While the module is enabled, performing it submits to the event system's selection.</summary>
		public InputActionReference submit
		{
			get => submitField;
			set
			{
				Hook(false);
				submitField = value;
				Hook(isActiveAndEnabled);
			}
		}

		void Hook(bool on)
		{
			var action = submitField != null ? submitField.action : null;
			if (action == null)
			{
				return;
			}
			action.performed -= OnSubmitPerformed;
			if (on)
			{
				action.performed += OnSubmitPerformed;
				action.Enable();
			}
		}

		void OnSubmitPerformed(InputAction.CallbackContext context)
		{
			var es = eventSystem;
			if (es != null && es.currentSelectedGameObject != null)
			{
				ExecuteEvents.Execute(es.currentSelectedGameObject, new BaseEventData(es), ExecuteEvents.submitHandler);
			}
		}

		protected override void OnEnable()
		{
			base.OnEnable();
			Hook(true);
		}

		protected override void OnDisable()
		{
			Hook(false);
			base.OnDisable();
		}
	}
}
