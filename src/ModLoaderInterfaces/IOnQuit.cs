/*
 * Mod callback with one method, OnQuit, which takes no arguments.
 */
namespace ModLoaderInterfaces
{
	public interface IOnQuit : IModCallbackConsumer
	{
		void OnQuit();
	}
}
