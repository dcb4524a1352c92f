// Stands in for the engine's loading of the first scene: the objects GameManager's start reads, their fields set before Awake.
using UnityEngine;
using UnityEngine.UI;
using Welremex.UI;

public static class PlayerStart
{
	/// <summary>Creates the start-up scene's GameManager and its DevConsole, wakes them as the engine does, and returns the GameManager.</summary>
	public static GameManager Boot()
	{
		Prefabs.Register();
		GameObject consoleObject = Create("DevConsole", null);
		GameObject canvas = Create("ConsoleCanvas", consoleObject);
		GameObject textParent = Create("TextParent", canvas);
		GameObject prototype = Create("Prototype", textParent);
		prototype.AddComponent<TMPro.TextMeshProUGUI>();
		prototype.SetActive(false);
		textParent.AddComponent<ScrollRect>().content = Create("Content", textParent).GetComponent<RectTransform>();
		PooledScrollRectText text = textParent.AddComponent<PooledScrollRectText>();
		text.Prototype = prototype;
		DevConsole console = consoleObject.AddComponent<DevConsole>();
		console.ConsoleCanvas = canvas.AddComponent<Canvas>();
		console.TextParent = text;

		GameObject managerObject = Create("GameManager", null);
		GameManager manager = managerObject.AddComponent<GameManager>();
		manager.Console = console;
		consoleObject.SetActive(true);
		managerObject.SetActive(true);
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
