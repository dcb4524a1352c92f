/*
 * Mod callback with one method, OnEndReadOnly, which takes no arguments.
 */
namespace ModLoaderInterfaces
{
	public interface IOnEndReadOnly : IModCallbackConsumer
	{
		void OnEndReadOnly();
	}
}
