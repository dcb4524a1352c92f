/*
 * Draws a tinted rectangle that can hold one child item, and moves it over the network as bytes.
 * Serialize writes a type tag and then the fields. Deserialize reads the same fields in the same
 * order but not the tag, which has already been read before this type was picked. Spawn creates
 * the prefab under the parent and tints it. It then spawns the child inside the rectangle, offset
 * by the internal margins, and makes the rectangle taller when the child needs more room than
 * Height.
 */
namespace NetworkUI.Items
{
    using ModLoaderInterfaces;
    using Welremex;
    using Shared;
    using UnityEngine;
    using UnityEngine.UI;

    public class BackgroundColor : IItem
    {
        public int Width;
        public int Height;
        public float InsetLeft;
        public float InsetTop;
        public float InternalMarginSides;
        public float InternalMarginTops;
        public bool Inline = true;
        public Color32 Color;
        public IItem ChildItem;

        /// <summary>
        /// Loaded from Resources on the first Spawn and then shared by every BackgroundColor
        /// instance.
        /// </summary>
        static GameObject PrefabBackground;

        public BackgroundColor() { }
        public BackgroundColor(IItem childItem, int width = -1, int height = 20, float insetLeft = 0, float insetTop = 0, float internalMarginSides = 4f, float internalMarginTops = 4f, Color32 color = default(Color32))
        {
            Width = width;
            Height = height;
            InsetLeft = insetLeft;
            InsetTop = insetTop;
            InternalMarginSides = internalMarginSides;
            InternalMarginTops = internalMarginTops;
            // A color with zero alpha, including the default parameter value, becomes opaque
            // white, so this constructor never yields a fully transparent background.
            Color = (color.a > 0) ? color : (Color32)UnityEngine.Color.white;
            ChildItem = childItem;
        }

        public void Serialize(ByteBuilder b)
        {
            b.Write((byte)ENetworkBlockType.BackgroundColor);
            b.WriteVariable(Width);
            b.WriteVariable(Height);
            b.Write(InsetLeft);
            b.Write(InsetTop);
            b.Write(InternalMarginSides);
            b.Write(InternalMarginTops);
            b.Write(Color.r);
            b.Write(Color.g);
            b.Write(Color.b);
            b.Write(Color.a);
            b.Write(Inline);
            // Presence flag for the child. The child writes its own type byte, which Deserialize
            // reads before it dispatches to NetworkMenu.DeserializeItem.
            b.Write(ChildItem != null);
            if (ChildItem != null)
                ChildItem.Serialize(b);
        }

        public BackgroundColor Deserialize(ByteReader r)
        {
            Width = r.ReadVariableInt();
            Height = r.ReadVariableInt();
            InsetLeft = r.ReadF32();
            InsetTop = r.ReadF32();
            InternalMarginSides = r.ReadF32();
            InternalMarginTops = r.ReadF32();
            // The four bytes are read as r, g, b, a, the same order Serialize writes them.
            Color = new Color32(r.ReadU8(), r.ReadU8(), r.ReadU8(), r.ReadU8());
            Inline = r.ReadBool();
            if (r.ReadBool())
                ChildItem = NetworkMenu.DeserializeItem((ENetworkBlockType)r.ReadU8(), r);
            return this;
        }
        public SpawnResult Spawn(NetworkMenu rootMenu, UnityEngine.RectTransform parent, float insetTop, float insetLeft, float maxWidth)
        {
            if (PrefabBackground == null)
                PrefabBackground = Resources.Load<GameObject>("NetworkBackground");

            insetLeft += InsetLeft;
            insetTop += InsetTop;

            maxWidth = CommonMethods.GetAdjustedWidth(parent, maxWidth, Width);

            GameObject instance = GameObject.Instantiate(PrefabBackground, parent);
            RectTransform rect = instance.GetComponent<RectTransform>();
            CommonMethods.SetInsetAndSize(rect, insetLeft, insetTop, maxWidth, Height);

            RawImage image = instance.GetComponent<RawImage>();
            image.color = Color;

            // When Inline, the start height is 0, so only the child and its margins decide the
            // height. Otherwise Height is a minimum.
            SpawnResult childHeight = new SpawnResult(this.Height);

            if (Inline)
                childHeight.Height = 0;

            if (ChildItem != null)
            {
                // The child's width leaves a margin on both sides. For example, maxWidth 200 with
                // InternalMarginSides 4 gives 192.
                float childWidth = maxWidth - InternalMarginSides * 2f;
                // The child is spawned inside the background rect, not the outer parent, so its
                // insets are the internal margins only. The top and bottom margins are added to
                // the height it reports. For example, a child 30 high with margins of 4 gives 38.
                float _childHeight = ChildItem.Spawn(rootMenu, rect, InternalMarginTops, InternalMarginSides, childWidth).Height + InternalMarginTops * 2f;

                if (_childHeight > childHeight.Height)
                {
                    childHeight.Height = _childHeight;
                    // The rect only grows. With Height 20 and a measured 38, it is resized to 38.
                    // A smaller child leaves the height set by SetInsetAndSize.
                    CommonMethods.SetHeight(rect, _childHeight);
                }
            }

            return childHeight;
        }
    }
}
