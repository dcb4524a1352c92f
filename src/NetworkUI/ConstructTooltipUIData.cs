/*
 * Carries a tooltip menu plus what the pointer hovers over, packed into one compressed block. The
 * ByteReader constructor reads exactly what Serialize writes: the menu, whose leading identifier
 * string the reader takes first and hands to NetworkMenu.Deserialize, then the hover type,
 * optional key and item id.
 */
using Welremex;
using NetworkUI.Items;
using Shared;

namespace NetworkUI
{
	public class ConstructTooltipUIData
	{
		public NetworkUI.NetworkMenu menu;
		public ETooltipHoverType hoverType;
		public ushort hoverItem;
		public string hoverKey;

		public ConstructTooltipUIData()
		{}
		
		public ConstructTooltipUIData(NetworkMenu m, ETooltipHoverType hover, ushort item, string key)
		{
			menu = m;
			hoverType = hover;
			hoverItem = item;
			hoverKey = key;
		}
		
		public ConstructTooltipUIData(ByteReader data)
		{
			using (ByteReader r = data.ReadCompressed ())
			{
				string id = r.ReadString ();
				menu = NetworkUI.NetworkMenu.Deserialize(id, r);
				hoverType = (ETooltipHoverType) r.ReadVariableInt();
				hoverKey = r.ReadOptionalString();
				hoverItem = r.ReadVariableUShort();
			}
		}
		
		public void Serialize (ByteBuilder b)
		{
			using (ByteBuilder builder = ByteBuilder.Get ())
			{
				menu.Serialize (builder);
				
				builder.WriteVariable((int) hoverType);
				builder.WriteOptionalString(hoverKey);
				builder.WriteVariable(hoverItem);

				b.WriteCompressed (builder);
			}
		}
	}
}
