/*
 * Turns Unity Input System callbacks into game actions. The three callback classes mostly record
 * button state in shared static fields, stamping the frame in which a press arrived; some act
 * straight away. The mod-loader update callback reads those fields once per frame and calls the
 * player, inventory and UI systems. A press stamped with a frame number acts only in that frame,
 * while a held flag repeats its action every frame. The class also switches between the
 * first-person and UI action maps and tracks whether a gamepad or keyboard and mouse is active.
 * With a gamepad in the UI map, it keeps a UI element selected, preferring a queued reselection
 * target.
 */
using System;
using System.Collections.Generic;
using Assets.Scripts.UI.Elements;
using Cinemachine;
using Client.ControlledMeshes;
using ColonySurvival.Client.Scenes.Ingame.FirstPerson;
using ColonySurvival.Client.UI.Ingame;
using InputIcons;
using ModLoaderInterfaces;
using Welremex;
using Welremex.Helpers;
using Welremex.Tools;
using MelroRia;
using Shared;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;
using Time = UnityEngine.Time;

public class InputBehaviour : MonoBehaviour
{
	[Serializable]
	public enum EActiveControl
	{
		Unknown,
		Gamepad,
		KeyboardMouse
	}

	public enum EActiveMapping
	{
		FirstPerson,
		UI
	}

	private class ModCallbacks : IOnUpdate, IModCallbackConsumer
	{
		[ModLoader.ModCallback("process-unity-inputs", -500f)]
		public void OnUpdate()
		{
			// Every check below compares a stored frame stamp with this number. Each press is
			// therefore acted on only in the frame its callback ran in, and never again.
			int frameCount = Time.frameCount;
			// Escape and inventory toggling are handled before the mapping check, so they work in
			// both the UI and first-person maps.
			if (LastEscapeFrame == frameCount)
			{
				InputProcessor.OnEscape();
			}
			if (LastToggleInventoryFrame == frameCount)
			{
				ManagementObject.ToggleInventory(0);
			}
			if (mapping == EActiveMapping.UI)
			{
				// In the UI map only gamepads need a selection kept alive; mouse users point at
				// elements directly.
				if (control == EActiveControl.Gamepad)
				{
					Instance.FindSelectableIfNeeded();
				}
			}
			else
			{
				if (mapping != EActiveMapping.FirstPerson)
				{
					return;
				}
				// Crouch and sprint are queued only while the player is attached to a controlled
				// mesh. Outside that case, other code reads IsCrouchHeld and IsSprintHeld
				// directly.
				if (IsCrouchHeld && ControlledMeshes.IsPlayerAttachedToMesh())
				{
					ControlledMeshes.QueueInput(EInputKey.Crouch, 1f);
				}
				if (IsSprintHeld && ControlledMeshes.IsPlayerAttachedToMesh())
				{
					ControlledMeshes.QueueInput(EInputKey.Sprint, 1f);
				}
				if (LastMoveInput != Vector2.zero)
				{
					PlayerController.OnMove(LastMoveInput);
				}
				// A jump fires while the button is still held within 0.2 s of the press start, or
				// in the exact frame of the press. Example: a press starting at 10.00 s still
				// jumps at 10.15 s, but not at 10.25 s.
				if ((LastJumpInput && Time.realtimeSinceStartupAsDouble - LastJumpTime < 0.2) || LastJumpFrame == frameCount)
				{
					PlayerController.Jump();
				}
				if (LastHotBarUpFrame == frameCount)
				{
					InputProcessor.ScrollUp();
				}
				if (LastHotBarDownFrame == frameCount)
				{
					InputProcessor.ScrollDown();
				}
				if (LastInventorySelectedFrame == frameCount)
				{
					InputProcessor.OnAlpha(LastInventorySelectedIndex);
				}
				if (LastRotateObjectFrame == frameCount)
				{
					if (LastRotateObjectDirection)
					{
						Rotating.Rotate();
					}
					else
					{
						Rotating.CounterRotate();
					}
				}
				// The held flag repeats the click every frame while the button is down, and the
				// frame stamp also catches a press in the same frame.
				if (LastFirePrimaryInput || LastFirePrimaryFrame == frameCount)
				{
					InputProcessor.OnPrimaryClick();
				}
				if (LastFireSecondaryInput || LastFireSecondaryFrame == frameCount)
				{
					InputProcessor.OnSecondaryClick();
				}
				if (LastFlyDownInput)
				{
					PlayerController.FlyDown();
				}
				// The jump flag also drives flying upward for as long as it is held.
				if (LastJumpInput)
				{
					PlayerController.FlyUp();
				}
			}
		}
	}

