using System.IO;
using Assets.Scripts.UI.Elements;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;
using Welremex.UI.SettingsMenu;
using Xunit;

public class UiTests
{
	[Fact]
	public void PipSliderSubmitSwitchesBetweenNavigatingAndSteppingItsValue()
	{
		var esObject = new GameObject("EventSystem");
		var system = esObject.AddComponent<EventSystem>();
		var module = esObject.AddComponent<InputSystemUIInputModule>();
		var slider = new GameObject("Slider", typeof(RectTransform)).AddComponent<PipSlider>();
		slider.maxValue = 50f;
		var below = new GameObject("Below", typeof(RectTransform)).AddComponent<PipButton>();
		below.transform.position = new Vector3(0f, -300f, 0f);
		void Move(MoveDirection dir) => ExecuteEvents.Execute(system.currentSelectedGameObject, new AxisEventData(system) { moveDir = dir }, ExecuteEvents.moveHandler);
		try
		{
			system.SetSelectedGameObject(slider.gameObject);
			module.submit.action.Raise(InputActionPhase.Performed);
			// Edit mode: moves along the axis step by a tenth of the range; across it nothing happens.
			Move(MoveDirection.Right);
			Move(MoveDirection.Down);
			Assert.Equal(5f, slider.value);
			Assert.Same(slider.gameObject, system.currentSelectedGameObject);
			module.submit.action.Raise(InputActionPhase.Performed);
			Move(MoveDirection.Left);
			Move(MoveDirection.Down);
			Assert.Equal(5f, slider.value);
			Assert.Same(below.gameObject, system.currentSelectedGameObject);
			// A new selection starts in navigation mode, whatever it was left in.
			system.SetSelectedGameObject(slider.gameObject);
			module.submit.action.Raise(InputActionPhase.Performed);
			system.SetSelectedGameObject(below.gameObject);
			system.SetSelectedGameObject(slider.gameObject);
			Move(MoveDirection.Right);
			Assert.Equal(5f, slider.value);
		}
		finally
		{
			Object.DestroyImmediate(below.gameObject);
			Object.DestroyImmediate(slider.gameObject);
			Object.DestroyImmediate(esObject);
		}
	}

	[Fact]
	public void MouseSettingsSaveTheSliderAsTheUserMovesItAndShowItAgain()
	{
		var page = new GameObject("Mouse");
		page.SetActive(false);
		var tab = page.AddComponent<SettingsGameplayMouse>();
		tab.uiMouseSensitivity = new GameObject("Sensitivity").AddComponent<Slider>();
		tab.uiMouseSensitivityInvertY = new GameObject("Invert").AddComponent<Toggle>();
		tab.uiMouseSmoothing = new GameObject("Smoothing").AddComponent<Slider>();
		tab.uiMouseSwapAction = new GameObject("Swap").AddComponent<Toggle>();
		// The scene's listeners.
		tab.uiMouseSensitivity.onValueChanged.AddListener(tab.SetMouseSensitivity);
		tab.uiMouseSensitivityInvertY.onValueChanged.AddListener(tab.SetMouseInvert);
		tab.uiMouseSmoothing.onValueChanged.AddListener(tab.SetMouseSmoothing);
		tab.uiMouseSwapAction.onValueChanged.AddListener(tab.SetSwapAction);
		try
		{
			tab.SetActive(true);
			tab.uiMouseSensitivity.value = 0.5f;
			tab.uiMouseSensitivityInvertY.isOn = true;
			Assert.Equal(0.25f, SavedVariables.Reload().MouseSensitivity, 5);
			Assert.True(SavedVariables.Get.MouseInvertY);
			tab.uiMouseSensitivity.SetValueWithoutNotify(1f);
			tab.SetActive(false);
			tab.SetActive(true);
			Assert.Equal(0.5f, tab.uiMouseSensitivity.value, 5);
		}
		finally
		{
			foreach (var c in new Component[] { tab.uiMouseSensitivity, tab.uiMouseSensitivityInvertY, tab.uiMouseSmoothing, tab.uiMouseSwapAction })
				Object.DestroyImmediate(c.gameObject);
			Object.DestroyImmediate(page);
			File.Delete("gamedata/savegames/client.json");
			SavedVariables.Reload();
		}
	}
}
