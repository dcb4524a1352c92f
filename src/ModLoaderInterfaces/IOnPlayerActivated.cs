/*
 * Mod callback with one method, OnPlayerActivated, which takes no arguments.
 */
namespace ModLoaderInterfaces
{
	public interface IOnPlayerActivated : IModCallbackConsumer
	{
		void OnPlayerActivated();
	}
}
