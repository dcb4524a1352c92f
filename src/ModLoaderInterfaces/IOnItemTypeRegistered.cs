/*
 * Mod callback that receives each registered ItemType as its argument.
 */
using Welremex;
using UnityEngine;
using Newtonsoft.Json;
using static ItemTypes;

namespace ModLoaderInterfaces
{
	public interface IOnItemTypeRegistered : IModCallbackConsumer
	{
		void OnItemTypeRegistered(ItemType type);
	}
}