	/// <summary>
	/// Handlers for the UI action map. Navigation uses the owning behaviour to restore a gamepad
	/// selection.
	/// </summary>
	public class UICallbacks : InputActions.IUIActions
	{
		private InputBehaviour behaviour;

		public UICallbacks(InputBehaviour behaviour)
		{
			this.behaviour = behaviour;
		}

		/// <summary>
		/// Cancel and Escape both stamp the same escape frame, so either one triggers
		/// InputProcessor.OnEscape in the next update.
		/// </summary>
		public void OnCancel(InputAction.CallbackContext context)
		{
			if (context.ReadValueAsButton())
			{
				LastEscapeFrame = Time.frameCount;
			}
		}

		/// <summary>
		/// Click and Submit both raise OnClickDown, only for the pressed state of the button.
		/// </summary>
		public void OnClick(InputAction.CallbackContext context)
		{
			if (context.ReadValueAsButton())
			{
				InputBehaviour.OnClickDown?.Invoke();
			}
		}

		public void OnEscape(InputAction.CallbackContext context)
		{
			if (context.ReadValueAsButton())
			{
				LastEscapeFrame = Time.frameCount;
			}
		}

		public void OnMiddleClick(InputAction.CallbackContext context)
		{
		}

		public void OnNavigate(InputAction.CallbackContext context)
		{
			// Selection is restored right away on navigation instead of waiting for the next
			// update.
			if (control == EActiveControl.Gamepad && mapping == EActiveMapping.UI)
			{
				behaviour.FindSelectableIfNeeded();
			}
		}

		public void OnPoint(InputAction.CallbackContext context)
		{
		}

		public void OnRightClick(InputAction.CallbackContext context)
		{
		}

		public void OnScrollWheel(InputAction.CallbackContext context)
		{
		}

		public void OnMenuTabRight(InputAction.CallbackContext context)
		{
		}

		public void OnMenuTabLeft(InputAction.CallbackContext context)
		{
		}

		public void OnSkipSplashScreen(InputAction.CallbackContext context)
		{
			// Acts only in the started phase and only while the splash scene is shown, so one
			// press skips the splash only once.
			if (context.started && GameSceneManager.IsSplash)
			{
				SplashScreenManager splashScreenManager = UnityEngine.Object.FindFirstObjectByType<SplashScreenManager>();
				if (splashScreenManager == null)
				{
					Log.WriteWarning("Expected to find splash manager");
				}
				else
				{
					splashScreenManager.OnSkip();
				}
			}
		}

		public void OnSubmit(InputAction.CallbackContext context)
		{
			if (context.ReadValueAsButton())
			{
				InputBehaviour.OnClickDown?.Invoke();
			}
		}
	}

	/// <summary>
	/// Handlers for the in-game UI action map. Most of them act immediately in the performed phase
	/// instead of going through the update.
	/// </summary>
	public class UIIngameCallbacks : InputActions.IUIIngameActions
	{
		public void OnDecreaseFieldOfView(InputAction.CallbackContext context)
		{
			if (context.performed)
			{
				Camera main = Camera.main;
				// The field-of-view keys do nothing unless advanced function keys are enabled in
				// the saved settings.
				if (main != null && SavedVariables.Get.AreAdvancedFunctionKeysEnabled())
				{
					// The view is widened by one degree per press. The value is written to both
					// the Cinemachine lens and the camera so the two stay equal; the other lens
					// values are rebuilt with fixed numbers each time.
					float fieldOfView = main.fieldOfView + 1f;
					main.GetComponent<CinemachineVirtualCamera>().m_Lens = new LensSettings(fieldOfView, 1f, 0.1f, 1800f, 0f);
					main.fieldOfView = fieldOfView;
				}
			}
		}

		public void OnIncreaseFieldOfView(InputAction.CallbackContext context)
		{
			if (context.performed)
			{
				Camera main = Camera.main;
				if (main != null && SavedVariables.Get.AreAdvancedFunctionKeysEnabled())
				{
					float fieldOfView = main.fieldOfView - 1f;
					main.GetComponent<CinemachineVirtualCamera>().m_Lens = new LensSettings(fieldOfView, 1f, 0.1f, 1800f, 0f);
					main.fieldOfView = fieldOfView;
				}
			}
		}

