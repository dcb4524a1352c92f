/*
 * Mod callback with one method, OnMainMenuLoaded, which takes no arguments.
 */
namespace ModLoaderInterfaces
{
	public interface IOnMainMenuLoaded : IModCallbackConsumer
	{
		void OnMainMenuLoaded();
	}
}
