// Stand-in for Unity's Toggle and ToggleGroup: isOn raises onValueChanged (SetIsOnWithoutNotify doesn't); a group keeps at most one toggle on.
using System;
using System.Collections.Generic;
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
		ToggleGroup groupField;
		[NonSerialized]
		ToggleGroup registeredIn;

		public bool isOn
		{
			get => isOnFlag;
			set => Set(value, true);
		}

		/// <summary>Joining a group while on turns the group's other toggles off.</summary>
		public ToggleGroup group
		{
			get => groupField;
			set
			{
				groupField = value;
				if (IsActive())
				{
					Join(value, true);
				}
			}
		}

		public void SetIsOnWithoutNotify(bool value) => Set(value, false);

		void Set(bool value, bool sendCallback)
		{
			if (isOnFlag == value)
			{
				return;
			}
			isOnFlag = value;
			if (groupField != null && groupField.isActiveAndEnabled && IsActive())
			{
				// A group that may not be empty keeps its last toggle on.
				if (isOnFlag || (!groupField.AnyTogglesOn() && !groupField.allowSwitchOff))
				{
					isOnFlag = true;
					groupField.NotifyToggleOn(this, sendCallback);
				}
			}
			if (sendCallback)
			{
				onValueChanged.Invoke(isOnFlag);
			}
		}

		void Join(ToggleGroup newGroup, bool notify)
		{
			registeredIn?.UnregisterToggle(this);
			registeredIn = newGroup;
			if (newGroup != null)
			{
				newGroup.RegisterToggle(this);
				if (notify && isOn)
				{
					newGroup.NotifyToggleOn(this);
				}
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

		protected override void OnEnable()
		{
			base.OnEnable();
			Join(groupField, false);
		}

		protected override void OnDisable()
		{
			Join(null, false);
			base.OnDisable();
		}
	}

	public class ToggleGroup : UIBehaviour
	{
		readonly List<Toggle> toggles = new List<Toggle>();

		public bool allowSwitchOff { get; set; }

		public void RegisterToggle(Toggle toggle)
		{
			if (!toggles.Contains(toggle))
			{
				toggles.Add(toggle);
			}
		}

		public void UnregisterToggle(Toggle toggle) => toggles.Remove(toggle);

		/// <summary>Switches every other registered toggle off.</summary>
		public void NotifyToggleOn(Toggle toggle, bool sendCallback = true)
		{
			foreach (var t in toggles.ToArray())
			{
				if (t == toggle)
				{
					continue;
				}
				if (sendCallback)
				{
					t.isOn = false;
				}
				else
				{
					t.SetIsOnWithoutNotify(false);
				}
			}
		}

		public bool AnyTogglesOn() => toggles.Exists(t => t.isOn);
	}
}