		public void OnQuickCraftItem(InputAction.CallbackContext context)
		{
			// The assignment keeps the held state, and the frame is stamped only on press.
			// IsQuickCraft then reads true while the button is held and in its press frame.
			if (LastQuickCraftInput = context.ReadValueAsButton())
			{
				LastQuickCraftInputFrame = Time.frameCount;
			}
		}

		public void OnQuickMoveItem(InputAction.CallbackContext context)
		{
			if (LastQuickMoveItemsInput = context.ReadValueAsButton())
			{
				LastQuickMoveItemsInputFrame = Time.frameCount;
			}
		}

		public void OnResetFieldOfView(InputAction.CallbackContext context)
		{
			if (context.performed)
			{
				Camera main = Camera.main;
				if (main != null && SavedVariables.Get.AreAdvancedFunctionKeysEnabled())
				{
					// Restores the field of view saved in the settings, using the same fixed lens
					// values as the adjust keys.
					main.GetComponent<CinemachineVirtualCamera>().m_Lens = new LensSettings(SavedVariables.Get.FieldOfView, 1f, 0.1f, 1800f, 0f);
					main.fieldOfView = SavedVariables.Get.FieldOfView;
				}
			}
		}

		public void OnToggleAutoFocus(InputAction.CallbackContext context)
		{
			if (context.performed)
			{
				PlayerController.ToggleAutofocus();
			}
		}

		public void OnToggleDevConsole(InputAction.CallbackContext context)
		{
			if (context.performed)
			{
				DevConsole.ToggleConsole();
			}
		}

		public void OnToggleDevMenu(InputAction.CallbackContext context)
		{
			if (context.performed)
			{
				ManagementObject.ToggleDevMenu();
			}
		}

		public void OnToggleExtraSmooth(InputAction.CallbackContext context)
		{
			if (context.performed)
			{
				SmoothMouseLook.ToggleSpecialSmoothing();
			}
		}

		public void OnToggleFocusPoint(InputAction.CallbackContext context)
		{
			if (context.performed)
			{
				SmoothMouseLook.ToggleFocusPoint();
			}
		}

		public void OnToggleInterface(InputAction.CallbackContext context)
		{
			if (context.performed)
			{
				InGameMenu instance = InGameMenu.Instance;
				if (instance != null)
				{
					// Flips the in-game menu object's active state; nothing happens when no menu
					// instance exists.
					instance.gameObject.SetActive(!instance.gameObject.activeInHierarchy);
				}
			}
		}

		public void OnToggleStats(InputAction.CallbackContext context)
		{
			if (context.performed)
			{
				DebugManager.Toggle();
			}
		}
	}

	/// <summary>
	/// Handlers for the first-person Player action map. They mostly write the static fields that
	/// the update callback consumes.
	/// </summary>
	public class PlayerCallbacks : InputActions.IPlayerActions
	{
		public void OnEscape(InputAction.CallbackContext context)
		{
			if (context.ReadValueAsButton())
			{
				LastEscapeFrame = Time.frameCount;
			}
		}

		public void OnFirePrimary(InputAction.CallbackContext context)
		{
			// When the mouse-swap setting is on, mouse buttons write the opposite fire state.
			// Gamepad triggers are never swapped.
			if (context.control.device is Mouse && SavedVariables.Get.MouseSwapActions)
			{
				if (LastFireSecondaryInput = context.ReadValueAsButton())
				{
					LastFireSecondaryFrame = Time.frameCount;
				}
			}
			else if (LastFirePrimaryInput = context.ReadValueAsButton())
			{
				LastFirePrimaryFrame = Time.frameCount;
			}
		}

		public void OnFireSecondary(InputAction.CallbackContext context)
		{
			if (context.control.device is Mouse && SavedVariables.Get.MouseSwapActions)
			{
				if (LastFirePrimaryInput = context.ReadValueAsButton())
				{
					LastFirePrimaryFrame = Time.frameCount;
				}
			}
			else if (LastFireSecondaryInput = context.ReadValueAsButton())
			{
				LastFireSecondaryFrame = Time.frameCount;
			}
		}

		public void OnHoldCrouch(InputAction.CallbackContext context)
		{
			// Pressing hold-crouch cancels a toggled crouch, so releasing it afterwards leaves the
			// player standing.
			if (LastHoldCrouchInput = context.ReadValueAsButton())
			{
				IsCrouchToggled = false;
				LastHoldCrouchFrame = Time.frameCount;
			}
		}

