/*
 * Carries the keys and construction kind that describe a construction area tool. The parameterless
 * constructor leaves all properties at their defaults, and the other constructor sets all four at
 * once.
 */
using Welremex;

namespace NetworkUI.AreaJobs
{
	public class ConstructionAreaToolSettings : IConstructionAreaToolSettings, IToolDescription
	{
		public string TranslationKey { get; set; }
		public string Key { get; set; }
		public string NPCTypeKey { get; set; }
		
		public EConstructionKind Kind { get; set; }
		public ConstructionAreaToolSettings() { }
		public ConstructionAreaToolSettings(string translationKey, string key, string npcTypeKey, EConstructionKind constructionKind)
		{
			TranslationKey = translationKey;
			Key = key;
			Kind = constructionKind;
			NPCTypeKey = npcTypeKey;
		}
	}
}
