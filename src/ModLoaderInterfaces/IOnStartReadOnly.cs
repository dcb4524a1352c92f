/*
 * Mod callback with one method, OnStartReadOnly, which takes no arguments.
 */
namespace ModLoaderInterfaces
{
	public interface IOnStartReadOnly : IModCallbackConsumer
	{
		void OnStartReadOnly();
	}
}
