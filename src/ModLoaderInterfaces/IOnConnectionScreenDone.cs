/*
 * Mod callback with one method, OnConnectionScreenDone, which takes no arguments.
 */
namespace ModLoaderInterfaces
{
	public interface IOnConnectionScreenDone : IModCallbackConsumer
	{
		void OnConnectionScreenDone();
	}
}
