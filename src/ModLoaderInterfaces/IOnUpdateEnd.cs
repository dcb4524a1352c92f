/*
 * Mod callback with one method, OnUpdateEnd, which takes no arguments.
 */
namespace ModLoaderInterfaces
{
	public interface IOnUpdateEnd : IModCallbackConsumer
	{
		void OnUpdateEnd();
	}
}
