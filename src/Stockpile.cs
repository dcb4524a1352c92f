/*
 * Holds item counts keyed by item type in a list kept ordered by SpotSorter. DataVersion is bumped
 * on each change so readers can tell when to refresh. Add and Remove adjust single entries, while
 * LoadFromBytes replaces the contents from a packet. Entries are zeroed rather than removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Welremex;

public class Stockpile {
  /// <summary>
  /// Scratch list for LoadFromBytes; it keeps its keys between loads and uses no custom comparer.
  /// </summary>
  private readonly Welremex.Collections.SortedList<ushort, int> newSpots = new Welremex.Collections.SortedList<ushort, int>(100, null);

  public Stockpile() {
    this.DataVersion = -1;
  }

  public int DataVersion { get; private set; }

  public void Reset() {
    this.DataVersion++;
    this.Spots.Clear();
    this.newSpots.Clear();
  }

  public static int SpotSorter(InventoryItem a, InventoryItem b) {
    return Stockpile.SpotSorter(a.Type, b.Type);
  }

  public void Add(InventoryItem toAdd) {
    // Type 0 and non-positive amounts are ignored without bumping DataVersion.
    if (toAdd.Type == 0 || toAdd.Amount <= 0) {
      return;
    }

    int index;
    // When the type is absent, index is the insertion point, which Add reuses to keep Spots
    // sorted.
    if (this.Spots.Contains(toAdd.Type, out index)) {
      this.Spots.SetValueAtIndex(index, this.Spots.GetValueAtIndex(index) + toAdd.Amount);
    } else {
      this.Spots.Add(toAdd.Type, toAdd.Amount, index);
    }

    this.DataVersion++;
  }

  public void Remove(InventoryItem item) {
    if (item.Type == 0 || item.Amount <= 0) {
      return;
    }

    int index;
    if (this.Spots.Contains(item.Type, out index)) {
      int currentAmount = this.Spots.GetValueAtIndex(index);
      // Clamps at zero and leaves the entry in place. An absent type changes nothing, yet
      // DataVersion still increments.
      this.Spots.SetValueAtIndex(index, Welremex.Math.Max(0, currentAmount - item.Amount));
    }

    this.DataVersion++;
  }

  public int GetAmount(ushort type) {
    int result = 0;
    if (this.Spots.TryGetValue(type, out result)) {
      return result;
    }
    return 0;
  }

  public bool TryGetAmount(ushort type, out int amount) {
    return this.Spots.TryGetValue(type, out amount);
  }

  public bool Contains(List<InventoryItem> requirements) {
    int i = 0;
    // An empty list passes, and a missing type counts as 0.
    while (i < requirements.Count) {
      InventoryItem inventoryItem = requirements[i];
      if (this.GetAmount(inventoryItem.Type) < inventoryItem.Amount) {
	return false;
      }
      i++;
    }
    return true;
  }

  public bool Contains(InventoryItem item) {
    return this.GetAmount(item.Type) >= item.Amount;
  }

  public InventoryItem GetAt(int index) {
    return new InventoryItem(this.Spots.GetKeyAtIndex(index), this.Spots.GetValueAtIndex(index));
  }

  public void LoadFromBytes(ByteReader data, int size) {
    // Zeroing first means a type from an earlier load that is missing from this one ends at 0 when
    // copied back.
    for (int i = 0; i < this.newSpots.Count; i++) {
      this.newSpots.SetValueAtIndex(i, 0);
    }

    for (int i = 0; i < size; i++) {
      this.newSpots[data.ReadVariableUShort()] = (int)data.ReadVariableUInt();
    }
    for (int i = 0; i < this.newSpots.Count; i++) {
      this.Spots[this.newSpots.GetKeyAtIndex(i)] = this.newSpots.GetValueAtIndex(i);
    }
    // Types in Spots that no load has ever seen, such as those added through Add, are zeroed too.
    for (int i = 0; i < this.Spots.Count; i++) {
      ushort keyAtIndex = this.Spots.GetKeyAtIndex(i);
      int amount = this.Spots.GetValueAtIndex(i);
      if (!this.newSpots.TryGetValue(keyAtIndex, out amount)) {
	this.Spots.SetValueAtIndex(i, 0);
      }
    }

    this.DataVersion++;
  }

  public int SpotCount {
    get {
      return this.Spots.Count;
    }
  }

  public long TotalMeals {
    get {
      // Sums, as a long, the amounts of types that are worth meal points.
      return this.Spots.Sum((KeyValuePair<ushort, int> pair) => ItemTypes.GetType(pair.Key).ColonyPointsMeal > 0 ? pair.Value : 0L);
    }
  }

  public Welremex.Collections.SortedList<ushort, int> Spots { get; } = new Welremex.Collections.SortedList<ushort, int>(100, SpotSorter);

  public static int SpotSorter(ushort a, ushort b) {
    if (a == b) {
      return 0;
    }

    ItemTypes.ItemType type = ItemTypes.GetType(a);
    ItemTypes.ItemType otherType = ItemTypes.GetType(b);
    // Compares categories level by level: first by position in PreferredCategories (unlisted ones
    // rank after all listed ones), then by string. An item whose list runs out first sorts
    // earlier, unless the other's next category is preferred. For example, a 'job' item precedes a
    // 'food' item.
    for (int i = 0; ; i++) {
      string category = GetCategory(type, i);
      string otherCategory = GetCategory(otherType, i);
      int categoryComparison = GetPreferredIndex(category).CompareTo(GetPreferredIndex(otherCategory));
      if (categoryComparison != 0) {
	return categoryComparison;
      }
      if (category == null) {
	if (otherCategory == null) {
	  break;
	}
	return -1;
      }
      categoryComparison = category.CompareTo(otherCategory);
      if (categoryComparison != 0) {
	return categoryComparison;
      }
    }

    // Ties fall back to meal points, then the localized name, then the raw type ID, so two
    // distinct types never compare equal.
    int mealComparison = type.ColonyPointsMeal.CompareTo(otherType.ColonyPointsMeal);
    if (mealComparison != 0) {
      return mealComparison;
    }

    int nameComparison = Welremex.UI.Localization.Locale.GetTypeTranslation(type).CompareTo(Welremex.UI.Localization.Locale.GetTypeTranslation(otherType));
    if (nameComparison != 0) {
      return nameComparison;
    }

    return a.CompareTo(b);
  }

  private static int GetPreferredIndex(string cat) {
    if (cat != null) {
      for (int i = 0; i < Stockpile.PreferredCategories.Length; i++) {
	if (cat == Stockpile.PreferredCategories[i]) {
	  return i;
	}
      }
    }
    return int.MaxValue;
  }

  private static string GetCategory(ItemTypes.ItemType type, int index) {
    if (type.Categories == null) {
      return null;
    }
    if (type.Categories.Count <= index) {
      return null;
    }
    return type.Categories[index];
  }

  private static string[] PreferredCategories = new string[] {
    "essential",
    "job",
    "defense",
    "consumables",
    "food",
    "texres",
    "ingredient",
    "decorative",
    "trap",
    "guard",
    "weapon",
    "ammo"
  };
}