		public void OnHotBarDown(InputAction.CallbackContext context)
		{
			if (context.ReadValueAsButton())
			{
				LastHotBarDownFrame = Time.frameCount;
			}
		}

		public void OnHotBarUp(InputAction.CallbackContext context)
		{
			if (context.ReadValueAsButton())
			{
				LastHotBarUpFrame = Time.frameCount;
			}
		}

		public void OnInventory0(InputAction.CallbackContext context)
		{
			// Each slot key passes a fixed index. The update callback forwards it unchanged to
			// InputProcessor.OnAlpha in the frame of the press.
			Inventory(ref context, 7);
		}

		public void OnInventory1(InputAction.CallbackContext context)
		{
			Inventory(ref context, -2);
		}

		public void OnInventory2(InputAction.CallbackContext context)
		{
			Inventory(ref context, -1);
		}

		public void OnInventory3(InputAction.CallbackContext context)
		{
			Inventory(ref context, 0);
		}

		public void OnInventory4(InputAction.CallbackContext context)
		{
			Inventory(ref context, 1);
		}

		public void OnInventory5(InputAction.CallbackContext context)
		{
			Inventory(ref context, 2);
		}

		public void OnInventory6(InputAction.CallbackContext context)
		{
			Inventory(ref context, 3);
		}

		public void OnInventory7(InputAction.CallbackContext context)
		{
			Inventory(ref context, 4);
		}

		public void OnInventory8(InputAction.CallbackContext context)
		{
			Inventory(ref context, 5);
		}

		public void OnInventory9(InputAction.CallbackContext context)
		{
			Inventory(ref context, 6);
		}

		public void OnJump(InputAction.CallbackContext context)
		{
			if (context.performed)
			{
				// While a crouch is toggled on, a jump press only cancels the crouch. It returns
				// before recording any jump, so no jump happens.
				if (IsCrouchToggled)
				{
					IsCrouchToggled = false;
					return;
				}
				LastJumpInput = context.ReadValueAsButton();
				LastJumpFrame = Time.frameCount;
				// The action's start time is compared in the update against the realtime clock to
				// allow the 0.2 s hold window.
				LastJumpTime = context.startTime;
			}
			else if (context.canceled)
			{
				// Releasing jump clears the held flag, which ends both the hold window and flying
				// upward.
				LastJumpInput = false;
			}
		}

		public void OnLook(InputAction.CallbackContext context)
		{
			// The look vector is stored as is and exposed through AimDelta.
			LastLookInput = context.ReadValue<Vector2>();
		}

		public void OnMovePad(InputAction.CallbackContext context)
		{
			// Pad and keyboard movement share one stored vector. Whichever callback ran last wins,
			// and the update sends it to PlayerController.OnMove when it is non-zero.
			LastMoveInput = context.ReadValue<Vector2>();
		}

		public void OnMoveKeyboard(InputAction.CallbackContext context)
		{
			LastMoveInput = context.ReadValue<Vector2>();
		}

		public void OnRotateObjectLeft(InputAction.CallbackContext context)
		{
			if (context.ReadValueAsButton())
			{
				LastRotateObjectFrame = Time.frameCount;
				LastRotateObjectDirection = false;
			}
		}

		public void OnRotateObjectRight(InputAction.CallbackContext context)
		{
			if (context.ReadValueAsButton())
			{
				LastRotateObjectFrame = Time.frameCount;
				LastRotateObjectDirection = true;
			}
		}

		public void OnSprint(InputAction.CallbackContext context)
		{
			// Any sprint callback, press or release, cancels a toggled crouch.
			IsCrouchToggled = false;
			LastSprintInput = context.ReadValueAsButton();
		}

		public void OnToggleCrouch(InputAction.CallbackContext context)
		{
			// Reacting only to the started phase keeps the toggle from flipping more than once per
			// press.
			if (context.started)
			{
				IsCrouchToggled = !IsCrouchToggled;
			}
		}

		public void OnToggleInventory(InputAction.CallbackContext context)
		{
			// Ignored while a text field has focus, so typing the key into a field does not open
			// the inventory.
			if (context.ReadValueAsButton() && !HasInputFieldFocus())
			{
				LastToggleInventoryFrame = Time.frameCount;
			}
		}

