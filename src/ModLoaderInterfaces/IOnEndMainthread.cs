/*
 * Mod callback with one method, OnEndMainthread, which takes no arguments.
 */
namespace ModLoaderInterfaces
{
	public interface IOnEndMainthread : IModCallbackConsumer
	{
		void OnEndMainthread();
	}
}
