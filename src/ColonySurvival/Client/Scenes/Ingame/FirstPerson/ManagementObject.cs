using ColonySurvival.Client.UI.Ingame;
using Welremex;
using UnityEngine;
using Vector3Int = Welremex.Vector3Int;

namespace ColonySurvival.Client.Scenes.Ingame.FirstPerson
{
	/// <summary>
	/// Root of the first-person scene. The static members are how the rest of the client reaches the
	/// scene: popups, the inventory bar and the selection overlay go to the live InGameMenu, escape
	/// opens and steps back through the escape menu scene, and the hovered block or mesh is outlined
	/// for a while after each hit.
	/// </summary>
	public class ManagementObject : MonoBehaviour
	{
		/// <summary>
		/// A unit box; its transform is fitted to the selected bounds.
		/// </summary>
		[SerializeField]
		private GameObject voxelSelection;

		private static ManagementObject instance;

		private static Vector3 selectionCenter;
		private static Vector3 selectionSize;
		private static Quaternion selectionRotation = Quaternion.identity;
		private static double selectionTriggeredAt = double.NegativeInfinity;

		/// <summary>
		/// The menu without the error InGameMenu.Instance logs when none exists, for calls that also
		/// come while the scene is not loaded.
		/// </summary>
		private static InGameMenu Menu => InGameMenu.HasInstance ? InGameMenu.Instance : null;

		public static bool IsMenu
		{
			get
			{
				if (GameSceneManager.IsFirstPersonSceneEscapeMenu)
					return true;
				InGameMenu menu = Menu;
				return menu != null && menu.IsMenu;
			}
		}

		private void Awake()
		{
			instance = this;
			selectionTriggeredAt = double.NegativeInfinity;
		}

		private void OnDestroy()
		{
			if (instance == this)
				instance = null;
		}

		private void Update()
		{
			if (voxelSelection == null)
				return;
			// The outline shows for VoxelSelectionShowTime seconds after the last hit, and never over
			// a menu.
			bool show = !IsMenu && Welremex.Time.SecondsSinceStartDoubleThisFrame - selectionTriggeredAt <= SavedVariables.Get.VoxelSelectionShowTime;
			if (show)
			{
				Transform box = voxelSelection.transform;
				box.SetPositionAndRotation(FloatingOrigin.RealToFake(selectionCenter), selectionRotation);
				box.localScale = selectionSize;
			}
			if (voxelSelection.activeSelf != show)
				voxelSelection.SetActive(show);
		}

		/// <summary>
		/// FirstPerson while the scene is loaded, with EscapeMenu added while that scene is open on
		/// top.
		/// </summary>
		public static SceneStateIngame GetState()
		{
			if (!GameSceneManager.IsFirstPersonSceneLoaded)
				return SceneStateIngame.None;
			return GameSceneManager.IsFirstPersonSceneEscapeMenu
				? SceneStateIngame.FirstPerson | SceneStateIngame.EscapeMenu
				: SceneStateIngame.FirstPerson;
		}

		public static void ActivatePopup(string name)
		{
			InGameMenu menu = InGameMenu.Instance;
			if (menu != null)
				menu.ActivatePopup(name);
		}

		/// <summary>
		/// Closes every popup; false when one refused. The mouse is not captured while the escape
		/// menu is open.
		/// </summary>
		public static bool ClosePopup(bool lockMouse)
		{
			InGameMenu menu = InGameMenu.Instance;
			return menu != null && menu.TryClosePopups(lockMouse && !GameSceneManager.IsFirstPersonSceneEscapeMenu);
		}

		public static InventoryBar GetInventoryBar()
		{
			InGameMenu menu = InGameMenu.Instance;
			return menu != null ? menu.GetPopup<InventoryBar>() : null;
		}

		public static void SetInventoryBarDescription(string text)
		{
			InGameMenu menu = Menu;
			if (menu != null)
				menu.SetInventoryBarDescription(text);
		}

		public static void SetSelectionText(string text)
		{
			InGameMenu menu = Menu;
			if (menu != null)
				menu.SetSelectionText(text);
		}

		public static void ShowSelectionSize(bool show)
		{
			InGameMenu menu = Menu;
			if (menu != null)
				menu.ShowSelectionSize(show);
		}

		/// <summary>
		/// A block: bounds are relative to the voxel's centre.
		/// </summary>
		public static void SetVoxelSelection(Vector3Int voxel, BoundsPip bounds)
		{
			selectionCenter = voxel.Vector + bounds.Center;
			selectionSize = bounds.Size;
			selectionRotation = Quaternion.identity;
		}

		/// <summary>
		/// A controlled mesh: bounds are in the mesh's space, which sits at position and is already
		/// turned by the bounds' rotation.
		/// </summary>
		public static void SetVoxelSelection(Vector3 position, RotatedBounds bounds)
		{
			selectionCenter = position + bounds.Rotation * bounds.Bounds.Center;
			selectionSize = bounds.Bounds.Size;
			selectionRotation = bounds.Rotation;
		}

		/// <summary>
		/// Shows the outline of the current selection again for VoxelSelectionShowTime seconds.
		/// </summary>
		public static void TriggerVoxelSelection()
		{
			selectionTriggeredAt = Welremex.Time.SecondsSinceStartDoubleThisFrame;
		}

		/// <summary>
		/// Opens the chat for typing from first person; with the chat already open as the popup,
		/// closes it.
		/// </summary>
		public static void ToggleChat()
		{
			InGameMenu menu = Menu;
			if (menu == null || GameSceneManager.IsFirstPersonSceneEscapeMenu)
				return;
			if (menu.IsPopup && menu.IsActivePopup("ChatBox"))
				menu.TryClosePopups();
			else if (!menu.IsMenu)
				menu.ActivatePopup("ChatBox");
		}

		/// <summary>
		/// Also raised from the main menu, where no in-game menu exists and nothing happens.
		/// </summary>
		public static void ToggleInventory(int tab)
		{
			InGameMenu menu = Menu;
			if (menu != null && !GameSceneManager.IsFirstPersonSceneEscapeMenu)
				menu.ToggleInventory(tab);
		}

		public static void ToggleDevMenu()
		{
			InGameMenu menu = Menu;
			if (menu != null)
				menu.ToggleDevMenu();
		}

		/// <summary>
		/// The escape menu, when open, steps back first. Otherwise the in-game menu may consume the
		/// key (closing chat or popups); only then does escape open the escape menu.
		/// </summary>
		public static void OnEscape()
		{
			if (GameSceneManager.IsFirstPersonSceneEscapeMenu)
			{
				EscapeMenu.ManagementObject.OnEscape();
				return;
			}

			InGameMenu menu = Menu;
			if (menu != null && menu.OnEscape())
				return;

			if (GameSceneManager.TryLoadSceneHelper(GameSceneManager.EScene.EscapeMenu))
				CursorWrapper.Unlock();
		}
	}
}
