/*
 * Builds the in-game menu with its popups as children and opens and closes them by name through
 * ManagementObject. It checks the crosshair, the inventory bar, the menu flag and the area popup's
 * text. The second test raises an input action and checks that InputBehaviour sees it only while
 * the Player map is on.
 */
using System.Reflection;
using Client.UI.Ingame;
using ColonySurvival.Client.Scenes.Ingame.FirstPerson;
using ColonySurvival.Client.UI.Ingame;
using InputIcons;
using Shared;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using Welremex.AI.Areas;
using Xunit;

public class InGameTests
{
	[Fact]
	public void PopupsOpenOnTheLiveMenuAndCloseUnlessOneRefuses()
	{
		// The start, which loads the locale the popups' texts come from.
		ConnectionTests.StartGameAtMainMenu();
		// As the FirstPerson scene holds it: popups as children, loaded inactive, Awake after the fields are set.
		var root = new GameObject("InGameMenu");
		// Inactive until the popups and private fields are in place, so Awake finds them all.
		root.SetActive(false);
		var menu = root.AddComponent<InGameMenu>();
		GameObject Child(string name, bool active)
		{
			var go = new GameObject(name);
			go.transform.SetParent(root.transform);
			go.SetActive(active);
			return go;
		}
		// The hover starts active; the inventory and the popups start inactive until they are
		// opened.
		Child("Hover", true).AddComponent<InventoryHover>();
		Child("Inventory", false).AddComponent<InventoryMenu>();
		var bar = Child("InventoryBar", false).AddComponent<InventoryBar>();
		var removal = Child("Removal", false).AddComponent<SpecialBlockRemoval>();
		var death = Child("Death", false).AddComponent<PopupDeath>();
		var areaPopup = Child("AreaSelection", false).AddComponent<PopupAreaSelection>();
		areaPopup.TextField = Child("AreaText", true).AddComponent<TextMeshProUGUI>();
		var crosshair = Child("Crosshair", true);
		const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
		// These private fields are set by reflection before activation.
		typeof(InGameMenu).GetField("crosshair", Private).SetValue(menu, crosshair);
		typeof(InGameMenu).GetField("sizeOverlay", Private).SetValue(menu, Child("Size", false).AddComponent<SelectionSizeOverlay>());
		root.SetActive(true);
		try
		{
			// Popups are opened by name.
			ManagementObject.ActivatePopup("SpecialBlockRemoval");
			Assert.True(removal.gameObject.activeSelf && ManagementObject.IsMenu);
			Assert.False(crosshair.activeSelf);
			// ClosePopup returns true once the popup has closed, after which the crosshair and the
			// inventory bar show again.
			Assert.True(ManagementObject.ClosePopup(false));
			Assert.False(removal.gameObject.activeSelf || ManagementObject.IsMenu);
			Assert.True(crosshair.activeSelf && bar.gameObject.activeSelf);
			// A 5 x 5 area made without an NPC type shows its description and size, and no worker.
			PopupAreaSelection.SetArea(new Area(0, new Welremex.BoundsInt(new Welremex.Vector3Int(0, 0, 0), new Welremex.Vector3Int(4, 0, 4)), EAreaMeshType.AutoSelect, EServerAreaType.Job, false, true, Color.green));
			ManagementObject.ActivatePopup("AreaSelection");
			// Bounds from 0 to 4 inclusive on x and z give 5 x 5. The text has two non-empty
			// lines, the description and the size, and no worker line.
			Assert.Equal(2, areaPopup.TextField.text.Split('\n', System.StringSplitOptions.RemoveEmptyEntries).Length);
			Assert.Contains("5 x 5", areaPopup.TextField.text);
			Assert.True(ManagementObject.ClosePopup(false));
			// The death popup refuses to close: the menu stays open.
			ManagementObject.ActivatePopup("Death");
			// Here ClosePopup returns false and leaves the death popup open.
			Assert.False(ManagementObject.ClosePopup(false));
			Assert.True(death.gameObject.activeSelf && ManagementObject.IsMenu);
		}
		finally
		{
			Object.DestroyImmediate(root);
		}
		// Destroying the menu clears its instance, so later tests start without one.
		Assert.False(InGameMenu.HasInstance);
	}

	[Fact]
	public void RaisedActionsReachInputBehaviourThroughTheGeneratedWrapperWhileTheirMapIsOn()
	{
		var go = new GameObject("Input");
		// Inactive so that both components are in place before either wakes.
		go.SetActive(false);
		go.AddComponent<PlayerInput>();
		var input = go.AddComponent<InputBehaviour>();
		// Set before activation so InputBehaviour has it when it wakes.
		input.InputIconsSO = new InputIconsManagerSO();
		go.SetActive(true);
		// The action raised below, taken from the Player map of the PlayerInput's actions.
		InputAction sprint = go.GetComponent<PlayerInput>().actions.FindActionMap("Player").FindAction("Sprint");
		try
		{
			// Raise returns true when the action is delivered, here through the wrapper to
			// InputBehaviour.
			Assert.True(sprint.Raise(InputActionPhase.Performed));
			Assert.True(InputBehaviour.IsSprintHeld);
			sprint.Raise(InputActionPhase.Canceled);
			Assert.False(InputBehaviour.IsSprintHeld);
			// Menus switch to the UI map, which turns the Player map off.
			InputBehaviour.SetMapping(true);
			// With the Player map off, the raise is not delivered and the held state stays false.
			Assert.False(sprint.Raise(InputActionPhase.Performed));
			Assert.False(InputBehaviour.IsSprintHeld);
		}
		finally
		{
			// Switches back to the Player map so later tests start there.
			InputBehaviour.SetMapping(false);
			Object.DestroyImmediate(go);
		}
	}
}
