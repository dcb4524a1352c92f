/*
 * Builds three typed action maps, Player, UI and UIIngame, over one input action asset, each
 * driven by a callback interface. ActionMap reads the interface's methods by reflection, strips
 * the prefix from each name, and finds or adds the action of that name. SetCallbacks then binds
 * one delegate per method to the matching action's three phase events, removing the previous set
 * first. Enable and Disable act on one map or, at the top level, on the whole asset.
 */
using System;
using System.Reflection;
using UnityEngine.InputSystem;

namespace InputIcons
{
	/// <summary>
	/// The game's wrapper over its input action asset: the Player, UI and UIIngame maps, each with
	/// one action per method of its callback interface (the method name without "On"). Maps and
	/// actions missing from the asset are added to it, so an empty asset gets the full set.
	/// </summary>
	public class InputActions
	{
		public interface IPlayerActions
		{
			void OnEscape(InputAction.CallbackContext context);
			void OnFirePrimary(InputAction.CallbackContext context);
			void OnFireSecondary(InputAction.CallbackContext context);
			void OnHoldCrouch(InputAction.CallbackContext context);
			void OnHotBarDown(InputAction.CallbackContext context);
			void OnHotBarUp(InputAction.CallbackContext context);
			void OnInventory0(InputAction.CallbackContext context);
			void OnInventory1(InputAction.CallbackContext context);
			void OnInventory2(InputAction.CallbackContext context);
			void OnInventory3(InputAction.CallbackContext context);
			void OnInventory4(InputAction.CallbackContext context);
			void OnInventory5(InputAction.CallbackContext context);
			void OnInventory6(InputAction.CallbackContext context);
			void OnInventory7(InputAction.CallbackContext context);
			void OnInventory8(InputAction.CallbackContext context);
			void OnInventory9(InputAction.CallbackContext context);
			void OnJump(InputAction.CallbackContext context);
			void OnLook(InputAction.CallbackContext context);
			void OnMovePad(InputAction.CallbackContext context);
			void OnMoveKeyboard(InputAction.CallbackContext context);
			void OnRotateObjectLeft(InputAction.CallbackContext context);
			void OnRotateObjectRight(InputAction.CallbackContext context);
			void OnSprint(InputAction.CallbackContext context);
			void OnToggleCrouch(InputAction.CallbackContext context);
			void OnToggleInventory(InputAction.CallbackContext context);
			void OnToggleTorch(InputAction.CallbackContext context);
			void OnJumpGamepadTap(InputAction.CallbackContext context);
			void OnSprintGamepadHeld(InputAction.CallbackContext context);
			void OnToggleChat(InputAction.CallbackContext context);
			void OnToggleFly(InputAction.CallbackContext context);
			void OnFlyDown(InputAction.CallbackContext context);
			void OnOpenColonyTab(InputAction.CallbackContext context);
			void OnPlaceMultipleAreas(InputAction.CallbackContext context);
			void OnOpenQuickstart(InputAction.CallbackContext context);
			void OnTakeScreenshot(InputAction.CallbackContext context);
			void OnStockpileSelectionJump(InputAction.CallbackContext context);
			void OnStockpileSecondaryAction(InputAction.CallbackContext context);
		}

		public interface IUIActions
		{
			void OnCancel(InputAction.CallbackContext context);
			void OnClick(InputAction.CallbackContext context);
			/// <summary>
			/// The UI map has its own Escape action, separate from the one in the Player map,
			/// because actions are looked up per map.
			/// </summary>
			void OnEscape(InputAction.CallbackContext context);
			void OnMiddleClick(InputAction.CallbackContext context);
			void OnNavigate(InputAction.CallbackContext context);
			void OnPoint(InputAction.CallbackContext context);
			void OnRightClick(InputAction.CallbackContext context);
			void OnScrollWheel(InputAction.CallbackContext context);
			void OnMenuTabRight(InputAction.CallbackContext context);
			void OnMenuTabLeft(InputAction.CallbackContext context);
			void OnSkipSplashScreen(InputAction.CallbackContext context);
			void OnSubmit(InputAction.CallbackContext context);
		}

