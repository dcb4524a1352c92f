/*
 * Mod callback with one method, AfterItemTypesDefined, which takes no arguments.
 */
namespace ModLoaderInterfaces
{
	public interface IAfterItemTypesDefined : IModCallbackConsumer
	{
		void AfterItemTypesDefined();
	}
}
