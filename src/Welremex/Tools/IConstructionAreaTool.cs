using Welremex;
using NetworkUI.AreaJobs;
using UnityEngine;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Welremex.Tools
{
	public interface IConstructionAreaTool : IConstructionAreaToolSettings, IToolDescription
	{
		/// <summary>
		/// Vector3Int is Welremex.Vector3Int here, found through the enclosing namespace.
		/// </summary>
		Vector3Int GetRelevantLocation(Vector3Int buildLocation, Vector3Int hitLocation);

		bool OnHover(BoundsInt box);

		JObject GetJobJSON();
	}
}