		public void OnToggleTorch(InputAction.CallbackContext context)
		{
			if (context.performed && context.ReadValueAsButton())
			{
				PlayerController.ToggleTorch();
			}
		}

		/// <summary>
		/// The context is passed by reference only to read its button value. It records the slot
		/// index together with the frame of the press.
		/// </summary>
		private void Inventory(ref InputAction.CallbackContext context, int index)
		{
			if (context.ReadValueAsButton())
			{
				LastInventorySelectedFrame = Time.frameCount;
				LastInventorySelectedIndex = index;
			}
		}

		public void OnJumpGamepadTap(InputAction.CallbackContext context)
		{
			// The gamepad tap and held variants reuse the shared jump and sprint handlers, so both
			// devices follow the same crouch and hold rules.
			OnJump(context);
		}

		public void OnSprintGamepadHeld(InputAction.CallbackContext context)
		{
			OnSprint(context);
		}

		public void OnToggleChat(InputAction.CallbackContext context)
		{
			if (context.ReadValueAsButton() && !HasInputFieldFocus())
			{
				ManagementObject.ToggleChat();
			}
		}

		public void OnToggleFly(InputAction.CallbackContext context)
		{
			if (context.performed && !HasInputFieldFocus())
			{
				PlayerController.ToggleFly();
			}
		}

		public void OnFlyDown(InputAction.CallbackContext context)
		{
			if (context.performed)
			{
				// Flying down is a held flag that the update acts on every frame until the cancel
				// phase clears it.
				LastFlyDownInput = context.ReadValueAsButton();
			}
			else if (context.canceled)
			{
				LastFlyDownInput = false;
			}
		}

		public void OnOpenColonyTab(InputAction.CallbackContext context)
		{
			if (context.performed && !HasInputFieldFocus())
			{
				// Opens the inventory screen with argument 3 instead of the 0 used by the
				// inventory toggle.
				ManagementObject.ToggleInventory(3);
			}
		}

		public void OnPlaceMultipleAreas(InputAction.CallbackContext context)
		{
			LastMultiAreaInput = context.ReadValueAsButton();
		}

		public void OnOpenQuickstart(InputAction.CallbackContext context)
		{
			// The same key closes QuickStart, or opens it when no menu is
			// open.
			if (context.ReadValueAsButton() && InGameMenu.HasInstance)
			{
				if (InGameMenu.Instance.IsActivePopup("QuickStart"))
				{
					InGameMenu.Instance.TryClosePopups(true);
				}
				else if (!ManagementObject.IsMenu)
				{
					InGameMenu.Instance.ActivatePopup("QuickStart");
				}
			}
		}

		public void OnTakeScreenshot(InputAction.CallbackContext context)
		{
			if (context.ReadValueAsButton())
			{
				// Only sets a request flag for GameManager; the screenshot itself is taken
				// elsewhere.
				GameManager.TakeScreenShot = true;
			}
		}

		public void OnStockpileSelectionJump(InputAction.CallbackContext context)
		{
		}

		public void OnStockpileSecondaryAction(InputAction.CallbackContext context)
		{
		}
	}

	/// <summary>
	/// A pending request to reselect a UI element by name, parent and screen point. It can be used
	/// only in the frame after it was created.
	/// </summary>
	public class QueuedSelectionData
	{
		public GameObject ExpectedParent;

		public int ValidFrames;

		public Vector2 mid;

		public string name;

		public QueuedSelectionData(GameObject expectedParent, RectTransform mid, string name)
		{
			ExpectedParent = expectedParent;
			// The world-space centre of the given rect is stored, so matching later compares
			// against the candidates' world-space bounds.
			this.mid = mid.TransformPoint(mid.rect.center);
			this.name = name;
			// Stamped with the next frame. FindSelectableIfNeeded waits while the current frame is
			// earlier, uses the entry in exactly that frame, and drops it afterwards.
			ValidFrames = Time.frameCount + 1;
		}

		public QueuedSelectionData(GameObject expectedParent, Vector2 mid, string name)
		{
			ExpectedParent = expectedParent;
			this.mid = mid;
			this.name = name;
			ValidFrames = Time.frameCount + 1;
		}
	}

	/// <summary>
	/// Processed from the front. FindSelectableIfNeeded removes entries as it uses or discards
	/// them.
	/// </summary>
	public static List<QueuedSelectionData> QueuedReselectionData = new List<QueuedSelectionData>();

