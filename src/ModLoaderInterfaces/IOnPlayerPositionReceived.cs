/*
 * Mod callback that receives a player position as a Vector3.
 */
using Welremex;
using UnityEngine;
using Newtonsoft.Json;

namespace ModLoaderInterfaces
{
	public interface IOnPlayerPositionReceived : IModCallbackConsumer
	{
		void OnPlayerPositionReceived(Vector3 position);
	}
}
