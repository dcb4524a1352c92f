/*
 * Drives a camera's rotation from aim input. In free mode each frame adds scaled input deltas,
 * optionally smoothed, into absolute yaw and pitch angles, clamps the pitch and applies both on
 * top of the base rotation targetDirection. In fixed-point mode it instead moves the parent so it
 * orbits a raycast focus point at an adjustable distance and looks at that point. The static
 * toggles and setters reach the component through the instance field that Start fills.
 */
using UnityEngine;

public class SmoothMouseLook : MonoBehaviour
{
	/// <summary>
	/// Only y is applied, as the total pitch range centred on level: 176 gives a clamp of -88 to
	/// +88 degrees. Values of 360 or more switch the clamp off.
	/// </summary>
	public Vector2 clampInDegrees = new Vector2(360f, 176f);

	public bool lockCursor;

	/// <summary>
	/// Accumulated yaw (x) and pitch (y) in degrees, relative to targetDirection; it is never
	/// wrapped to 0-360.
	/// </summary>
	private Vector2 _mouseAbsolute;

	private Vector2 _smoothMouse;

	/// <summary>
	/// Base rotation that the accumulated angles are applied on top of. It is rebased when
	/// fixed-point mode ends and reset to identity by SetRotation.
	/// </summary>
	private Quaternion targetDirection;

	private FocusState focusState;

	private Vector3 focusPoint;

	private float focusDistance;

	/// <summary>
	/// Assigned in Start, so the last started component is the one the static methods act on.
	/// </summary>
	private static SmoothMouseLook instance;
	private enum FocusState
	{
		Free,
		FixedPoint
	}
	/// <summary>
	/// Leaving fixed-point mode zeroes both accumulators and rebases on the current rotation, so
	/// the view continues from where it is. Entering it needs a raycast hit within 300 units;
	/// otherwise the mode stays Free.
	/// </summary>
	public static void ToggleFocusPoint()
	{
		if (instance != null && SavedVariables.Get.AreAdvancedFunctionKeysEnabled())
		{
			if (instance.focusState == FocusState.FixedPoint)
			{
				instance.focusState = FocusState.Free;
				instance._mouseAbsolute = Vector2.zero;
				instance._smoothMouse = Vector2.zero;
				instance.targetDirection = instance.transform.localRotation;
			}
			else
			{
				VoxelPhysics.RayHit hit;
				if (PlayerBody.TryRaycast(VoxelPhysics.RayCastType.SOLIDMODEL_ZERO_BANNER, 300f, out hit))
				{
					instance.focusState = FocusState.FixedPoint;
					// The point is built in fake (floating-origin) space along the body's forward
					// vector and stored in real space. Update converts it back every frame, so the
					// focus stays put when the origin shifts.
					instance.focusPoint = FloatingOrigin.FakeToReal(PlayerBody.PositionFake + (hit.GetDistance() * PlayerBody.Forward));
					instance.focusDistance = hit.GetDistance();
				}
			}
		}
	}
	public static void ToggleSpecialSmoothing()
	{
		if (instance != null && SavedVariables.Get.AreAdvancedFunctionKeysEnabled())
		{
			instance.defaultSmoothness = !instance.defaultSmoothness;
		}
	}
	public static void MoveForward(float power)
	{
		if (instance != null && instance.focusState == FocusState.FixedPoint)
		{
			// Pulls the camera toward the point at 5 units per second per unit of power, never
			// closer than 0.1. For example, power 1 with a 0.02 s frame takes off 0.1. Negative
			// power moves the camera away.
			instance.focusDistance = Mathf.Max(instance.focusDistance - Time.unscaledDeltaTime * power * 5f, 0.1f);
		}
	}
	public static void SetRotation(Quaternion rot)
	{
		if (instance != null)
		{
			Vector3 eulerAngles = rot.eulerAngles;
			instance._mouseAbsolute.x = eulerAngles.y;
			// Euler x runs 0-360 with 360 minus the up-tilt for looking up. So 350 becomes +10
			// (up) and 20 becomes -20 (down), matching the sign Update negates around the right
			// axis.
			instance._mouseAbsolute.y = ((eulerAngles.x >= 180) ? (360 - eulerAngles.x) : (-eulerAngles.x));
			// With an identity base, the absolute angles alone reproduce rot from the next frame
			// on.
			instance.targetDirection = Quaternion.identity;
			instance._smoothMouse = Vector2.zero;
		}
	}
	private bool defaultSmoothness = true;