		public interface IUIIngameActions
		{
			void OnDecreaseFieldOfView(InputAction.CallbackContext context);
			void OnIncreaseFieldOfView(InputAction.CallbackContext context);
			void OnQuickCraftItem(InputAction.CallbackContext context);
			void OnQuickMoveItem(InputAction.CallbackContext context);
			void OnResetFieldOfView(InputAction.CallbackContext context);
			void OnToggleAutoFocus(InputAction.CallbackContext context);
			void OnToggleDevConsole(InputAction.CallbackContext context);
			void OnToggleDevMenu(InputAction.CallbackContext context);
			void OnToggleExtraSmooth(InputAction.CallbackContext context);
			void OnToggleFocusPoint(InputAction.CallbackContext context);
			void OnToggleInterface(InputAction.CallbackContext context);
			void OnToggleStats(InputAction.CallbackContext context);
		}

		/// <summary>
		/// One action map bound to a callback interface: SetCallbacks routes each action's started,
		/// performed and canceled to the interface method of the same name.
		/// </summary>
		public sealed class ActionMap<TCallbacks> where TCallbacks : class
		{
			/// <summary>
			/// methods, actions and handlers are parallel arrays: entry i of each belongs to the
			/// same interface method, which is why the order GetMethods returns needs no fixing.
			/// </summary>
			private readonly InputActionMap map;
			private readonly InputAction[] actions;
			private readonly MethodInfo[] methods;
			/// <summary>
			/// Kept so that SetCallbacks can remove exactly the delegates it added; it is null
			/// while no instance is bound.
			/// </summary>
			private Action<InputAction.CallbackContext>[] handlers;

			internal ActionMap(InputActionAsset asset, string name)
			{
				// An existing map is reused with its actions and bindings, and a missing one is
				// added empty.
				map = asset.FindActionMap(name) ?? asset.AddActionMap(name);
				methods = typeof(TCallbacks).GetMethods();
				actions = new InputAction[methods.Length];
				for (int i = 0; i < methods.Length; i++)
				{
					// Substring(2) drops the On prefix, so OnFirePrimary becomes the action
					// FirePrimary. Every interface method starts with On, so this never cuts into
					// the name.
					string actionName = methods[i].Name.Substring(2);
					// Found actions keep the bindings the asset gives them, while added ones are
					// created from the name alone.
					actions[i] = map.FindAction(actionName) ?? map.AddAction(actionName);
				}
			}

			public InputActionMap Get() => map;

			public bool enabled => map.enabled;

			public void Enable() => map.Enable();

			public void Disable() => map.Disable();

			/// <summary>
			/// Replaces the previous instance's callbacks; null just removes them.
			/// </summary>
			public void SetCallbacks(TCallbacks instance)
			{
				// The old delegates are removed from all three events before anything new is
				// added, so calling this twice with the same instance does not double each
				// callback.
				if (handlers != null)
				{
					for (int i = 0; i < actions.Length; i++)
					{
						actions[i].started -= handlers[i];
						actions[i].performed -= handlers[i];
						actions[i].canceled -= handlers[i];
					}
					handlers = null;
				}
				if (instance == null)
					return;

				handlers = new Action<InputAction.CallbackContext>[actions.Length];
				for (int i = 0; i < actions.Length; i++)
				{
					// Binds methods[i] to instance; each callback method takes one CallbackContext
					// and returns void, which matches Action<InputAction.CallbackContext>.
					handlers[i] = (Action<InputAction.CallbackContext>)Delegate.CreateDelegate(typeof(Action<InputAction.CallbackContext>), instance, methods[i]);
					// Because the delegate is subscribed to all three phases, one method sees the
					// start, the performance and the cancel, and it can read context.phase to tell
					// them apart.
					actions[i].started += handlers[i];
					actions[i].performed += handlers[i];
					actions[i].canceled += handlers[i];
				}
			}
		}

		public InputActionAsset asset { get; }

		public ActionMap<IPlayerActions> Player { get; }

		public ActionMap<IUIActions> UI { get; }

		public ActionMap<IUIIngameActions> UIIngame { get; }

		public InputActions(InputActionAsset asset)
		{
			this.asset = asset;
			// The map names given here are the ones looked up in, or added to, the asset.
			Player = new ActionMap<IPlayerActions>(asset, "Player");
			UI = new ActionMap<IUIActions>(asset, "UI");
			UIIngame = new ActionMap<IUIIngameActions>(asset, "UIIngame");
		}

		/// <summary>
		/// Enables every map in the asset, including any beyond these three.
		/// </summary>
		public void Enable() => asset.Enable();

		public void Disable() => asset.Disable();
	}
}
