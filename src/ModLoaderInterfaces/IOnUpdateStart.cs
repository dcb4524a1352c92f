/*
 * Mod callback with one method, OnUpdateStart, which takes no arguments.
 */
namespace ModLoaderInterfaces
{
	public interface IOnUpdateStart : IModCallbackConsumer
	{
		void OnUpdateStart();
	}
}
