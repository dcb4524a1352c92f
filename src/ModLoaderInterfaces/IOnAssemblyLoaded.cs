/*
 * Mod callback that receives the path string of an assembly.
 */
namespace ModLoaderInterfaces
{
	public interface IOnAssemblyLoaded : IModCallbackConsumer
	{
		void OnAssemblyLoaded(string path);
	}
}
