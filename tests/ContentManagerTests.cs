/*
 * Builds the content manager's scene by hand, then drives it with call results sent straight to
 * its private handlers by reflection. Scene sets every inspector field while the root is inactive,
 * so the manager wakes only when a test activates it. Answer then hands a finished query or a
 * create result to a handler, as Steam's reply would reach it. The tests check four things: the
 * list fills in query order, picking an entry swaps the list for the editor, a failed create
 * leaves the list showing, and a created item opens the editor.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ColonySurvival.Client.Scenes.MainMenu.Base;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class ContentManagerTests
{
	// As the main menu scene holds them: the content manager closed, its item list with an inactive entry prototype,
	// the editor beside the list, every inspector field set before the first activation.
	static ContentManager Scene()
	{
		// The root stays inactive until every field is set, so Awake and OnEnable see a complete
		// scene only once a test activates it.
		var root = new GameObject("ContentManager");
		root.SetActive(false);
		// Every child gets a RectTransform, which the casts and RectTransform fields below rely
		// on.
		GameObject Child(string name, Transform parent, bool active = true)
		{
			var go = new GameObject(name, typeof(RectTransform));
			go.transform.SetParent(parent);
			go.SetActive(active);
			return go;
		}
		// An entry holds its button first and its label second.
		GameObject Prototype(Transform parent)
		{
			// The prototype stays inactive so that only the copies made from it show.
			var go = Child("Entry", parent, false);
			Child("Button", go.transform).AddComponent<Button>();
			Child("Label", go.transform).AddComponent<TextMeshProUGUI>();
			return go;
		}
		var manager = root.AddComponent<ContentManager>();
		manager.ItemList = Child("ItemList", root.transform);
		manager.ItemListParent = (RectTransform)Child("Items", manager.ItemList.transform).transform;
		manager.ItemPrototype = Prototype(manager.ItemList.transform);
		var editorObject = Child("Editor", root.transform, false);
		var editor = manager.Editor = editorObject.AddComponent<ContentEditor>();
		editor.Manager = manager;
		// Fills each public editor field by its type, skipping the back-reference to the manager.
		// GameObject fields whose names end in Prototype get an entry prototype, and other
		// GameObjects get an inactive child. RectTransform and component fields get an active
		// child of their own. Fields of any other type, such as the back-button array, are set
		// after the loop.
		foreach (FieldInfo field in typeof(ContentEditor).GetFields().Where(f => f.FieldType != typeof(ContentManager)))
		{
			if (field.FieldType == typeof(GameObject))
				field.SetValue(editor, field.Name.EndsWith("Prototype") ? Prototype(editorObject.transform) : Child(field.Name, editorObject.transform, false));
			else if (field.FieldType == typeof(RectTransform))
				field.SetValue(editor, Child(field.Name, editorObject.transform).transform);
			else if (field.FieldType.IsSubclassOf(typeof(Component)))
				field.SetValue(editor, Child(field.Name, editorObject.transform).AddComponent(field.FieldType));
		}
		// Array fields are not handled by the loop, so the back buttons are set here.
		editor.BackButtons = new[] { Child("Back", editorObject.transform).AddComponent<Button>() };
		// This order fixes the indices: None is 0 and World is 6, the value the first test expects
		// after picking the item tagged World.
		editor.ContentTypeDropdown.AddOptions(new List<string> { "None", "Miscellaneous", "Texture Pack", "Item Pack", "Complete Overhaul", "Utilities", "World" });
		return manager;
	}

	/// <summary>
	/// Calls a private call-result handler as Steamworks would, with the result and false for its
	/// I/O-failure flag.
	/// </summary>
	static void Answer(ContentManager manager, string handler, object result) =>
		typeof(ContentManager).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(manager, new[] { result, false });

	[Fact]
	public void OpeningQueriesThePublishedItemsAndTheAnswerListsThemForEditing()
	{
		var manager = Scene();
		try
		{
			// Without Steam the query is sent but never answered: the list stays empty.
			manager.gameObject.SetActive(true);
			Assert.False(manager.Callbacks.QueryResult.IsActive());
			Assert.Equal(0, manager.ItemListParent.childCount);
			// Builds a completed query holding two details; the second has no title.
			SteamUGCQueryCompleted_t result = SteamUGC.CompleteQuery(new[]
			{
				new SteamUGCDetails_t { m_nPublishedFileId = new PublishedFileId_t(7), m_rgchTitle = "Pack", m_rgchTags = "Texture Pack,0.9+" },
				new SteamUGCDetails_t { m_nPublishedFileId = new PublishedFileId_t(8), m_rgchTags = "World,0.9+" }
			});
			Answer(manager, "OnItemsQueried", result);
			Assert.Equal(new ulong[] { 7, 8 }, manager.Items.Select(i => i.m_nPublishedFileId.m_PublishedFileId));
			// The untitled item is listed under the fallback text, and the entries keep the
			// query's order.
			Assert.Equal(new[] { "Pack", "Untitled workshop item" },
				Enumerable.Range(0, 2).Select(i => manager.ItemListParent.GetChild(i).GetComponentInChildren<TextMeshProUGUI>().text));
			// The query is released once read.
			Assert.False(SteamUGC.GetQueryUGCResult(result.m_handle, 0, out _));
			// Picking the second opens the editor on it: its tag selects the world type.
			manager.ItemListParent.GetChild(1).GetComponentInChildren<Button>().OnSubmit(null);
			Assert.True(manager.Editor.gameObject.activeSelf && !manager.ItemList.activeSelf);
			// 6 is World in the options that Scene adds.
			Assert.Equal(6, manager.Editor.ContentTypeDropdown.value);
		}
		finally
		{
			Object.DestroyImmediate(manager.gameObject);
		}
	}

	[Fact]
	public void CreatingWithoutSteamLogsItsFailureAndKeepsTheListWhileACreatedItemOpensTheEditor()
	{
		var manager = Scene();
		var errors = new List<string>();
		// Only errors that mention the workshop are kept, so unrelated log lines cannot break the
		// exact match below.
		Application.LogCallback log = (text, trace, type) => { if (type == LogType.Error && text.Contains("workshop")) errors.Add(text); };
		Application.logMessageReceived += log;
		try
		{
			manager.gameObject.SetActive(true);
			// Without Steam the create fails at once and logs an error instead of throwing.
			manager.CreateItem();
			Assert.Equal(new[] { "Error creating workshop item: Steam is not available" }, errors);
			Assert.True(manager.ItemList.activeSelf && !manager.Editor.gameObject.activeSelf);
			// While the list is showing, escape is allowed.
			Assert.True(manager.AllowsEscape());
			// Steam's answer to a create opens the editor on the new item, which heads the list.
			Answer(manager, "OnItemCreated", new CreateItemResult_t { m_eResult = EResult.k_EResultOK, m_nPublishedFileId = new PublishedFileId_t(9) });
			Assert.True(manager.Editor.gameObject.activeSelf && !manager.ItemList.activeSelf);
			Assert.Equal(9ul, manager.Items[0].m_nPublishedFileId.m_PublishedFileId);
		}
		finally
		{
			// logMessageReceived is static, so the handler must be removed or it would keep
			// collecting during later tests.
			Application.logMessageReceived -= log;
			Object.DestroyImmediate(manager.gameObject);
		}
	}
}
