/*
 * Size rules for a standard farm, where every column in the box is a candidate. The accepted block
 * names above the ground and the required fertility come from the constructor, and at least 20
 * farmable columns are required by default. Hover validity is left entirely to
 * CommonCalculations.CheckCommon with job and construction overlap.
 */
using ColonySurvival.Client.Scenes.Ingame.FirstPerson;
using NetworkUI.AreaJobs;
using Shared;
using UnityEngine;

namespace Welremex.Tools
{
    public class StandardFarmSizeChecker : IAreaSizeChecker, IAreaSizeCheckerSettings
    {
        public int MaxSurfaceArea { get; set; } = 100;

        public int MinSurfaceArea { get; set; } = 20;

        public int MaxBoxHeight { get; set; } = 3;

        public int MinFarmableColumns { get; set; } = 20;

        public string[] AllowedBlockNames { get; set; }

        public ItemTypes.EFertileState RequiredFertility { get; set; }

        public StandardFarmSizeChecker(string[] allowedBlockNames, ItemTypes.EFertileState requiredFertility)
        {
            AllowedBlockNames = allowedBlockNames;
            RequiredFertility = requiredFertility;
        }

        public bool CheckHoverValidity(BoundsInt box, int sizeX, int sizeY, int sizeZ)
        {
            return CommonCalculations.CheckCommon(this, box, sizeX, sizeY, sizeZ, EAreaOverlapType.Job, EAreaOverlapType.Construction);
        }

        public unsafe bool IsGoodColumn(ushort* yTypes, int sizeY)
        {
            return CommonCalculations.CheckColumnCommon(yTypes, sizeY, AllowedBlockNames, RequiredFertility);
        }

        public bool IsUsedAreaColumn(BoundsInt box, int dX, int dZ)
        {
            // Every column counts, unlike the forester's one column per 3x3 cell.
            return true;
        }
    }
}
