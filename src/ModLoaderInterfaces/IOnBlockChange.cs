/*
 * Mod callback that receives one BlockChangeData value per block change.
 */
using Welremex;
using UnityEngine;
using Newtonsoft.Json;
using static World.Callbacks;

namespace ModLoaderInterfaces
{
	public interface IOnBlockChange : IModCallbackConsumer
	{
		void OnBlockChange(BlockChangeData data);
	}
}
