// Stand-in for TextMeshPro's TMP_InputField: text with onValueChanged, focus with onSelect/onDeselect, submit and end-edit events; no keys are read.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
	public class TMP_InputField : Selectable, ISubmitHandler
	{
		public enum ContentType
		{
			Standard,
			Alphanumeric,
			Password
		}

		public enum LineType
		{
			SingleLine,
			MultiLineNewline
		}

		[Serializable]
		public class OnChangeEvent : UnityEvent<string>
		{
		}

		[Serializable]
		public class SubmitEvent : UnityEvent<string>
		{
		}

		[Serializable]
		public class SelectionEvent : UnityEvent<string>
		{
		}

		string textField = "";
		TMP_FontAsset fontAssetField;

		public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
		public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
		public SubmitEvent onSubmit { get; set; } = new SubmitEvent();
		public SelectionEvent onSelect { get; set; } = new SelectionEvent();
		public SelectionEvent onDeselect { get; set; } = new SelectionEvent();

		public TMP_Text textComponent { get; set; }
		public ContentType contentType { get; set; }
		public LineType lineType { get; set; }

		/// <summary>Zero or less means no limit.</summary>
		public int characterLimit { get; set; }

		/// <summary>True while the field is being edited (between activation and deactivation).</summary>
		[field: NonSerialized]
		public bool isFocused { get; private set; }

		/// <summary>Also sets the text component's font.</summary>
		public TMP_FontAsset fontAsset
		{
			get => fontAssetField;
			set
			{
				fontAssetField = value;
				if (textComponent != null)
				{
					textComponent.font = value;
				}
			}
		}

		public string text
		{
			get => textField;
			set => SetText(value, true);
		}

		public void SetTextWithoutNotify(string input) => SetText(input, false);

		/// <summary>Single-line fields drop line breaks and tabs; the limit cuts the rest.</summary>
		void SetText(string value, bool sendCallback)
		{
			value ??= "";
			if (lineType == LineType.SingleLine)
			{
				value = value.Replace("\n", "").Replace("\t", "");
			}
			if (characterLimit > 0 && value.Length > characterLimit)
			{
				value = value.Substring(0, characterLimit);
			}
			if (value == textField)
			{
				return;
			}
			textField = value;
			if (textComponent != null)
			{
				textComponent.text = value;
			}
			if (sendCallback)
			{
				onValueChanged.Invoke(value);
			}
		}

		public void ActivateInputField()
		{
			if (IsActive() && IsInteractable())
			{
				isFocused = true;
			}
		}

		/// <summary>Ends editing, raising onEndEdit if the field was focused.</summary>
		public void DeactivateInputField(bool clearSelection = false)
		{
			if (isFocused)
			{
				isFocused = false;
				SendOnEndEdit();
			}
		}

		protected void SendOnEndEdit() => onEndEdit.Invoke(textField);

		public override void OnSelect(BaseEventData eventData)
		{
			base.OnSelect(eventData);
			onSelect.Invoke(textField);
			ActivateInputField();
		}

		public override void OnDeselect(BaseEventData eventData)
		{
			DeactivateInputField();
			base.OnDeselect(eventData);
			onDeselect.Invoke(textField);
		}

		/// <summary>Starts editing an unfocused field; on a focused one raises onSubmit and ends editing.</summary>
		public virtual void OnSubmit(BaseEventData eventData)
		{
			if (!IsActive() || !IsInteractable())
			{
				return;
			}
			if (!isFocused)
			{
				ActivateInputField();
				return;
			}
			onSubmit.Invoke(textField);
			DeactivateInputField();
		}

		protected override void OnDisable()
		{
			DeactivateInputField();
			base.OnDisable();
		}
	}
}
