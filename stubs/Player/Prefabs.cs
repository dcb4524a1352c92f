// Stands in for the game's own prefabs under Resources: each in its plainest form, with the components and children their users look up, handed out by Resources.Load by name.
using System;
using ColonySurvival.Client.UI.Ingame;
using NetworkUI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static class Prefabs
{
	/// <summary>Builds the prefabs and adds each to Resources under its name.</summary>
	public static void Register()
	{
		Add(Create("NetworkLabel", null, typeof(TextMeshProUGUI)));
		Add(Create("NetworkButton", null, typeof(Image), typeof(Button)));
		GameObject toggle = Create("NetworkToggle", null, typeof(Toggle));
		Create("Background", toggle, typeof(Image));
		Add(toggle);
		GameObject input = Create("NetworkInputfield", null, typeof(Image), typeof(TMP_InputField));
		input.GetComponent<TMP_InputField>().textComponent = Create("Text", input, typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
		Add(input);
		Add(Create("NetworkDropdown", null, typeof(TMP_Dropdown)));
		Add(Create("NetworkSlider", null, typeof(Slider)));
		Add(Create("NetworkBackground", null, typeof(RawImage)));
		GameObject table = Create("NetworkTable", null, typeof(Image), typeof(ScrollRect), typeof(TableMonobehaviour));
		TableMonobehaviour rects = table.GetComponent<TableMonobehaviour>();
		ScrollRect scroll = table.GetComponent<ScrollRect>();
		rects.HeaderRect = (RectTransform)Create("Header", table).transform;
		rects.ViewportRect = scroll.viewport = (RectTransform)Create("Viewport", table).transform;
		rects.ContentRect = scroll.content = (RectTransform)Create("Content", rects.ViewportRect.gameObject).transform;
		Add(table);
		Add(Create("NetworkBodyNamePrefab", null, typeof(Text), typeof(NetworkBodyName)));

		GameObject indicator = new GameObject("NPCIndicator");
		indicator.SetActive(false);
		var quad = new Mesh { name = "NPCIndicator" };
		quad.vertices = new[] { new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f), new Vector3(0.5f, 0.5f, 0f) };
		quad.triangles = new[] { 0, 2, 1, 2, 3, 1 };
		indicator.AddComponent<MeshFilter>().sharedMesh = quad;
		indicator.AddComponent<MeshRenderer>();
		indicator.AddComponent<NPCIndicator>();
		Add(indicator);
		Add(new GameObject("BulletTrailStraight", typeof(LineRenderer)));
		Add(new GameObject("BulletTrailCurved", typeof(TrailRenderer)));
	}

	static void Add(GameObject prefab) => Resources.Add(prefab.name, prefab);

	/// <summary>A UI object: a root is created inactive, so nothing on it wakes before it becomes an asset.</summary>
	static GameObject Create(string name, GameObject parent, params Type[] components)
	{
		var go = new GameObject(name);
		go.SetActive(parent != null);
		go.AddComponent<RectTransform>();
		go.transform.SetParent(parent?.transform, false);
		foreach (Type type in components)
		{
			go.AddComponent(type);
		}
		return go;
	}
}
