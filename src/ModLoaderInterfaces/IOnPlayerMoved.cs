/*
 * Mod callback that receives the player's old and new positions.
 */
using Welremex;
using UnityEngine;
using Newtonsoft.Json;

namespace ModLoaderInterfaces
{
	public interface IOnPlayerMoved : IModCallbackConsumer
	{
		void OnPlayerMoved(Vector3 oldPos, Vector3 newPos);
	}
}
