// Stand-in for the Input System's controls and devices: no device is attached; Mouse.current is a mouse at the origin with nothing pressed.

namespace UnityEngine.InputSystem
{
	public class InputControl
	{
		/// <summary>The control of an action raised without one: it belongs to no device.</summary>
		internal static readonly InputControl Unbound = new InputControl("none", null);

		internal InputControl(string name, InputDevice device)
		{
			this.name = name;
			this.device = device ?? this as InputDevice;
		}

		public string name { get; }
		public InputDevice device { get; }
	}

	public class Vector2Control : InputControl
	{
		internal Vector2Control(string name, InputDevice device) : base(name, device)
		{
		}

		public Vector2 ReadValue() => Vector2.zero;
	}

	public class InputDevice : InputControl
	{
		internal InputDevice(string name) : base(name, null)
		{
		}
	}

	public class Pointer : InputDevice
	{
		internal Pointer(string name) : base(name) => position = new Vector2Control("position", this);

		public Vector2Control position { get; }
	}

	public class Mouse : Pointer
	{
		Mouse() : base("Mouse")
		{
		}

		public static Mouse current { get; } = new Mouse();
	}
}
