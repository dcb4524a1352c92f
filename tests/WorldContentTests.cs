using System;
using System.IO;
using System.Linq;
using System.Reflection;
using ColonySurvival.Client.UI.Ingame;
using Scenes.ConnectionScreen;
using Shared;
using Shared.Networking;
using Shared.Options;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Welremex;
using Welremex.UI.Localization;
using Xunit;
using static ConnectionTests;

/// <summary>
/// What the server stand-in sends at loading and keeps of its world, through the in-game and main menu code that
/// uses it.
/// </summary>
public class WorldContentTests
{
	[Fact]
	public void RecipesAndNPCTypesFromTheServerFillTheCraftingMenusAndResearchUnlocksARecipe()
	{
		Play(new NewWorldOptions { WorldName = "crafting", Seed = "crafting" }, null, () =>
		{
			Assert.Equal(new[] { "grass", "stone", "stonefromgrass" }, Crafting.PlayerRecipes.Select(key => Crafting.All[key].Name));
			// The player's colony, with 5 dirt and 2 grass in stock, and a research that unlocks recipe 3.
			ushort dirt = ItemTypes.GetType("dirt").ItemIndex, grass = ItemTypes.GetType("grass").ItemIndex;
			Receive(ClientMessageType.ScienceData, b =>
			{
				using ByteBuilder science = ByteBuilder.Get();
				science.WriteVariable(1); // one researchable: key 1, no dependencies, no icon, no conditions
				science.WriteVariable(1);
				science.Write("science.stone");
				science.Write(0f);
				science.WriteVariable(0);
				science.WriteVariable(0);
				science.Write((byte)Client.EConditionMessageType.Done);
				science.WriteVariable(2);
				science.Write((byte)ScienceUnlockClient.EType.Recipe);
				science.WriteVariable(3);
				science.Write((byte)ScienceUnlockClient.EType.Recipe);
				science.WriteVariable(7);
				b.WriteCompressed(science);
			});
			void Group(ByteBuilder b, int completed)
			{
				b.WriteVariable(1); // colony 1
				b.WriteVariable(1);
				b.WriteVariable(100L); // points, cap
				b.WriteVariable(1000L);
				for (int i = 0; i < 6; i++)
				{
					b.WriteVariable(0);
				}
				b.WriteVariable(2);
				b.WriteVariable(dirt);
				b.WriteVariable(5);
				b.WriteVariable(grass);
				b.WriteVariable(2);
				b.WriteVariable(2); // science mask: research 1 visible
				b.Write(false);
				b.Write(true);
				b.WriteVariable(completed);
				if (completed > 0)
				{
					b.WriteVariable(1);
				}
			}
			Receive(ClientMessageType.ColonyData, b =>
			{
				b.WriteVariable(8); // everything: group 1, colony 1 (active)
				b.WriteVariable(1);
				b.WriteVariable(1);
				Group(b, 0);
				b.WriteVariable(1);
				b.WriteVariable(1);
				b.Write("Home");
				b.WriteVariable(1);
				b.Write(true);
				b.WriteVariable(0L);
				for (int i = 0; i < 3; i++) // beds, NPCs, unemployed
				{
					b.WriteVariable(0);
				}
				b.Write(0f);
				b.Write(false);
				b.WriteVariable(0);
				b.WriteVariable(1);
			});

			// The crafting tab: grass is craftable, stone (8 dirt) greyed out, the locked recipe hidden.
			var slot = new GameObject("Slot", typeof(RawImage), typeof(StockpileItem));
			new GameObject("Amount", typeof(Text)).transform.SetParent(slot.transform);
			var crafting = SceneObject<InventoryCraftingMenu>(("prototype", slot));
			crafting.gameObject.SetActive(true);
			crafting.SetActive(true);
			StockpileItem[] Shown(string list) => ((RectTransform)typeof(InventoryCraftingMenu).GetField(list, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(crafting))
				.GetComponentsInChildren<StockpileItem>();
			string[] Names(string list) => Shown(list).Select(item => ((InventoryCraftingMenu.CraftingObject)item.Payload).GetRecipe().Name).ToArray();
			Assert.Equal(new[] { "grass" }, Names("activeCraftParent"));
			Assert.Equal(new[] { "stone" }, Names("inactiveCraftParent"));
			Assert.False(InventoryStockpileMenu.OnClickCrafting(Crafting.All[new RecipeKey(2)], false, false));
			Shown("activeCraftParent")[0].OnPointerClick(new PointerEventData(null) { button = PointerEventData.InputButton.Left });
			Assert.Equal((grass, 1), (GameManager.WorldContext.InventoryDraggedItem.Type, GameManager.WorldContext.InventoryDraggedItem.Amount));
			Assert.Equal(3, GameManager.WorldContext.GetActiveGroup().Stockpile.GetAmount(dirt));
			GameManager.WorldContext.SetGrabbedItems(default);

			// The crafting limits of the crafter's area: the server answers with its settings, the popup shows its recipe, not
			// the locked one.
			var limits = SceneObject<PopupCraftingLimit>(("ItemPrototype", SceneObject<PopupCraftingLimitItem>().gameObject),
				("ToolsUISubMenu", SceneObject<PopupCraftingLimitToolsUI>()), ("HeaderText", SceneObject<LocalizedText>()));
			limits.CraftingButtonColorHighlighted = Color.green;
			limits.CraftingConfigButtons = Enumerable.Range(0, 5).Select(i =>
			{
				var button = new GameObject("Config" + i).AddComponent<Button>();
				button.transform.SetParent(limits.transform);
				button.onClick.AddListener(() => limits.SetCraftingConfigIndex(i));
				return button;
			}).ToArray();
			PopupCraftingLimit.SetDesiredData(1, 1, 1);
			Assert.True(limits.TrySetPopupState(true));
			Assert.True(FramesUntil(() => limits.MenuMain.activeSelf, 10));
			string[] Limited() => limits.ViewContentParent.GetComponentsInChildren<PopupCraftingLimitItem>().Select(item => item.Recipe.Name).ToArray();
			Assert.Equal(new[] { "crafter.grass" }, Limited());
			Assert.Equal("npcs.crafter", limits.HeaderText.KeyPhrase);

			// Completing the research unlocks recipe 3, which the 2 grass in stock make craftable, and the crafter's recipe 7.
			Receive(ClientMessageType.ColonyData, b =>
			{
				b.WriteVariable(1);
				b.WriteVariable(1);
				Group(b, 1);
			});
			Assert.Contains(new RecipeKey(3), Crafting.Unlocked);
			crafting.SetActive(true);
			Assert.Equal(new[] { "grass", "stonefromgrass" }, Names("activeCraftParent"));
			Assert.True(FramesUntil(() => Limited().Length == 2, 5), "the crafting limits still hide the unlocked recipe");
			Assert.Equal(new[] { "crafter.grass", "crafter.stone" }, Limited());
			// Opened again with the reply still stored, the popup shows it at once.
			limits.TrySetPopupState(false);
			limits.TrySetPopupState(true);
			EngineLoop.Frame();
			Assert.True(limits.MenuMain.activeSelf, "the reopened popup still waits for a reply");

			// The merchant buys stone for 10 points and sells dirt for 1.
			var merchant = SceneObject<PopupMerchantUI>(("RecipeIconPrototype", SceneObject<PopupMerchantUIEntry>().gameObject), ("SelectedRecipeIcon", SceneObject<PopupMerchantUIEntry>()));
			Assert.True(merchant.TrySetPopupState(true));
			Assert.Equal("<color=#ffb400>10p</color>", Assert.Single(merchant.BuyContentParent.GetComponentsInChildren<PopupMerchantUIEntry>()).CostText.text);
			Assert.Equal("<color=#ffb400>1p</color>", Assert.Single(merchant.SellContentParent.GetComponentsInChildren<PopupMerchantUIEntry>()).CostText.text);

			// Each of the five config buttons selects its group, which the popup highlights, and nothing throws.
			int thrown = 0;
			UnityEngine.Application.LogCallback count = (text, stack, type) => thrown += type == LogType.Exception ? 1 : 0;
			UnityEngine.Application.logMessageReceived += count;
			foreach (Button button in limits.CraftingConfigButtons)
			{
				button.OnPointerClick(new PointerEventData(null) { button = PointerEventData.InputButton.Left });
				EngineLoop.Frame();
				Assert.Equal(new[] { button }, limits.CraftingConfigButtons.Where(b => b.colors.normalColor == Color.green));
			}
			UnityEngine.Application.logMessageReceived -= count;
			Assert.Equal(0, thrown);
			foreach (Component ui in new Component[] { crafting, merchant, limits })
			{
				UnityEngine.Object.DestroyImmediate(ui.gameObject);
			}
		});
		Assert.Contains("ItemManagement MadeRecipe: recipe 1", File.ReadAllText(LastServerLog()));
	}

	[Fact]
	public void AWorldLoadedAgainHasTheTerrainOfItsSeed()
	{
		// The new-world menu writes the world's config before the server starts.
		new WorldConfigFile().Serialize(null, "gamedata/savegames/reloaded", true);
		float surface = 0;
		Play(new NewWorldOptions { WorldName = "reloaded", Seed = "4242" }, null, () => surface = ClientWrapper.ReceivedPosition.Value.y);
		Play(null, new LoadWorldOptions { WorldName = "reloaded" }, () => Assert.Equal(surface, ClientWrapper.ReceivedPosition.Value.y));
	}

	/// <summary>
	/// Plays a world on the server stand-in from the main menu to the FirstPerson scene and back until the server exits.
	/// </summary>
	static void Play(NewWorldOptions newOptions, LoadWorldOptions loadOptions, Action inWorld)
	{
		StartGameAtMainMenu();
		GameManager.QueuedNewOptions = newOptions;
		GameManager.QueuedLoadOptions = loadOptions;
		GameManager.QueuedHostOptions = new HostingSettingsData();
		GameManager.StartNetworking(EConnectionType.Singleplayer);
		CreatePlayer(EnterWorld());
		try
		{
			inWorld();
		}
		finally
		{
			ReloadToMainMenuCleanly();
		}
	}

	static void Receive(ClientMessageType type, Action<ByteBuilder> write) => Process(b =>
	{
		b.Write(type);
		write(b);
	});

	/// <summary>
	/// A component on a new inactive object, as a scene holds it before Awake: the given inspector fields set, every
	/// other unset field of an object or engine component type holding a new child object, arrays empty.
	/// </summary>
	static T SceneObject<T>(params (string name, object value)[] set) where T : Component
	{
		var go = new GameObject(typeof(T).Name);
		go.SetActive(false);
		T component = go.AddComponent<T>();
		foreach (FieldInfo field in typeof(T).GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
		{
			Type type = field.FieldType;
			object value = set.FirstOrDefault(s => s.name == field.Name).value;
			if (value != null)
			{
				Transform given = value is GameObject o ? o.transform : ((Component)value).transform;
				if (given.parent == null)
				{
					given.SetParent(go.transform);
				}
			}
			else if (field.GetValue(component) != null || !field.IsPublic && !field.IsDefined(typeof(SerializeField)))
			{
				continue;
			}
			else if (type.IsArray)
			{
				value = Array.CreateInstance(type.GetElementType(), 0);
			}
			else if (type == typeof(GameObject) || typeof(Component).IsAssignableFrom(type) && !type.IsAbstract && type.Assembly != typeof(GameManager).Assembly)
			{
				var child = new GameObject(field.Name);
				child.transform.SetParent(go.transform);
				value = type == typeof(GameObject) ? child : child.AddComponent(type);
			}
			field.SetValue(component, value);
		}
		return component;
	}
}
