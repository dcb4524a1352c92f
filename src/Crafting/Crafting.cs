using System;
using System.Collections.Generic;
using System.Text;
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

		public bool HasRequirements => Requirements.Count > 0;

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
