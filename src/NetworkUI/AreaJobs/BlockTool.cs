/*
 * Marks single blocks for a job. Each tool carries its keys and a hover mode, set either directly
 * or from a settings object. OnHover turns the mode into one placement check from
 * CommonCalculations, and a true result shows the hover as green.
 */
using Welremex.Tools;
using Vector3Int = Welremex.Vector3Int;

namespace NetworkUI.AreaJobs
{
	/// <summary>
	/// A command tool that marks single blocks; HoverType picks the check that turns the hover green.
	/// </summary>
	public class BlockTool : IBlockTool
	{
		public string TranslationKey { get; set; }
		public string Key { get; set; }
		public string NPCTypeKey { get; set; }
		public EBlockToolHoverType HoverType { get; set; }

		/// <summary>
		/// This form leaves NPCTypeKey null.
		/// </summary>
		public BlockTool(string translationKey, string key, EBlockToolHoverType hoverType)
		{
			TranslationKey = translationKey;
			Key = key;
			HoverType = hoverType;
		}

		public BlockTool(BlockToolDescriptionSettings settings)
		{
			TranslationKey = settings.TranslationKey;
			Key = settings.Key;
			NPCTypeKey = settings.NPCTypeKey;
			HoverType = settings.HoverType;
		}

		public bool OnHover(Vector3Int location)
		{
			switch (HoverType)
			{
				case EBlockToolHoverType.GreenIfNPCCanStand:
					return CommonCalculations.NPCStandBlockFitsAt(location);
				case EBlockToolHoverType.GreenIfMineable:
					return CommonCalculations.CanPlaceMinerAt(location);
				case EBlockToolHoverType.GreenIfConstructionNear:
					// The construction and water checks return result enums; only Success counts
					// as green, and every failure reason gives false.
					return CommonCalculations.CanPlaceConstructionJob(location) == ECanPlaceConstructionJobResult.Success;
				case EBlockToolHoverType.GreenIfWaterNear:
					return CommonCalculations.IsWaterNear(location) == ECanPlaceWaterGathererJobResult.Success;
				default:
					return false;
			}
		}
	}
}
