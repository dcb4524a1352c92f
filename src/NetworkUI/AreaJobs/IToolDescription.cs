/*
 * Settable tool keys: translation key, key and NPC type key.
 */
namespace NetworkUI.AreaJobs
{
	public interface IToolDescription
	{
		string TranslationKey { get; set; }

		string Key { get; set; }

		string NPCTypeKey { get; set; }
	}
}
