// Stand-in for Unity's Slider and Scrollbar: values clamped to their range, rounded when whole, raising onValueChanged on a change.
using System;
using UnityEngine.Events;

namespace UnityEngine.UI
{
	public class Slider : Selectable
	{
		/// <summary>
		/// Unity's enum also has BottomToTop, placed before TopToBottom, so TopToBottom is 2 here
		/// but 3 in Unity.
		/// </summary>
		public enum Direction
		{
			LeftToRight,
			RightToLeft,
			TopToBottom
		}

		[Serializable]
		public class SliderEvent : UnityEvent<float>
		{
		}

		float minField, maxField = 1f, valueField;
		bool wholeField;

		public SliderEvent onValueChanged { get; set; } = new SliderEvent();

		public Direction direction { get; set; }

		/// <summary>Changing the range or wholeNumbers re-clamps the value, raising onValueChanged if it moves.</summary>
		public float minValue
		{
			get => minField;
			set
			{
				minField = value;
				Set(valueField);
			}
		}

		public float maxValue
		{
			get => maxField;
			set
			{
				maxField = value;
				Set(valueField);
			}
		}

		public bool wholeNumbers
		{
			get => wholeField;
			set
			{
				wholeField = value;
				Set(valueField);
			}
		}

		public virtual float value
		{
			get => wholeField ? (float)Math.Round(valueField) : valueField;
			set => Set(value);
		}

		public virtual void SetValueWithoutNotify(float input) => Set(input, false);

		protected virtual void Set(float input, bool sendCallback = true)
		{
			float v = Mathf.Clamp(input, minField, maxField);
			if (wholeField)
			{
				v = (float)Math.Round(v);
			}
			if (v == valueField)
			{
				return;
			}
			valueField = v;
			if (sendCallback)
			{
				onValueChanged.Invoke(v);
			}
		}
	}

	public class Scrollbar : Selectable
	{
		[Serializable]
		public class ScrollEvent : UnityEvent<float>
		{
		}

		float valueField;

		public ScrollEvent onValueChanged { get; set; } = new ScrollEvent();

		/// <summary>Position in 0..1.</summary>
		public float value
		{
			get => valueField;
			set => Set(value, true);
		}

		public void SetValueWithoutNotify(float input) => Set(input, false);

		/// <summary>
		/// Unity's Scrollbar also snaps the value it reports to numberOfSteps; this stub has no
		/// steps and keeps any value in 0..1.
		/// </summary>
		void Set(float input, bool sendCallback)
		{
			float v = Mathf.Clamp01(input);
			if (v == valueField)
			{
				return;
			}
			valueField = v;
			if (sendCallback)
			{
				onValueChanged.Invoke(v);
			}
		}
	}
}
