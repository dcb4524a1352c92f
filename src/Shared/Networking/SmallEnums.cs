namespace Shared.Networking
{
	/// <summary>
	/// Which network-menu item answers, after ServerMessageType.NetworkMenuResponse.
	/// </summary>
	public enum ENetworkMenuResponse : byte
	{
		InputField,
		SliderInt,
	}

	/// <summary>
	/// Event kind after ServerMessageType.NetworkPopupEvents.
	/// </summary>
	public enum ENetworkPopupAction : byte
	{
		ButtonClick,
	}

	/// <summary>
	/// Request kind after ServerMessageType.ScienceRequest, a variable-length uint.
	/// </summary>
	public enum ScienceRequestType : uint
	{
		ResearchRequest,
	}

	/// <summary>
	/// Sub-request after ServerMessageType.ColonyBlockEntitySettingRequest.
	/// </summary>
	public enum ClientBlockEntitySetting : byte
	{
		RequestTypes,
		ResetTypes,
		ChangeType,
		CraftingLimits,
		CraftingPriority,
	}

	/// <summary>
	/// Slots of a texture quality description: one per texture kind, and Count, the slot for other textures.
	/// </summary>
	public static class TextureQualitySetting
	{
		public const int Count = 7;
	}
}