	/// <summary>
	/// Starts as keyboard and mouse until the first controls-changed event from PlayerInput.
	/// </summary>
	private static EActiveControl control = EActiveControl.KeyboardMouse;

	private static EActiveMapping mapping = EActiveMapping.FirstPerson;

	private static Vector2 LastMoveInput = Vector2.zero;

	private static Vector2 LastLookInput = Vector2.zero;

	private static int LastJumpFrame = 0;

	private static bool LastJumpInput = false;

	private static double LastJumpTime = 0.0;

	private static int LastEscapeFrame = 0;

	private static bool LastQuickMoveItemsInput = false;

	private static int LastQuickMoveItemsInputFrame = 0;

	private static bool LastQuickCraftInput = false;

	private static int LastQuickCraftInputFrame = 0;

	private static int LastFirePrimaryFrame = 0;

	private static int LastFireSecondaryFrame = 0;

	private static int LastHoldCrouchFrame = 0;

	private static int LastHotBarUpFrame = 0;

	private static int LastHotBarDownFrame = 0;

	private static int LastToggleInventoryFrame = 0;

	private static int LastInventorySelectedFrame = 0;

	private static bool IsCrouchToggled = false;

	private static bool LastSprintInput = false;

	private static bool LastMultiAreaInput = false;

	private static bool LastFirePrimaryInput = false;

	private static bool LastFireSecondaryInput = false;

	private static bool LastHoldCrouchInput = false;

	private static int LastInventorySelectedIndex = 0;

	private static int LastRotateObjectFrame = 0;

	private static bool LastRotateObjectDirection = false;

	public static InputBehaviour Instance;

	public InputActions Actions;

	public InputIconsManagerSO InputIconsSO;

	private static InputSystemUIInputModule ActiveInputModule;

	private static PlayerInput InputInstance;

	private static bool LastFlyDownInput;

	public static event Action OnClickDown;

	public static event Action OnActiveControlChanged;

	public static bool IsMultiAreaHeld => LastMultiAreaInput;

	public static bool IsSprintHeld => LastSprintInput;

	/// <summary>
	/// True while the button is held or in the frame of its press.
	/// </summary>
	public static bool IsQuickMoveItem
	{
		get
		{
			if (!LastQuickMoveItemsInput)
			{
				return LastQuickMoveItemsInputFrame == Time.frameCount;
			}
			return true;
		}
	}

	public static bool IsQuickCraft
	{
		get
		{
			if (!LastQuickCraftInput)
			{
				return LastQuickCraftInputFrame == Time.frameCount;
			}
			return true;
		}
	}

	/// <summary>
	/// True while crouch is toggled, while hold-crouch is held, or in a frame stamped by
	/// hold-crouch or ForceCrouchFrame.
	/// </summary>
	public static bool IsCrouchHeld
	{
		get
		{
			if (!IsCrouchToggled && !LastHoldCrouchInput)
			{
				return LastHoldCrouchFrame == Time.frameCount;
			}
			return true;
		}
	}

	public static bool IsInMenu
	{
		get
		{
			if (!GameSceneManager.IsMainMenuLoaded)
			{
				return GameSceneManager.IsFirstPersonScenePopup;
			}
			return true;
		}
	}

	public static bool IsJumpHeld
	{
		get
		{
			if (!LastJumpInput)
			{
				return LastJumpFrame == Time.frameCount;
			}
			return true;
		}
	}

	public static bool IsEscape => LastEscapeFrame == Time.frameCount;

	public static Vector2 AimDelta => LastLookInput;

	public static void ForceCrouchFrame()
	{
		// Makes IsCrouchHeld read true for the current frame only.
		LastHoldCrouchFrame = Time.frameCount;
	}

	public static EActiveMapping Mapping => mapping;

	public static EActiveControl Control => control;

	public static void SetAllInputState(bool enabled)
	{
		// Does nothing before Awake or after OnDisable. When enabling or disabling, it also
		// switches the registered UI input module, so SetActiveInputModule is expected to have
		// been called first.
		if (!(Instance == null))
		{
			if (enabled)
			{
				Instance.Actions.Enable();
				ActiveInputModule.enabled = true;
			}
			else
			{
				Instance.Actions.Disable();
				ActiveInputModule.enabled = false;
			}
		}
	}

