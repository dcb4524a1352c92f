/*
 * Splits space between two items using a legacy API and emulates the split with a HorizontalRow.
 * Serialize and Spawn both build a fresh row from the current fields and hand off to it, so the
 * split goes over the network and renders as a row. The deprecation warning is logged at most
 * once.
 */
namespace NetworkUI.Items
{
    using ModLoaderInterfaces;
    using Welremex;
    using UnityEngine;

    public class HorizontalSplit : IItem
    {
        public IItem LeftItem, RightItem;
        public int Height;
        public float SplitLocation;
        public ESplitType SplitType;
        public int MarginExternal, MarginInternal;

        static bool warnedObsolete;

        public enum ESplitType : byte
        { 
            Relative = 0, 
            Absolute = 1, 
        }

        public HorizontalSplit()
        {
            if (!warnedObsolete)
            {
                warnedObsolete = true;
                Log.WriteWarning("Using legacy API: HorizontalSplit is deprecated and emulated using HorizontalRow");
            }
        }
        /// <summary>
        /// Chains to the parameterless constructor so the deprecation warning is checked.
        /// </summary>
        public HorizontalSplit(IItem LeftItem, IItem RightItem, int Height = 30, float SplitLocation = 0.5f, ESplitType SplitType = ESplitType.Relative, int MarginExternal = 0, int MarginInternal = 0) : this()
        {
            this.SplitType = SplitType;
            this.LeftItem = LeftItem;
            this.RightItem = RightItem;
            this.Height = Height;
            this.SplitLocation = SplitLocation;
            this.MarginExternal = MarginExternal;
            this.MarginInternal = MarginInternal;
        }

        public void Serialize(ByteBuilder b) => ToRow().Serialize(b);

        public SpawnResult Spawn(NetworkMenu rootMenu, RectTransform parent, float insetTop, float insetLeft, float maxWidth) => ToRow().Spawn(rootMenu, parent, insetTop, insetLeft, maxWidth);

        HorizontalRow ToRow()
        {
            HorizontalRow horiz = new HorizontalRow();
            horiz.Height = Height;
            // MarginExternal becomes the row's left inset, and the gap between the two items is
            // fixed at 2.
            horiz.InsetLeft = MarginExternal;
            horiz.MarginBetweenItems = 2;
            horiz.Items = new System.Collections.Generic.List<(IItem, int)>(2);
            // With Absolute, the left width is SplitLocation rounded to an int, so 120.4 gives
            // 120, and the right item gets 100. With Relative, both items get 100 whatever
            // SplitLocation is.
            if (SplitType == ESplitType.Absolute)
            {
                horiz.Items.Add((LeftItem, Mathf.RoundToInt(SplitLocation)));
                horiz.Items.Add((RightItem, 100));
            } else {
                horiz.Items.Add((LeftItem, 100));
                horiz.Items.Add((RightItem, 100));
            }
            return horiz;
        }
    }
}
