using NetworkUI.AreaJobs;

namespace Welremex.Tools
{
    /// <summary>
    /// An area job tool the server hands out; its size checker follows the settings' CheckKind.
    /// </summary>
    public class AreaTool : IAreaTool
    {
        public string TranslationKey { get; set; }

        public string Key { get; set; }

        public string NPCTypeKey { get; set; }

        public IAreaSizeChecker SizeChecker { get; set; }

        /// <summary>
        /// Block farms count columns: MinColumns to MaxColumns of them, all farmable.
        /// </summary>
        public AreaTool(AreaToolDescriptionSettings settings)
        {
            TranslationKey = settings.TranslationKey;
            Key = settings.Key;
            NPCTypeKey = settings.NPCTypeKey;
            switch (settings.CheckKind)
            {
                case ESizeCheckKind.Forest:
                    SizeChecker = new ForesterSizeChecker { FertilityRequirement = settings.FertileRequirement };
                    break;
                case ESizeCheckKind.BlockFarm:
                    SizeChecker = new StandardFarmSizeChecker(settings.AllowedBlocks, settings.FertileRequirement)
                    {
                        MinSurfaceArea = settings.MinColumns,
                        MaxSurfaceArea = settings.MaxColumns,
                        MinFarmableColumns = settings.MinColumns
                    };
                    break;
                default:
                    SizeChecker = new StandardFarmSizeChecker(settings.AllowedBlocks, settings.FertileRequirement);
                    break;
            }
        }
    }
}
