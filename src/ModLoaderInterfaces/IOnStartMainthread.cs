/*
 * Mod callback with one method, OnStartMainthread, which takes no arguments.
 */
namespace ModLoaderInterfaces
{
	public interface IOnStartMainthread : IModCallbackConsumer
	{
		void OnStartMainthread();
	}
}