	private void Start()
	{
		instance = this;
		CursorWrapper.Lock();

		targetDirection = base.transform.localRotation;

		if (GetComponent<Rigidbody>())
		{
			GetComponent<Rigidbody>().freezeRotation = true;
		}
	}

	private void Update()
	{
		if (!CursorWrapper.IsMouseLookUsable)
		{
			return;
		}
		if (focusState == FocusState.FixedPoint)
		{
			// The parent is moved onto the sphere of radius focusDistance around the focus, along
			// its current direction from it. If the parent sits exactly on the point, normalized
			// gives zero and the parent snaps onto it.
			var focusFake = FloatingOrigin.RealToFake(focusPoint);
			var diff = base.transform.parent.position - focusFake;
			diff = diff.normalized * focusDistance;
			base.transform.parent.position = focusFake + diff;
			base.transform.LookAt(focusFake);
			return;
		}
		Vector2 sensitivities;
		Vector2 smoothings;
		bool smoothing;
		if (defaultSmoothness)
		{
			SavedVariables.Variables Get = SavedVariables.Get;
			if (InputBehaviour.Control == InputBehaviour.EActiveControl.Gamepad)
			{
				sensitivities = Vector2.one * Get.GamepadSensitivity;
				smoothings = Vector2.zero; //gamepads do not use smoothing
			}
			else
			{
				// Mouse input is scaled by 0.6, and inverting Y negates only the vertical factor.
				sensitivities = new Vector2(Get.MouseSensitivity, Get.MouseSensitivity * (Get.MouseInvertY ? -1f : 1f)) * 0.6f;
				smoothings = new Vector2(Get.MouseSmoothing, Get.MouseSmoothing);
			}
			// For a gamepad this can still be true while smoothings are zero. Dividing by zero
			// then gives infinity, and Mathf.Lerp clamps t to 1, so the raw delta passes through
			// unsmoothed.
			smoothing = Get.MouseSmoothing > 0;
		}
		else
		{
			smoothing = true;
			var mouseLook = GameManager.Instance.ClientSettings.MouseLook;
			sensitivities = new Vector2(mouseLook.SpecialSensitivityX, mouseLook.SpecialSensitivityY) * 0.6f;
			smoothings = new Vector2(mouseLook.SpecialSmoothingX, mouseLook.SpecialSmoothingY);
		}

		var originalTargetDirection = targetDirection;
		var mouseDelta = InputBehaviour.AimDelta;

		if (smoothing)
		{
			mouseDelta = Vector2.Scale(mouseDelta, sensitivities);
			// Each frame _smoothMouse moves a fraction dt/smoothing toward the new delta. With
			// smoothing 0.1 and dt 0.02 it covers 20% of the gap, and a smoothing at or below dt
			// gives no lag.
			_smoothMouse.x = Mathf.Lerp(_smoothMouse.x, mouseDelta.x, Time.unscaledDeltaTime / smoothings.x);
			_smoothMouse.y = Mathf.Lerp(_smoothMouse.y, mouseDelta.y, Time.unscaledDeltaTime / smoothings.y);
			_mouseAbsolute += _smoothMouse;
		}
		else
		{
			_mouseAbsolute += Vector2.Scale(mouseDelta, sensitivities);
		}
		if (clampInDegrees.y < 360f)
		{
			_mouseAbsolute.y = Mathf.Clamp(_mouseAbsolute.y, (clampInDegrees.y * -0.5f), (clampInDegrees.y * 0.5f));
		}

		// Pitch is applied around the base's right axis first. Yaw is then applied around world up
		// expressed in the already-pitched local frame, so turning stays level instead of rolling.
		var yOffset = Quaternion.AngleAxis(-_mouseAbsolute.y, originalTargetDirection * Vector3.right);
		base.transform.localRotation = yOffset * originalTargetDirection;

		var xOffset = Quaternion.AngleAxis(_mouseAbsolute.x, base.transform.InverseTransformDirection(Vector3.up));
		base.transform.localRotation *= xOffset;
	}
}
