/*
 * Tests UI components on hand-built GameObjects with no scene. One test checks that a PipSlider's
 * submit action toggles between navigating and stepping its value. One checks that the mouse
 * settings page writes SavedVariables as its controls change and shows the saved values on
 * reopening. One checks that the language, video, credits and changelog pages read the shipped
 * gamedata files. Each test destroys its objects and restores any file it changed, then reloads
 * SavedVariables so later tests start from disk.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using Assets.Scripts.UI.Elements;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;
using Welremex.UI.Localization;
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
		// With maxValue 50 and the default minimum of 0, one step is 50 / 10 = 5.
		var slider = new GameObject("Slider", typeof(RectTransform)).AddComponent<PipSlider>();
		slider.maxValue = 50f;
		var below = new GameObject("Below", typeof(RectTransform)).AddComponent<PipButton>();
		// Placed 300 units below the slider so a Down move has a target to navigate to.
		below.transform.position = new Vector3(0f, -300f, 0f);
		// Sends a move event to whatever is selected at the time, the same event the input module
		// would raise.
		void Move(MoveDirection dir) => ExecuteEvents.Execute(system.currentSelectedGameObject, new AxisEventData(system) { moveDir = dir }, ExecuteEvents.moveHandler);
		try
		{
			system.SetSelectedGameObject(slider.gameObject);
			// The first submit switches the selected slider into edit mode.
			module.submit.action.Raise(InputActionPhase.Performed);
			// Edit mode: moves along the axis step by a tenth of the range; across it nothing happens.
			Move(MoveDirection.Right);
			Move(MoveDirection.Down);
			Assert.Equal(5f, slider.value);
			Assert.Same(slider.gameObject, system.currentSelectedGameObject);
			// A second submit returns it to navigation: Left leaves the value at 5, and Down moves
			// the selection to Below.
			module.submit.action.Raise(InputActionPhase.Performed);
			Move(MoveDirection.Left);
			Move(MoveDirection.Down);
			Assert.Equal(5f, slider.value);
			Assert.Same(below.gameObject, system.currentSelectedGameObject);
			// A new selection starts in navigation mode, whatever it was left in.
			system.SetSelectedGameObject(slider.gameObject);
			// Edit mode is entered here and then dropped by the reselection below, so the Right
			// move after it changes nothing.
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
		// The page starts inactive; tab.SetActive(true) is what shows it and fills the controls
		// from the saved values.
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
			// Setting value notifies the listeners, so each change is saved straight away; a
			// slider at 0.5 is stored as 0.25, read back here from disk.
			tab.uiMouseSensitivity.value = 0.5f;
			tab.uiMouseSensitivityInvertY.isOn = true;
			Assert.Equal(0.25f, SavedVariables.Reload().MouseSensitivity, 5);
			Assert.True(SavedVariables.Get.MouseInvertY);
			// This changes only the control without saving. Reopening the page below puts the
			// slider back to the saved value, shown again as 0.5.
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
			// Removes the save file the listeners wrote, and the reload below sets SavedVariables
			// back to the state on disk.
			File.Delete("gamedata/savegames/client.json");
			SavedVariables.Reload();
		}
	}

	[Fact]
	public void LanguagePageCreditsAndChangelogShowTheShippedGamedata()
	{
		// The first scene's Locale, as the start creates it; this test runs without the start.
		var locale = new GameObject("Locale").AddComponent<Locale>();
		// Pages start inactive, so each component's activation code runs only when the test
		// activates it.
		GameObject Page(string name)
		{
			var go = new GameObject(name);
			go.SetActive(false);
			return go;
		}
		var languagePage = Page("Language");
		var language = languagePage.AddComponent<SettingsLanguage>();
		var dropdown = new GameObject("Languages").AddComponent<Dropdown>();
		// The private languages field is set through reflection because the test has no scene to
		// wire it.
		typeof(SettingsLanguage).GetField("languages", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(language, dropdown);
		language.coverageText = new GameObject("Coverage").AddComponent<TextMeshProUGUI>();
		var creditsPage = Page("Credits");
		var image = new GameObject("Image").AddComponent<RawImage>();
		typeof(CreditsMenuManager).GetField("image", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(creditsPage.AddComponent<CreditsMenuManager>(), image);
		ChangelogMenuManager Changelog()
		{
			var menu = Page("Changelog").AddComponent<ChangelogMenuManager>();
			menu.changelogText = menu.gameObject.AddComponent<TextMeshProUGUI>();
			return menu;
		}
		var changelog = Changelog();
		// Trimmed so surrounding whitespace in the changelog text doesn't affect the comparisons.
		string Shown() => changelog.changelogText.text.Trim();
		// Kept so the finally block can restore the shipped index after the test overwrites it.
		string index = File.ReadAllText("gamedata/changelogs/index.json");
		var video = Page("Video").AddComponent<SettingsVideo>();
		video.UIScale = new GameObject("UIScale").AddComponent<TMP_Dropdown>();
		var refresh = new RefreshRate { numerator = 60, denominator = 1 };
		try
		{
			// Another language was saved; the user picks en-US and applies it.
			SavedVariables.Get.Localization = "xx-XX";
			SavedVariables.Get.Serialize();
			language.SetActive(true);
			Assert.Equal(new[] { "en-US" }, dropdown.options.Select(o => o.text));
			language.SetIndex(dropdown.value);
			language.InstanceApply();
			Assert.Equal("en-US", SavedVariables.Reload().Localization);
			Assert.Equal("Translated: 100%", language.coverageText.text);

			// The video page on a screen large enough for every UI scale: each option reads as a percentage.
			Screen.SetResolution(8192, 5760, FullScreenMode.Windowed, refresh);
			video.SetActive(true);
			Assert.Equal(UIScaling.RATIOS.Select(r => r + "%"), video.UIScale.options.Select(o => o.text));

			creditsPage.SetActive(true);
			// Activating the credits page loads its texture into the image.
			Assert.NotNull(image.texture);

			// As VersionTrackerClient queues it after an update.
			ChangelogMenuManager.QueuedLog = "0.9.0.0";
			// Activation shows the queued version and clears QueuedLog, so the same log is not
			// shown twice.
			changelog.gameObject.SetActive(true);
			Assert.Equal("Version 0.9.0.0", Shown());
			Assert.Null(ChangelogMenuManager.QueuedLog);
			changelog.IncreaseIndex();
			Assert.Equal("Version 0.10.0.0", Shown());
			changelog.DecreaseIndex();
			changelog.DecreaseIndex();
			changelog.DecreaseIndex();
			Assert.Equal("Version 0.7.0.0", Shown());
			// A fresh menu over a one-entry index shows that entry.
			File.WriteAllText("gamedata/changelogs/index.json", "[\"0.11.0.6\"]");
			// The old menu is destroyed and a new one built, so what the new menu shows comes from
			// the one-entry index.
			Object.DestroyImmediate(changelog.gameObject);
			changelog = Changelog();
			changelog.gameObject.SetActive(true);
			Assert.Equal("Version 0.11.0.6", Shown());
		}
		finally
		{
			foreach (var c in new Component[] { locale, dropdown, language.coverageText, image, changelog, video.UIScale, video })
				Object.DestroyImmediate(c.gameObject);
			Object.DestroyImmediate(languagePage);
			Object.DestroyImmediate(creditsPage);
			// Restores a 1920 by 1080 window after the large resolution set above.
			Screen.SetResolution(1920, 1080, FullScreenMode.Windowed, refresh);
			File.WriteAllText("gamedata/changelogs/index.json", index);
			File.Delete("gamedata/savegames/client.json");
			SavedVariables.Reload();
		}
	}
}
