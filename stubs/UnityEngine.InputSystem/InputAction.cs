// Stand-in for the Input System's actions (InputAction, CallbackContext, InputActionMap, InputActionAsset, InputActionReference): no device drives them; Raise does, as a device would.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
	public enum InputActionPhase
	{
		Disabled,
		Waiting,
		Started,
		Performed,
		Canceled
	}

	public sealed class InputAction
	{
		public struct CallbackContext
		{
			readonly object value;

			internal CallbackContext(InputAction action, object value, InputControl control)
			{
				this.action = action;
				this.value = value;
				this.control = control;
				phase = action.phase;
				startTime = action.startTime;
			}

			public InputAction action { get; }
			public InputActionPhase phase { get; }
			public InputControl control { get; }
			public double startTime { get; }
			public bool started => phase == InputActionPhase.Started;
			public bool performed => phase == InputActionPhase.Performed;
			public bool canceled => phase == InputActionPhase.Canceled;

			/// <summary>
			/// A stored value of another type gives default here. The Input System throws
			/// InvalidOperationException when TValue does not match the bound control's value type.
			/// </summary>
			public TValue ReadValue<TValue>() where TValue : struct => value is TValue v ? v : default;

			/// <summary>Pressed when the value's magnitude reaches the default press point, 0.5.</summary>
			public bool ReadValueAsButton() => Magnitude(value) >= 0.5f;
		}

		object value;
		double startTime;

		public InputAction(string name = null) => this.name = name;

		public string name { get; }
		public InputActionMap actionMap { get; internal set; }
		public bool enabled { get; private set; }
		public InputActionPhase phase { get; private set; }

		public event Action<CallbackContext> started, performed, canceled;

		public void Enable()
		{
			if (!enabled)
			{
				enabled = true;
				phase = InputActionPhase.Waiting;
			}
		}

		/// <summary>An action in progress is canceled first.</summary>
		public void Disable()
		{
			if (!enabled)
			{
				return;
			}
			if (phase == InputActionPhase.Started || phase == InputActionPhase.Performed)
			{
				Raise(InputActionPhase.Canceled);
			}
			enabled = false;
			phase = InputActionPhase.Disabled;
		}

		/// <summary>
		/// Drives the action as a device would: sets phase and value, then calls the phase's
		/// listeners; Canceled returns the action to Waiting. A null value for Started or Performed
		/// means a pressed button (1f). Ignored, returning false, while the action is disabled.
		/// </summary>
		public bool Raise(InputActionPhase phase, object value = null, InputControl control = null)
		{
			if (!enabled || phase < InputActionPhase.Started)
			{
				return false;
			}
			// A Performed or Canceled raised straight from Waiting also counts as a fresh start,
			// so startTime is set for it too.
			if (phase == InputActionPhase.Started || this.phase == InputActionPhase.Waiting)
			{
				startTime = Time.realtimeSinceStartupAsDouble;
			}
			this.value = value ?? (phase == InputActionPhase.Canceled ? null : (object)1f);
			this.phase = phase;
			var context = new CallbackContext(this, this.value, control ?? InputControl.Unbound);
			(phase == InputActionPhase.Started ? started : phase == InputActionPhase.Performed ? performed : canceled)?.Invoke(context);
			// A listener may raise or disable the action again. The phase goes back to Waiting
			// only if it is still Canceled after the listeners have run.
			if (phase == InputActionPhase.Canceled && this.phase == InputActionPhase.Canceled)
			{
				this.phase = InputActionPhase.Waiting;
			}
			return true;
		}

		static float Magnitude(object v) => v switch
		{
			bool b => b ? 1f : 0f,
			float f => Math.Abs(f),
			double d => (float)Math.Abs(d),
			int i => Math.Abs(i),
			Vector2 v2 => v2.magnitude,
			Vector3 v3 => v3.magnitude,
			_ => 0f
		};
	}

	public sealed class InputActionMap
	{
		internal readonly List<InputAction> list = new List<InputAction>();

		public InputActionMap(string name = null) => this.name = name;

		public string name { get; }
		public InputActionAsset asset { get; internal set; }
		public bool enabled => list.Exists(a => a.enabled);

		/// <summary>By name, ignoring case.</summary>
		public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
		{
			// Only names are matched here. The Input System also finds actions by their id.
			var a = list.Find(x => string.Equals(x.name, actionNameOrId, StringComparison.OrdinalIgnoreCase));
			if (a == null && throwIfNotFound)
			{
				throw new ArgumentException($"No action '{actionNameOrId}' in '{name}'", nameof(actionNameOrId));
			}
			return a;
		}

		public void Enable() => list.ForEach(a => a.Enable());
		public void Disable() => list.ForEach(a => a.Disable());
	}

	public class InputActionAsset : ScriptableObject
	{
		internal readonly List<InputActionMap> maps = new List<InputActionMap>();

		/// <summary>By name, ignoring case.</summary>
		public InputActionMap FindActionMap(string nameOrId, bool throwIfNotFound = false)
		{
			var m = maps.Find(x => string.Equals(x.name, nameOrId, StringComparison.OrdinalIgnoreCase));
			if (m == null && throwIfNotFound)
			{
				throw new ArgumentException($"Cannot find action map '{nameOrId}' in '{name}'", nameof(nameOrId));
			}
			return m;
		}

		/// <summary>"Map/Action", or the first action of that name in any map.</summary>
		public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
		{
			int slash = actionNameOrId.IndexOf('/');
			InputAction a = null;
			if (slash >= 0)
			{
				a = FindActionMap(actionNameOrId.Substring(0, slash))?.FindAction(actionNameOrId.Substring(slash + 1));
			}
			else
			{
				foreach (var m in maps)
				{
					if ((a = m.FindAction(actionNameOrId)) != null)
					{
						break;
					}
				}
			}
			if (a == null && throwIfNotFound)
			{
				throw new ArgumentException($"No action '{actionNameOrId}' in '{name}'", nameof(actionNameOrId));
			}
			return a;
		}

		public void Enable() => maps.ForEach(m => m.Enable());
		public void Disable() => maps.ForEach(m => m.Disable());
	}

	/// <summary>Building assets in code, as the Input System's setup extensions do.</summary>
	public static class InputActionSetupExtensions
	{
		public static InputActionMap AddActionMap(this InputActionAsset asset, string name)
		{
			var map = new InputActionMap(name) { asset = asset };
			asset.maps.Add(map);
			return map;
		}

		public static InputAction AddAction(this InputActionMap map, string name)
		{
			var action = new InputAction(name) { actionMap = map };
			map.list.Add(action);
			return action;
		}
	}

	public class InputActionReference : ScriptableObject
	{
		public InputAction action { get; private set; }

		public void Set(InputAction action) => this.action = action;

		public static InputActionReference Create(InputAction action)
		{
			var r = new InputActionReference();
			r.Set(action);
			return r;
		}
	}
}
