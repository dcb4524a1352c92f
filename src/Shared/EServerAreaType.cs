namespace Shared
{
	/// <summary>
	/// Kind of an area the server sends; a byte on the wire.
	/// </summary>
	public enum EServerAreaType : byte
	{
		Job,
		ConstructionArea,
	}
}
