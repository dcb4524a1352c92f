/*
 * Mod callback that receives a list of ModLoader.ModDescription entries.
 */
using System.Collections.Generic;
using Welremex;
using UnityEngine;
using Newtonsoft.Json;

namespace ModLoaderInterfaces
{
	public interface IAfterModsLoaded : IModCallbackConsumer
	{
		void AfterModsLoaded(List<ModLoader.ModDescription> mods);
	}
}
