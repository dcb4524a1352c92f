// Stand-in for Unity's Dropdown: an options list and a selected index raising onValueChanged; the caption shows the chosen option's text.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.UI
{
	public class Dropdown : Selectable
	{
		[Serializable]
		public class OptionData
		{
			public OptionData(string text) => this.text = text;

			public string text { get; set; }
		}

		[Serializable]
		public class DropdownEvent : UnityEvent<int>
		{
		}

		List<OptionData> optionList = new List<OptionData>();
		int valueField;

		public DropdownEvent onValueChanged { get; set; } = new DropdownEvent();

		public Text captionText { get; set; }

		public List<OptionData> options
		{
			get => optionList;
			set
			{
				optionList = value;
				RefreshShownValue();
			}
		}

		/// <summary>Ignored while there are no options; clamped to the option indices.</summary>
		public int value
		{
			get => valueField;
			set
			{
				if (value == valueField || optionList.Count == 0)
				{
					return;
				}
				valueField = Mathf.Clamp(value, 0, optionList.Count - 1);
				RefreshShownValue();
				onValueChanged.Invoke(valueField);
			}
		}

		public void RefreshShownValue()
		{
			if (captionText != null)
			{
				captionText.text = valueField >= 0 && valueField < optionList.Count ? optionList[valueField].text ?? "" : "";
			}
		}

		public void AddOptions(List<string> options)
		{
			foreach (var s in options)
			{
				optionList.Add(new OptionData(s));
			}
			RefreshShownValue();
		}

		public void ClearOptions()
		{
			optionList.Clear();
			valueField = 0;
			RefreshShownValue();
		}
	}
}
