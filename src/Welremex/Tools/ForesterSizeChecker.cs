/*
 * Size rules for forester areas, where only the centre of each 3x3 cell counts as a planting
 * column. Hover validity first requires at least 3 blocks in x and z and enough whole 3x3 cells,
 * then applies CommonCalculations.CheckCommon with job and construction overlap. By default the
 * block above fertile ground may be air or temperate log.
 */
using ColonySurvival.Client.Scenes.Ingame.FirstPerson;
using NetworkUI.AreaJobs;
using Shared;
using UnityEngine;

namespace Welremex.Tools
{
    public class ForesterSizeChecker : IAreaSizeChecker, IAreaSizeCheckerSettings
    {
        public int MaxSurfaceArea { get; set; } = 100;

        public int MinSurfaceArea { get; set; } = 20;

        public int MaxBoxHeight { get; set; } = 3;

        public int MinFarmableColumns { get; set; } = 3;

        public string[] AllowedBlockNames { get; set; } = new string[2] { "air", "logtemperate" };

        public ItemTypes.EFertileState FertilityRequirement { get; set; } = ItemTypes.EFertileState.Normal;

        public bool CheckHoverValidity(BoundsInt box, int sizeX, int sizeY, int sizeZ)
        {
            if (sizeX < 3 || sizeZ < 3)
            {
                ToolJobs.SetSelection2HalfD(Color.red, sizeX, sizeY, sizeZ, Welremex.UI.Localization.Locale.GetTranslation("popup.tooljob.toonarrow"));
                return false;
            }
            // Integer division counts whole 3x3 cells. A 7x5 box gives 2*1 = 2 cells, which fails
            // the default minimum of 3.
            if (sizeX / 3 * (sizeZ / 3) < MinFarmableColumns)
            {
                ToolJobs.SetSelection2HalfD(Color.red, sizeX, sizeY, sizeZ, Welremex.UI.Localization.Locale.GetTranslation("popup.tooljob.toosmall"));
                return false;
            }
            if (!CommonCalculations.CheckCommon(this, box, sizeX, sizeY, sizeZ, EAreaOverlapType.Job, EAreaOverlapType.Construction))
            {
                return false;
            }
            return true;
        }
        
        public bool IsUsedAreaColumn(BoundsInt box, int dX, int dZ)
        {
            // Offsets that are 1 mod 3 on both axes are used, for example 1, 4 and 7. An offset
            // equal to the box extent plus one is excluded on either axis.
            return dX != box.max.x - box.min.x + 1 && dZ != box.max.z - box.min.z + 1 && dX % 3 == 1 && dZ % 3 == 1;
        }

        public unsafe bool IsGoodColumn(ushort* yTypes, int sizeY)
        {
            return CommonCalculations.CheckColumnCommon(yTypes, sizeY, AllowedBlockNames, FertilityRequirement);
        }
    }
}
