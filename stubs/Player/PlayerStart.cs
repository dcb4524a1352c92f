// Stands in for the engine's loading of the first scene: the objects the code finds there, their fields set before Awake.
using ColonySurvival.Client;
using InputIcons;
using MelroRia;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Welremex.UI;
using Welremex.UI.Localization;

public static class PlayerStart
{
	/// <summary>
	/// Creates the start-up scene's objects: the GameManager (with its DebugManager and AnimationManager), its DevConsole
	/// and version label, the Locale, the AudioManager and the InputBehaviour; wakes them as the engine does, and returns
	/// the GameManager.
	/// </summary>
	public static GameManager Boot()
	{
		Prefabs.Register();
		GameObject consoleObject = Create("DevConsole", null);
		GameObject canvas = Create("ConsoleCanvas", consoleObject);
		GameObject textParent = Create("TextParent", canvas);
		GameObject prototype = Create("Prototype", textParent);
		prototype.AddComponent<TMPro.TextMeshProUGUI>();
		prototype.SetActive(false);
		ScrollRect scroll = textParent.AddComponent<ScrollRect>();
		scroll.viewport = Create("Viewport", textParent).GetComponent<RectTransform>();
		scroll.content = Create("Content", scroll.viewport.gameObject).GetComponent<RectTransform>();
		PooledScrollRectText text = textParent.AddComponent<PooledScrollRectText>();
		text.Prototype = prototype;
		DevConsole console = consoleObject.AddComponent<DevConsole>();
		console.ConsoleCanvas = canvas.AddComponent<Canvas>();
		console.TextParent = text;
		canvas.AddComponent<UIScaling>();

		GameObject managerObject = Create("GameManager", null);
		GameManager manager = managerObject.AddComponent<GameManager>();
		manager.Console = console;
		GameAssets.Fill(manager);
		managerObject.AddComponent<DebugManager>().enabled = false;
		GameAssets.Fill(managerObject.AddComponent<AnimationManager>());

		GameObject overlay = Create("Canvas", null);
		overlay.AddComponent<Canvas>();
		overlay.AddComponent<UIScaling>();
		GameObject version = Create("VersionText", overlay);
		manager.VersionText = version.AddComponent<TMPro.TextMeshProUGUI>();
		version.SetActive(false);

		GameObject locale = Create("Locale", null);
		locale.AddComponent<Locale>();
		GameObject audio = Create("AudioManager", null);
		GameAssets.Fill(audio.AddComponent<AudioManager>());
		GameObject input = Create("Input", null);
		input.AddComponent<PlayerInput>();
		input.AddComponent<InputBehaviour>().InputIconsSO = new InputIconsManagerSO();

		foreach (GameObject root in new[] { consoleObject, managerObject, overlay, locale, audio, input })
		{
			root.SetActive(true);
		}
		return manager;
	}

	/// <summary>A root is created inactive, so nothing under it wakes before its fields are set; a child is a UI object.</summary>
	static GameObject Create(string name, GameObject parent)
	{
		var go = new GameObject(name);
		if (parent == null)
		{
			go.SetActive(false);
		}
		else
		{
			go.AddComponent<RectTransform>();
			go.transform.SetParent(parent.transform, false);
		}
		return go;
	}
}
