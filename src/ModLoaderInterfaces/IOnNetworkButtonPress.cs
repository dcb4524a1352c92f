/*
 * Mod callback that receives a button ID string and a JSON context token.
 */
using Newtonsoft.Json.Linq;

namespace ModLoaderInterfaces
{
	public interface IOnNetworkButtonPress : IModCallbackConsumer
	{
		void OnNetworkButtonPress(string buttonID, JToken context);
	}
}
