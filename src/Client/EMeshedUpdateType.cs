namespace Client
{
	/// <summary>
	/// Kind of a controlled-mesh update, read as a byte ahead of its payload. Done also marks an
	/// instance with no pending update.
	/// </summary>
	public enum EMeshedUpdateType : byte
	{
		Done,
		MoveToInterpolated,
		Delete,
		AttachPlayer,
		DetachPlayer
	}
}