	public static void SetMapping(bool isInterface)
	{
		// Mapping requests are ignored while PlayerInput is missing or disabled, so the current
		// map stays in place.
		if (InputInstance == null || !InputInstance.enabled)
		{
			return;
		}
		EActiveMapping newMapping = (isInterface ? EActiveMapping.UI : EActiveMapping.FirstPerson);
		// Only a real change is logged and causes the action maps to switch and the change event
		// to fire.
		if (newMapping != mapping)
		{
			Log.Write($"Changing mapping from {mapping} to {newMapping}");
			mapping = newMapping;
			OnUpdateMappingControl();
		}
	}

	private void Awake()
	{
		// PlayerInput must be on the same object. The wrapper is built around its actions asset so
		// that PlayerInput's control-scheme detection and these callbacks share the same actions.
		Instance = this;
		InputInstance = GetComponent<PlayerInput>();
		InputInstance.onControlsChanged += OnControlsChanged;
		Actions = new InputActions(InputInstance.actions);
		Actions.Player.SetCallbacks(new PlayerCallbacks());
		Actions.UI.SetCallbacks(new UICallbacks(this));
		Actions.UIIngame.SetCallbacks(new UIIngameCallbacks());
		Actions.Enable();
		// The icon manager is left with this actions asset as its only entry.
		InputIconsSO.usedActionAssets.Clear();
		InputIconsSO.usedActionAssets.Add(Actions.asset);
	}

	/// <summary>
	/// True only when the selected UI object has a TMP_InputField that is active and enabled.
	/// Handlers use it to ignore hotkeys while the player types.
	/// </summary>
	public static bool HasInputFieldFocus()
	{
		EventSystem current = EventSystem.current;
		if (current == null)
		{
			return false;
		}
		GameObject currentSelectedGameObject = current.currentSelectedGameObject;
		if (currentSelectedGameObject == null || !currentSelectedGameObject.TryGetComponent<TMP_InputField>(out var inputField))
		{
			return false;
		}
		if (!inputField.isActiveAndEnabled)
		{
			return false;
		}
		return true;
	}

	private static void OnControlsChanged(PlayerInput playerInput)
	{
		// The control scheme is chosen by its name: anything containing "Gamepad" counts as a
		// gamepad, otherwise "Keyboard" or "Mouse" counts as keyboard and mouse, and anything else
		// is Unknown. Example: "Keyboard&Mouse" gives KeyboardMouse.
		EActiveControl newControl = ((playerInput.currentControlScheme.Contains("Gamepad") ? EActiveControl.Gamepad : ((!playerInput.currentControlScheme.Contains("Keyboard") && !playerInput.currentControlScheme.Contains("Mouse")) ? EActiveControl.Unknown : EActiveControl.KeyboardMouse)));
		if (control != newControl)
		{
			control = newControl;
			OnUpdateMappingControl();
		}
	}

	public static void SetActiveInputModule(InputSystemUIInputModule module)
	{
		// Only stores the module; it is used by SetAllInputState and FindSelectableIfNeeded.
		if (!(ActiveInputModule == module))
		{
			ActiveInputModule = module;
		}
	}

	public static Vector2 GetMousePosition()
	{
		return Mouse.current.position.ReadValue();
	}

	private static void OnUpdateMappingControl()
	{
		// Switching to a gamepad in first person clears the UI selection, so no menu element stays
		// highlighted behind the game view.
		if (control == EActiveControl.Gamepad && mapping == EActiveMapping.FirstPerson)
		{
			EventSystem current = EventSystem.current;
			if (current != null && current.currentSelectedGameObject != null)
			{
				current.SetSelectedGameObject(null);
			}
		}
		if (null != Instance)
		{
			InputActions actions = Instance.Actions;
			// Only the Player and UI maps are swapped; the in-game UI map stays enabled in both
			// mappings.
			if (mapping == EActiveMapping.UI)
			{
				actions.Player.Disable();
				actions.UI.Enable();
			}
			else if (mapping == EActiveMapping.FirstPerson)
			{
				actions.Player.Enable();
				actions.UI.Disable();
			}
		}
		// Raised on every mapping or control change, even when there is no instance to switch maps
		// on.
		InputBehaviour.OnActiveControlChanged?.Invoke();
	}

