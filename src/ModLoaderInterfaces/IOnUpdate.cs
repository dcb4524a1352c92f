/*
 * Mod callback with one method, OnUpdate, which takes no arguments.
 */
namespace ModLoaderInterfaces
{
	public interface IOnUpdate : IModCallbackConsumer
	{
		void OnUpdate();
	}
}
