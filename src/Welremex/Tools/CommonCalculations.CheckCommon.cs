using NetworkUI.AreaJobs;
using Shared;
using UnityEngine;
using Welremex.AI.Areas;
using Welremex.UI.Localization;

namespace Welremex.Tools
{
    public static partial class CommonCalculations
    {
        /// <summary>
        /// The checks farm-like area tools share: footprint and height within the checker's limits, no disallowed
        /// overlap with known areas, and at least MinFarmableColumns good work columns. A failure shows the box red
        /// with the reason; success leaves the colour to the caller.
        /// </summary>
        internal static unsafe bool CheckCommon(IAreaSizeChecker checker, BoundsInt box, int sizeX, int sizeY, int sizeZ, EAreaOverlapType overlapSource, EAreaOverlapType overlapAllowed)
        {
            string error = null;
            if (sizeX * sizeZ < checker.MinSurfaceArea)
            {
                error = "popup.tooljob.toosmall";
            }
            else if (sizeX * sizeZ > checker.MaxSurfaceArea || sizeY > checker.MaxBoxHeight)
            {
                error = "popup.tooljob.toolarge";
            }
            else if (AreaTracker.Intersects(box, overlapSource, overlapAllowed))
            {
                error = "popup.tooljob.overlaps";
            }
            else
            {
                // Each column runs from the block under the box to the one above it: sizeY + 2 types.
                ushort* column = stackalloc ushort[sizeY + 2];
                int goodColumns = 0;
                for (int dX = 0; dX < sizeX; dX++)
                {
                    for (int dZ = 0; dZ < sizeZ; dZ++)
                    {
                        if (!checker.IsUsedAreaColumn(box, dX, dZ))
                        {
                            continue;
                        }
                        bool loaded = true;
                        for (int dY = 0; dY < sizeY + 2 && loaded; dY++)
                        {
                            loaded = GameManager.WorldContext.World.TryGetTypeAt(box.min.Add(dX, dY - 1, dZ), out column[dY]);
                        }
                        if (loaded && checker.IsGoodColumn(column, sizeY))
                        {
                            goodColumns++;
                        }
                    }
                }
                if (goodColumns < checker.MinFarmableColumns)
                {
                    error = "popup.tooljob.notenoughcolumns";
                }
            }
            if (error != null)
            {
                ToolJobs.SetSelection2HalfD(Color.red, sizeX, sizeY, sizeZ, Locale.GetTranslation(error));
                return false;
            }
            return true;
        }
    }
}
