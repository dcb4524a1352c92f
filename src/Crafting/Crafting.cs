using System;
using System.Collections.Generic;
using System.Text;
using ColonySurvival.Client.UI.Ingame;
using Shared;
using Welremex.UI.Localization;

/// <summary>
/// The recipes the client knows, by key, and the lists the crafting menus show: player recipes, point (merchant)
/// recipes, recipes limited per NPC type, and the unlocked ones.
/// </summary>
public static class Crafting
{
	public static Dictionary<RecipeKey, Recipe> All = new Dictionary<RecipeKey, Recipe>();
	public static List<RecipeKey> PlayerRecipes = new List<RecipeKey>();
	public static List<RecipeKey> PointRecipes = new List<RecipeKey>();
	public static Dictionary<ushort, Welremex.Collections.SortedSet<RecipeKey>> NPCLimitRecipes = new Dictionary<ushort, Welremex.Collections.SortedSet<RecipeKey>>();
	public static HashSet<RecipeKey> Unlocked = new HashSet<RecipeKey>();

	public class Recipe
	{
		public RecipeKey Key { get; set; }
		public string Name { get; set; }
		public List<InventoryItem> Requirements { get; set; } = new List<InventoryItem>();
		public List<ItemTypes.ItemTypeDrops> Results { get; set; } = new List<ItemTypes.ItemTypeDrops>();
		/// <summary>
		/// Crafting time in seconds.
		/// </summary>
		public float Cooldown { get; set; }
		public float SortWeight { get; set; }
		public int RequiredResearchCount { get; set; }
		/// <summary>
		/// Crafting limit and priority a job uses until the player sets its own.
		/// </summary>
		public int DefaultResultLimit { get; set; }
		public int DefaultPriority { get; set; }

		/// <summary>
		/// Whether the active group's stockpile holds every requirement; a recipe without requirements always has them.
		/// </summary>
		public bool HasRequirements => Requirements.Count == 0 || (GameManager.WorldContext.GetActiveGroup()?.Stockpile.Contains(Requirements) ?? false);

		/// <summary>
		/// Total amount of the type among the requirements.
		/// </summary>
		public bool HasRequirement(ushort type, out int amount)
		{
			amount = 0;
			foreach (InventoryItem item in Requirements)
			{
				amount += item.Type == type ? item.Amount : 0;
			}
			return amount > 0;
		}

		/// <summary>
		/// Total amount of the type among the results.
		/// </summary>
		public bool HasResult(ushort type, out int amount)
		{
			amount = 0;
			foreach (ItemTypes.ItemTypeDrops item in Results)
			{
				amount += item.Type == type ? item.Amount : 0;
			}
			return amount > 0;
		}

		/// <summary>
		/// Takes the requirements for count crafts from the active group's stockpile (the client's copy; the
		/// server takes the real ones).
		/// </summary>
		public void TakeRequirements(int count)
		{
			Stockpile stockpile = GameManager.WorldContext.GetActiveGroup()?.Stockpile;
			if (stockpile == null || count <= 0)
			{
				return;
			}
			foreach (InventoryItem requirement in Requirements)
			{
				stockpile.Remove(requirement * count);
			}
		}

		/// <summary>
		/// Crafts as often as the stockpile allows and the first result's stack size takes; returns that count.
		/// </summary>
		public int TakeRequirementsStacked()
		{
			Stockpile stockpile = GameManager.WorldContext.GetActiveGroup()?.Stockpile;
			if (stockpile == null || Results.Count == 0)
			{
				return 0;
			}
			int count = ItemTypes.GetType(Results[0].Type).MaxStackSize / Math.Max(1, Results[0].Amount);
			foreach (InventoryItem requirement in Requirements)
			{
				count = Math.Min(count, stockpile.GetAmount(requirement.Type) / Math.Max(1, requirement.Amount));
			}
			TakeRequirements(count);
			return count;
		}
	}

	/// <summary>
	/// Replaces the recipes and their lists with the server's, and forgets the unlocks of an earlier world. Wire
	/// form, compressed: the recipe count (var int); per recipe its key (var uint), name, requirements (count, then
	/// type var ushort and amount var int each), results (count, then ItemTypeDrops each), cooldown and sort weight
	/// (f32), required research count, default result limit and default priority (var int); then the player recipes
	/// and the point recipes (count, then keys), and the NPC types with limited recipes (count, then per type its
	/// index var ushort and its keys as above).
	/// </summary>
	public static void ReadRecipes(Welremex.ByteReader compressed)
	{
		using Welremex.ByteReader reader = compressed.ReadCompressed();
		List<RecipeKey> ReadKeys()
		{
			var keys = new List<RecipeKey>();
			for (int count = reader.ReadVariableInt(); count > 0; count--)
			{
				keys.Add(new RecipeKey(reader.ReadVariableUInt()));
			}
			return keys;
		}
		All.Clear();
		for (int count = reader.ReadVariableInt(); count > 0; count--)
		{
			var recipe = new Recipe { Key = new RecipeKey(reader.ReadVariableUInt()), Name = reader.ReadString() };
			for (int items = reader.ReadVariableInt(); items > 0; items--)
			{
				recipe.Requirements.Add(new InventoryItem(reader));
			}
			for (int items = reader.ReadVariableInt(); items > 0; items--)
			{
				recipe.Results.Add(new ItemTypes.ItemTypeDrops(reader));
			}
			recipe.Cooldown = reader.ReadF32();
			recipe.SortWeight = reader.ReadF32();
			recipe.RequiredResearchCount = reader.ReadVariableInt();
			recipe.DefaultResultLimit = reader.ReadVariableInt();
			recipe.DefaultPriority = reader.ReadVariableInt();
			All[recipe.Key] = recipe;
		}
		PlayerRecipes = ReadKeys();
		PointRecipes = ReadKeys();
		NPCLimitRecipes.Clear();
		for (int count = reader.ReadVariableInt(); count > 0; count--)
		{
			var recipes = new Welremex.Collections.SortedSet<RecipeKey>(4, null);
			NPCLimitRecipes[reader.ReadVariableUShort()] = recipes;
			ReadKeys().ForEach(recipes.AddIfUnique);
		}
		Unlocked.Clear();
		InventoryCraftingMenu.SetDirty();
	}

	/// <summary>
	/// Unlocks the recipes that the group's completed researches unlock, as the science data lists them.
	/// </summary>
	public static void UnlockResearched(ColonyGroup group)
	{
		if (GameManager.WorldContext.Science == null)
		{
			return;
		}
		foreach (Client.Science.ScienceKey key in group.ScienceData.Completed)
		{
			foreach (ScienceUnlockClient unlock in GameManager.WorldContext.Science.GetResearchable(key)?.RecipeUnlocks ?? Array.Empty<ScienceUnlockClient>())
			{
				if (unlock.UnlockType == ScienceUnlockClient.EType.Recipe)
				{
					Unlocked.Add(new RecipeKey(unlock.Payload));
				}
			}
		}
	}

	/// <summary>
	/// "2x Name, 1x Other", with the requirements hasItem rejects in red.
	/// </summary>
	public static string GetRequirementsString(List<InventoryItem> requirements, Func<InventoryItem, bool> hasItem)
	{
		var text = new StringBuilder();
		foreach (InventoryItem requirement in requirements)
		{
			if (text.Length > 0)
			{
				text.Append(", ");
			}
			string entry = $"{requirement.Amount}x {Locale.GetTypeTranslation(requirement.Type)}";
			text.Append(hasItem(requirement) ? entry : $"<color=red>{entry}</color>");
		}
		return text.ToString();
	}
}
