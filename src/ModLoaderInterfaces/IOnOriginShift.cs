/*
 * Mod callback that receives the origin shift as an integer vector.
 */
using Welremex;
using UnityEngine;
using Newtonsoft.Json;

namespace ModLoaderInterfaces
{
	public interface IOnOriginShift : IModCallbackConsumer
	{
		void OnOriginShift(Welremex.Vector3Int shift);
	}
}
