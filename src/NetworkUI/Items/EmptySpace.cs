/*
 * Adds vertical space of a set height. It serializes only that height and, when spawned, creates
 * an empty named container of that size at the given offset.
 */
namespace NetworkUI.Items
{
    using ModLoaderInterfaces;
    using Welremex;
    using UnityEngine;

    public class EmptySpace : IItem
    {
        public int Height;

        public EmptySpace() { }

        public EmptySpace(int height)
        {
            Height = height;
        }

        public void Serialize(ByteBuilder b)
        {
            b.Write((byte)ENetworkBlockType.EmptySpace);
            b.WriteVariable(Height);
        }

        public EmptySpace Deserialize(ByteReader reader)
        {
            Height = reader.ReadVariableInt();
            return this;
        }

        public SpawnResult Spawn(NetworkMenu rootMenu, RectTransform parent, float insetTop, float insetSide, float width)
        {
            // emptyspaces aren't *actually* empty, they're "containers" that maintain their offset
            CommonMethods.CreateContainer("empty-container", parent, insetSide, insetTop, width, Height);

            // The result is Height alone. The insetTop passed in only positions the container.
            return new SpawnResult(Height);
        }
    }
}
