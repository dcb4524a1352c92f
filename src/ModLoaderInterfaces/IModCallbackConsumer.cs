namespace ModLoaderInterfaces
{
	/// <summary>
	/// Base of the callback interfaces: the mod loader creates each class that implements it and registers it with
	/// the handler named after each interface method.
	/// </summary>
	public interface IModCallbackConsumer
	{
	}
}
