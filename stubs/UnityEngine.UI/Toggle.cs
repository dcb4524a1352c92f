// Stand-in for Unity's Toggle: isOn raises onValueChanged (SetIsOnWithoutNotify doesn't).
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
	public class Toggle : Selectable, IPointerClickHandler, ISubmitHandler
	{
		[Serializable]
		public class ToggleEvent : UnityEvent<bool>
		{
		}

		public ToggleEvent onValueChanged = new ToggleEvent();

		bool isOnFlag;

		public bool isOn
		{
			get => isOnFlag;
			set => Set(value, true);
		}

		public void SetIsOnWithoutNotify(bool value) => Set(value, false);

		/// <summary>
		/// Unlike Unity's Toggle, no ToggleGroup is consulted, so switching one on leaves the
		/// others in its group as they are.
		/// </summary>
		void Set(bool value, bool sendCallback)
		{
			if (isOnFlag == value)
			{
				return;
			}
			isOnFlag = value;
			if (sendCallback)
			{
				onValueChanged.Invoke(isOnFlag);
			}
		}

		void InternalToggle()
		{
			if (IsActive() && IsInteractable())
			{
				isOn = !isOn;
			}
		}

		public virtual void OnPointerClick(PointerEventData eventData)
		{
			if (eventData.button == PointerEventData.InputButton.Left)
			{
				InternalToggle();
			}
		}

		public virtual void OnSubmit(BaseEventData eventData) => InternalToggle();
	}
}
