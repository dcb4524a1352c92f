namespace Welremex.Tools
{
	/// <summary>
	/// The client's own tools in ToolJobs.AreaDescriptions.
	/// </summary>
	public enum EAreaType
	{
		NoArea,
		ConstructionArea
	}
}
