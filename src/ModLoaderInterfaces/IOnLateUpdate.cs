/*
 * Mod callback with one method, OnLateUpdate, which takes no arguments.
 */
namespace ModLoaderInterfaces
{
	public interface IOnLateUpdate : IModCallbackConsumer
	{
		void OnLateUpdate();
	}
}
