/*
 * Holds the settings that describe an area tool, and offers three factory methods that fill in a
 * matching subset of them for each size-check kind. Every factory sets the translation key, area
 * key, NPC type key and fertility requirement. The factories differ in CheckKind and in whether
 * they set allowed blocks and column limits.
 */
using Welremex;

namespace NetworkUI.AreaJobs
{
	public class AreaToolDescriptionSettings : IToolDescription
	{
		public ESizeCheckKind CheckKind { get; set; }
		public int MinColumns { get; set; }
		public int MaxColumns { get; set; }
		public string[] AllowedBlocks { get; set; }
		public string TranslationKey { get; set; }
		public string Key { get; set; }
		public string NPCTypeKey { get; set; }
		public ItemTypes.EFertileState FertileRequirement { get; set; }


		public AreaToolDescriptionSettings() { }


		/// <summary>
		/// Standard areas get allowed blocks but leave MinColumns and MaxColumns at zero.
		/// </summary>
		public static AreaToolDescriptionSettings NewStandard(string translationKey, string areaKey, string npctypeKey, string[] allowedBlocks, ItemTypes.EFertileState requirement)
		{
			return new AreaToolDescriptionSettings()
			{
				TranslationKey = translationKey,
				AllowedBlocks = allowedBlocks,
				CheckKind = ESizeCheckKind.Standard,
				Key = areaKey,
				NPCTypeKey = npctypeKey,
				FertileRequirement = requirement
			};
		}

		/// <summary>
		/// The forest variant leaves AllowedBlocks null and both column limits at zero, so readers
		/// of those properties must handle these defaults for this kind.
		/// </summary>
		public static AreaToolDescriptionSettings NewForest(string translationKey, string areaKey, string npctypeKey, ItemTypes.EFertileState requirement)
		{
			return new AreaToolDescriptionSettings()
			{
				TranslationKey = translationKey,
				CheckKind = ESizeCheckKind.Forest,
				Key = areaKey,
				NPCTypeKey = npctypeKey,
				FertileRequirement = requirement
			};
		}

		/// <summary>
		/// Only this factory sets the column limits, and it copies them exactly as given, without
		/// range checks.
		/// </summary>
		public static AreaToolDescriptionSettings NewBlockFarm(string translationKey, string areaKey, string npctypeKey, int minColumns, int maxColumns, string[] allowedBlocks, ItemTypes.EFertileState requirement)
		{
			return new AreaToolDescriptionSettings()
			{
				TranslationKey = translationKey,
				CheckKind = ESizeCheckKind.BlockFarm,
				Key = areaKey,
				NPCTypeKey = npctypeKey,
				MinColumns = minColumns,
				MaxColumns = maxColumns,
				AllowedBlocks = allowedBlocks,
				FertileRequirement = requirement
			};
		}
	}
}
