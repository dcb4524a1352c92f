/*
 * Places child items side by side, each with a fixed width. Serialize writes the tag, height,
 * insets, gap and item count, then each width followed by that child's own serialization.
 * Deserialize reads them in the same order and builds each child through
 * NetworkMenu.DeserializeItem. Spawn puts every child on the same parent at increasing left
 * offsets and reports the tallest height.
 */
namespace NetworkUI.Items
{
    using System.Collections.Generic;
    using ModLoaderInterfaces;
    using Welremex;
    using UnityEngine;

    public class HorizontalRow : IItem
    {
        /// <summary>
        /// The int in each tuple is the width given to that item at spawn time.
        /// </summary>
        public List<(IItem, int)> Items;
        public int Height;
        public float InsetLeft;
        public float InsetTop;
        public float MarginBetweenItems;

        public HorizontalRow() { }
        public HorizontalRow(List<(IItem Item, int Width)> Items, int Height) : this(Items, Height, 0, 0, 4) { }
        public HorizontalRow(List<(IItem Item, int Width)> Items, int Height = -1, float insetLeft = 0, float insetTop = 0, float marginBetweenItems = 4)
        {
            this.Items = Items;
            this.Height = Height;
            this.InsetLeft = insetLeft;
            this.InsetTop = insetTop;
            this.MarginBetweenItems = marginBetweenItems;
        }

        public void Serialize(ByteBuilder b)
        {
            b.Write((byte)ENetworkBlockType.HorizontalRow);
            b.WriteVariable(Height);
            b.Write(InsetLeft);
            b.Write(InsetTop);
            b.Write(MarginBetweenItems);
            b.WriteVariable(Items.Count);

            for (int i = 0; i < Items.Count; i++)
            {
                (IItem item, int width) = Items[i];
                b.WriteVariable(width);
                item.Serialize(b);
            }
        }

        public HorizontalRow Deserialize(ByteReader reader)
        {
            Height = reader.ReadVariableInt();
            InsetLeft = reader.ReadF32();
            InsetTop = reader.ReadF32();
            MarginBetweenItems = reader.ReadF32();
            int count = reader.ReadVariableInt();

            // An existing list is cleared rather than replaced, so reading into a reused instance
            // does not keep its old items.
            if (Items == null)
            {
                Items = new List<(IItem, int)>();
            }
            else
            {
                Items.Clear();
            }

            for (int i = 0; i < count; i++)
            {
                int width = reader.ReadVariableInt();
                IItem item = NetworkMenu.DeserializeItem((ENetworkBlockType)reader.ReadU8(), reader);
                // A null result from DeserializeItem is not added, so Items can end up shorter
                // than count.
                if (item != null)
                    Items.Add((item, width));
            }

            return this;
        }

        public SpawnResult Spawn(NetworkMenu rootMenu, RectTransform parent, float insetTop, float insetLeft, float maxWidth)
        {
            // The sum of item widths plus the gaps between them. For example, widths 100 and 100
            // with a gap of 4 give 204.
            float totalWidth = 0;
            if (Items.Count > 0)
            {
                for (int i = 0; i < Items.Count; i++)
                {
                    totalWidth += Items[i].Item2;
                }
                totalWidth += MarginBetweenItems * (Items.Count - 1);
            }
            insetLeft += InsetLeft;
            insetTop += InsetTop;
            maxWidth = CommonMethods.GetAdjustedWidth(parent, maxWidth, totalWidth);

            // The start height is Height + InsetTop. With the default Height of -1, the children's
            // heights decide the result.
            SpawnResult result = new SpawnResult(Height + InsetTop);

            float offset = 0;
            for (int i = 0; i < Items.Count; i++)
            {
                (IItem item, int width) = Items[i];
                // Each child gets the row's parent and its own tuple width as its maximum width.
                SpawnResult itemResult = item.Spawn(rootMenu, parent, insetTop, insetLeft + offset, width);
                if (itemResult.Height > result.Height)
                {
                    result.Height = itemResult.Height;
                }
                // The next child starts after this width plus the gap. For example, widths 100 and
                // 100 with a gap of 4 put the second child at offset 104.
                offset += width + MarginBetweenItems;
            }

            return result;
        }
    }
}