	/// <summary>
	/// Keeps a gamepad-navigable element selected. A queued reselection target is tried first, then
	/// the shallowest active selectable is used as a fallback.
	/// </summary>
	private void FindSelectableIfNeeded()
	{
		if (ActiveInputModule == null)
		{
			return;
		}
		EventSystem eventSystem = ActiveInputModule.GetComponent<EventSystem>();
		GameObject currentSelectedGameObject = eventSystem.currentSelectedGameObject;
		// An element that is still selected and active is kept; nothing below runs.
		if (currentSelectedGameObject != null && currentSelectedGameObject.activeInHierarchy)
		{
			return;
		}
		while (QueuedReselectionData.Count > 0)
		{
			QueuedSelectionData queuedSelectionData = QueuedReselectionData[0];
			// Entries that have expired or whose parent was destroyed are dropped. An entry for a
			// later frame stops the loop, and control then falls through to the fallback
			// selection.
			if (queuedSelectionData.ValidFrames < Time.frameCount || queuedSelectionData.ExpectedParent == null)
			{
				QueuedReselectionData.RemoveAt(0);
				continue;
			}
			if (queuedSelectionData.ValidFrames > Time.frameCount)
			{
				break;
			}
			QueuedReselectionData.RemoveAt(0);
			Selectable[] allSelectablesArray = Selectable.allSelectablesArray;
			if (allSelectablesArray.Length == 0)
			{
				return;
			}
			for (int i = 0; i < allSelectablesArray.Length; i++)
			{
				Selectable selectable = allSelectablesArray[i];
				// A candidate must be interactable, live under the expected parent and have
				// exactly the queued name. If no candidate also contains the stored point, the
				// loop moves on to the next queued entry.
				if (selectable.isActiveAndEnabled && selectable.interactable && selectable.gameObject.activeInHierarchy && selectable.gameObject.IsOrIsChild(queuedSelectionData.ExpectedParent) && !(selectable.name != queuedSelectionData.name))
				{
					Rect rect = selectable.GetComponent<RectTransform>().rect;
					Vector2 worldMin = selectable.transform.TransformPoint(rect.min);
					Vector2 worldMax = selectable.transform.TransformPoint(rect.max);
					if (queuedSelectionData.mid.x >= worldMin.x && queuedSelectionData.mid.y >= worldMin.y && queuedSelectionData.mid.x <= worldMax.x && queuedSelectionData.mid.y <= worldMax.y)
					{
						eventSystem.SetSelectedGameObject(selectable.gameObject);
						return;
					}
				}
			}
		}
		// Automatic selection can be held back by AutoSelectionRepression. Queued reselection
		// above is not affected by it.
		if (AutoSelectionRepression.TryIsRepressed())
		{
			return;
		}
		Selectable[] selectables = Selectable.allSelectablesArray;
		if (selectables.Length == 0)
		{
			return;
		}
		Selectable bestSelectable = null;
		float bestScore = 0f;
		for (int j = 0; j < selectables.Length; j++)
		{
			Selectable candidate = selectables[j];
			if (!candidate.isActiveAndEnabled || !candidate.interactable || !candidate.gameObject.activeInHierarchy)
			{
				continue;
			}
			Transform transform = candidate.transform;
			int hierarchyDepth = GetHierarchyDepth(transform);
			int siblingIndex = GetSiblingIndex(transform);
			// Shallower objects score higher, and within a depth the lower sibling index wins.
			// Example: depth 2 with sibling 7 scores -2007 and beats depth 3 with sibling 2 at
			// -3002. On a tie the first candidate in the array is kept.
			float score = (float)(hierarchyDepth * -1000) - siblingIndex;
			if (bestSelectable == null || score > bestScore)
			{
				bestSelectable = candidate;
				bestScore = score;
			}
		}
		if (bestSelectable != null)
		{
			eventSystem.SetSelectedGameObject(bestSelectable.gameObject);
		}
	}

	private static int GetSiblingIndex(Transform transform)
	{
		// Root objects are treated as sibling index 0.
		if (transform.parent == null)
		{
			return 0;
		}
		return transform.GetSiblingIndex();
	}

	/// <summary>
	/// Counts the parents up to the scene root; a root object has depth 0.
	/// </summary>
	private static int GetHierarchyDepth(Transform transform)
	{
		int depth = 0;
		while (transform.parent != null)
		{
			transform = transform.parent;
			depth++;
		}
		return depth;
	}

	private void OnDisable()
	{
		// Only the instance reference is cleared. The static input state and the chosen control
		// and mapping stay as they were.
		Instance = null;
	}
}
