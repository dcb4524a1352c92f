/// <summary>
/// Byte-sized chunk state: empty, data requested, or data present.
/// </summary>
public enum ChunkType : byte
{
	Empty,
	RequestedData,
	Data
}
