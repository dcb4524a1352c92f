namespace Shared.UI.Localization
{
	/// <summary>
	/// Difficulty a converted world is set to; stored in worldconfig.json by name.
	/// </summary>
	public enum EDifficultySetting
	{
		Normal,
	}
}
