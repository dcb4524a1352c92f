/*
 * NPC type settings that expose a localized name and a key.
 */
using Welremex;
using UnityEngine;
using Newtonsoft.Json;

namespace Client.NPCs
{
	public interface INPCTypeSettings
	{
		string LocalizedName { get; }

		string Key { get; }
	}
}
