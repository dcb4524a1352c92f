using Welremex;
using UnityEngine;
using Newtonsoft.Json;
using World.Callbacks;

namespace ModLoaderInterfaces
{
	public interface IOnBlockChange : IModCallbackConsumer
	{
		void OnBlockChange(BlockChangeData data);
	}
}
