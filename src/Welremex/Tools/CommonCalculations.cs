/*
 * Checks whether NPC jobs can be placed in the client world. They test for an NPC-sized gap with
 * standable ground, water inside a small box, a mineable block underneath, or a nearby
 * construction area, and one helper scans a column for farm checkers. Each placement check calls
 * NPCStandBlockFitsAt first. A block the world cannot report counts as a failure, so unloaded
 * terrain never passes.
 */
using Newtonsoft.Json.Linq;
using Welremex.AI.Areas;
using Shared;

namespace Welremex.Tools
{
    public static partial class CommonCalculations
    {
        /// <summary>
        /// A depth of 1 scans a 3x3x3 cube centred on the location.
        /// </summary>
        internal static ECanPlaceWaterGathererJobResult IsWaterNear(Vector3Int location)
        {
            return IsWaterNear(location, 1);
        }

        internal static ECanPlaceWaterGathererJobResult IsWaterNear(Vector3Int location, int waterDistanceDepth)
        {
            if (!NPCStandBlockFitsAt(location))
            {
                return ECanPlaceWaterGathererJobResult.CantStandAt;
            }
            // x and z run from -1 to +1, and y runs from -waterDistanceDepth up to +1. With a
            // depth of 3 that is 3*5*3 = 45 blocks, and the first water block found returns
            // Success.
            for (int i = -1; i <= 1; i++)
            {
                for (int j = -waterDistanceDepth; j <= 1; j++)
                {
                    for (int k = -1; k <= 1; k++)
                    {
                        ushort type;
                        // An unreadable block ends the search with CantStandAt, not NoWaterNearby,
                        // even after other blocks were already checked.
                        if (!GameManager.WorldContext.World.TryGetTypeAt(location.Add(i, j, k), out type))
                        {
                            return ECanPlaceWaterGathererJobResult.CantStandAt;
                        }
                        if (type == BlockTypes.BuiltinBlocks.Indices.water)
                        {
                            return ECanPlaceWaterGathererJobResult.Success;
                        }
                    }
                }
            }
            return ECanPlaceWaterGathererJobResult.NoWaterNearby;
        }

        internal static bool CanPlaceMinerAt(Vector3Int location)
        {
            if (!NPCStandBlockFitsAt(location))
            {
                return false;
            }
            ushort type;
            if (!GameManager.WorldContext.World.TryGetTypeAt(location.Add(0, -1, 0), out type))
            {
                return false;
            }
            // Mineability is read from the custom data key "minerIsMineable" on the block below. A
            // missing custom data node or a missing key gives false.
            return ItemTypes.GetType(type).CustomDataNode?.GetAsOrDefault("minerIsMineable", defaultValue: false) ?? false;
        }
        internal static bool NPCStandBlockFitsAt(Vector3Int location)
        {
            // Reads three stacked blocks: above, at and below the location. Any read failure
            // rejects the spot.
            if (!GameManager.WorldContext.World.TryGetTypeAt(location.Add(0, 1, 0), out var type) || !GameManager.WorldContext.World.TryGetTypeAt(location, out var type2) || !GameManager.WorldContext.World.TryGetTypeAt(location.Add(0, -1, 0), out var type3))
            {
                return false;
            }
            // The spot itself must be exactly air, but the block above only has to act as air for
            // pathing. The block below must be something an NPC can stand on.
            return ItemTypes.GetType(type).PathingImpactAsAir && ItemTypes.GetType(type3).PathingImpactCanStandOn && type2 == BlockTypes.BuiltinBlocks.Indices.air;
        }
        internal static ECanPlaceConstructionJobResult CanPlaceConstructionJob(Vector3Int position)
        {
            if (!NPCStandBlockFitsAt(position))
            {
                return ECanPlaceConstructionJobResult.CantStandAt;
            }
            // The search box reaches 2 blocks sideways, 1 below and 3 above the position.
            if (AreaTracker.Intersects(new BoundsInt(position.Add(-2, -1, -2), position.Add(2, 3, 2)), out var list))
            {
                try
                {
                    for (int i = 0; i < list.Count; i++)
                    {
                        if (list[i].areaType == EServerAreaType.ConstructionArea)
                        {
                            return ECanPlaceConstructionJobResult.Success;
                        }
                    }
                }
                finally
                {
                    // The list comes from a pool and goes back to it in finally, including on the
                    // early Success return. Callers must not keep it.
                    AreaTracker.AreaListPool.Return(list);
                }
            }
            return ECanPlaceConstructionJobResult.NoJobNearby;
        }

        /// <summary>
        /// yTypes is read up to index i+2, so it needs at least sizeY+2 entries. A level passes
        /// when block i has every fertility bit in filterFilter, block i+2 acts as air, and block
        /// i+1 has a name in allowedTypes (ordinal, case-sensitive). The first passing level
        /// returns true.
        /// </summary>
        internal static unsafe bool CheckColumnCommon(ushort* yTypes, int sizeY, string[] allowedTypes, ItemTypes.EFertileState filterFilter)
        {
            for (int i = 0; i < sizeY; i++)
            {
                ushort type = yTypes[i];
                ushort typeAbove = yTypes[i + 1];
                if (ItemTypes.GetType(yTypes[i + 2]).PathingImpactAsAir && (filterFilter & ItemTypes.GetType(type).BlockFertility) == filterFilter)
                {
                    string name = ItemTypes.IndexLookup.GetName(typeAbove);
                    for (int j = 0; j < allowedTypes.Length; j++)
                    {
                        if (string.Equals(allowedTypes[j], name, System.StringComparison.Ordinal))
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }
    }
}
