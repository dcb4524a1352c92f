namespace Shared
{
	/// <summary>
	/// Movement keys the client reports to a server-controlled mesh it rides.
	/// </summary>
	public enum EInputKey : uint
	{
		MoveForward,
		MoveBack,
		MoveLeft,
		MoveRight,
		Jump,
		Crouch,
		Sprint,
		FlyUp,
		FlyDown,
	}
}
