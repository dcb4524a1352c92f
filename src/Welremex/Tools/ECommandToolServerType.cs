namespace Welremex.Tools
{
	/// <summary>
	/// The tool a server tool command hands out; sent as a variable-length int.
	/// </summary>
	public enum ECommandToolServerType
	{
		MinMaxBlocks = 0,
		BlockTool = 1,
		AreaTool = 2,
		ConstructionTool = 3
	}
}
