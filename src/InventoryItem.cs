using Welremex;

/// <summary>
/// A stack: item type index and amount. Type 0 (air) is the empty stack.
/// </summary>
public struct InventoryItem
{
	public ushort Type;
	public int Amount;

	public static InventoryItem Empty => default(InventoryItem);

	public InventoryItem(ushort type, int amount)
	{
		Type = type;
		Amount = amount;
	}

	/// <summary>
	/// Wire form: type (var ushort), amount (var int).
	/// </summary>
	public InventoryItem(ByteReader reader) : this(reader.ReadVariableUShort(), reader.ReadVariableInt())
	{
	}

	public static InventoryItem operator +(InventoryItem item, int amount) => new InventoryItem(item.Type, item.Amount + amount);

	public static InventoryItem operator -(InventoryItem item, int amount) => new InventoryItem(item.Type, item.Amount - amount);

	public static InventoryItem operator *(InventoryItem item, int factor) => new InventoryItem(item.Type, item.Amount * factor);
}

/// <summary>
/// A stack as JSON names it ({"type": "name", "amount": n}); Resolve looks the name up in the registry.
/// </summary>
public class InventoryItemUnresolved
{
	public string type;
	public int amount = 1;

	public InventoryItem Resolve() => new InventoryItem(ItemTypes.IndexLookup.GetIndex(type), amount);
}
