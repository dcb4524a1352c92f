/*
 * Carries the keys and hover type that describe a block tool. The parameterless constructor leaves
 * every property at its default, while the other constructor sets all four properties from its
 * arguments.
 */
using Welremex;

namespace NetworkUI.AreaJobs
{
	public class BlockToolDescriptionSettings : IBlockToolDescriptionSettings, IToolDescription
	{
		public EBlockToolHoverType HoverType { get; set; }

		public string TranslationKey { get; set; }
		public string Key { get; set; }
		public string NPCTypeKey { get; set; }

		public BlockToolDescriptionSettings() { }

		public BlockToolDescriptionSettings(string translationKey, string key, string npcTypeKey, EBlockToolHoverType hoverType)
		{
			TranslationKey = translationKey;
			Key = key;
			HoverType = hoverType;
			NPCTypeKey = npcTypeKey;
		}
	}
}
